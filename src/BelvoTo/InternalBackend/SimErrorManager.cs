using Synergy.SynergyAppState;
using UnityEngine;
using Synergy.StateManager;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;

namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// Publishes the simulated-error state and keeps the fail countdown in step with the chosen
    /// mode and call count.
    /// </summary>
    public class SimErrorManager : MonoBehaviour, SimErrorState.ICallbackHandler
    {
        // State that holds SimError Mode, and others will be written here.
        private SimErrorState _state;

        
        private void Awake()
        {
            _state = new SimErrorState();
            _state.CallbackHandler = this;
            _state.Publish();
            
            SynergyStateManager.Subscribe<SimErrorManager>(this, OnErrorModeChanged, _state.SimErrorMode);
            SynergyStateManager.Subscribe<SimErrorManager>(this, OnFailAfterCallsChanged, _state.FailAfterCalls);
        }

        /// <summary>
        /// Any change to the call count resets the countdown to the new value without writing it to
        /// config.
        /// </summary>
        private void OnFailAfterCallsChanged()
        {
            // On initiation, just write in default number of calls to fail.
            _state.CountDownToFail.Set(_state.FailAfterCalls.Value);
        }
        
        private void OnErrorModeChanged()
        {
            // On SimError turned on while in Fail After Mode, Set Count Down To Fail to from the beginning
            if (_state.SimErrorMode.Value != SimErrorMode.Off)
            {
                _state.CountDownToFail.Set(_state.FailAfterCalls.Value);
            }
        }

        private void OnDestroy()
        {
            // Subscriptions are removed before unpublishing so no callback runs against a state
            // that is no longer published.
            SynergyStateManager.ClearAllSubscriptions(this);

            // Un-publish state that is delegated into a field of SynergyAppState, to prevent error output at shutdown
            _state?.UnPublish();
        }

        public void ClearCache()
        {
            MonoSingleton<ContentSpaceManager>.Instance.StorageManager.ClearCache();
        }
    }
}
