/*
 * State holder that only carries a callback handler for activating and removing avatar hands.
 */
using Synergy.StateManager;
using UnityEngine;

namespace Synergy.SynergyAppState
{
    public class AvatarHandState : StateHolder<AvatarHandState>
    {
        public ICallbackHandler CallbackHandler;
        public interface ICallbackHandler
        {
            void ActivateHands();
            void RemoveHands();
        }
    }
}
