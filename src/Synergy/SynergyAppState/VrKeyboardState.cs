/*
 * Tracks which VRKeyboardUserState currently has keyboard focus, and exposes GiveMeFocus,
 * ReleaseFocus and RefreshInputField for a handler to implement.
 */
using Synergy.StateManager;
using TMPro;
namespace Synergy.SynergyAppState
{
    public class VrKeyboardState : StateHolder<VrKeyboardState>
    {
        public interface ICallbackHandler
        {
            void GiveMeFocus(VRKeyboardUserState keyboardUserState);
            void ReleaseFocus();

            void RefreshInputField(TMP_InputField inputField);
        }

        public StateField<VRKeyboardUserState> CurrentFocus = new StateField<VRKeyboardUserState>();
        public ICallbackHandler CallbackHandler;
    }
}
