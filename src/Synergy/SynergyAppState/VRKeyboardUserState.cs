/*
 * Per-input keyboard state: the current text, a handler for set-text, character, backspace and
 * submit actions, and a KeyboardBehaviour naming the target TMP_InputField and its options.
 * VrKeyboardState tracks which instance has focus.
 */
using Synergy.StateManager;
using TMPro;

namespace Synergy.SynergyAppState
{


    public class VRKeyboardUserState : StateHolder<VRKeyboardUserState>
    {
        public interface ICallbackHandler
        {
            void SetInput(string text);
            void CharInvoked(char character);
            void BackSpace();
            void Submit();
        }

        public StateField<string> CurrentTextInput = new StateField<string>("", null);

        public ICallbackHandler CallbackHandler;

        public StateField<KeyboardBehaviour> Behaviour = new StateField<KeyboardBehaviour>();
    }
    public class KeyboardBehaviour
    {
        public TMP_InputField InputField;
        public KeyboardType KeyboardType;
        public bool CloseKeyboardOnSubmit;
        public bool OpenWithCapsLock;
        public bool OpenWithShiftEnabled = true;
    }
}
