/*
 * Sends a PIN to the backend, publishes the outcome through a PinStateHolder, and can then start a
 * session in the space that the response names. Init stores the storage manager and publishes the
 * state holder before it awaits the session, preview-info and user singletons. The connection
 * subscription therefore starts only after all three awaits finish. SendPin marks the request as
 * waiting, awaits the backend and passes the result to EvaluatePinResponse.
 * JoinSpaceFromPinResponse acts only on a valid response, and a lost connection clears a valid
 * response back to Idle.
 */
using UnityEngine;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.InternalBackend;
using SynergyHttpError = BelvoTo.InternalBackend.SynergyHttpError;

namespace BelvoTo.Synergy.Shared.PinManager
{
    /// <summary>
    /// Drives the PIN join flow. Status goes Idle, then WaitingForResponse, then ReceivedValidResponse
    /// or ReceivedInvalidResponse, all published through PinStateHolder.
    /// </summary>
    public class PinManager : MonoBehaviour, PinStateHolder.ICallbackHandler
    {
        private PinStateHolder _pinState;
        private SynergySessionState _sessionState;
        private SpacePreviewInfoState _previewInfoState;
        private SynergyUserState _userState;
        /// <summary>
        /// SendPin casts this to BackendConnection, so the instance passed to Init must be one or
        /// the cast throws.
        /// </summary>
        private BelvoTo.ContentSystem.StorageManager _storageManager;

        public void Init(BelvoTo.ContentSystem.StorageManager storageManager)
        {
            _storageManager = storageManager;
            InitializeStateHolders();
        }

        private void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions(this);
        }
        
        /// <summary>
        /// This method is async void, so Init may return before the three singletons are assigned.
        /// Until then, anything reading them finds null.
        /// </summary>
        private async void InitializeStateHolders()
        {
            // The holder is created and published before any await, so SendPin can update it while
            // the singletons are still loading.
            _pinState = new PinStateHolder() { CallbackHandler = this };
            _pinState.Publish(true);

            _sessionState = await SynergyStateManager.GetSingletonAsync<SynergySessionState>(this);
            _previewInfoState = await SynergyStateManager.GetSingletonAsync<SpacePreviewInfoState>(this);
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            
            // The subscription comes last because the handler reads _userState, which is only set
            // once its await completes.
            SynergyStateManager.Subscribe(this, OnConnectionStateChanged, _userState.ConnectionState);
        }

        private void OnConnectionStateChanged()
        {
            switch (_userState.ConnectionState.Value)
            {
                case SynergyUserState.NetworkState.Disconnected:
                case SynergyUserState.NetworkState.ConnectionProblem:
                    // Only a successful response is cleared when the connection drops. An error or
                    // a WaitingForResponse status stays as it is.
                    if (_pinState.PinResponseStatus.Value == PinResponseStatus.ReceivedValidResponse)
                    {
                        ResetPinResponseAndStatus();
                    }

                    break;
            }
        }

        private void ResetPinResponseAndStatus()
        {
            SetPinResponse(null);
            SetPinResponseError(null);
            SetPinResponseStatus(PinResponseStatus.Idle);
        }

        private void EvaluatePinResponse(PinResponse pinResponse, SynergyHttpError error)
        {
            // A missing response counts as invalid even without an error. In that case the status
            // is ReceivedInvalidResponse while PinResponseError stays null.
            if (error != null || pinResponse == null)
            {
                SynergyStateManager.CallbackAsOne(() =>
                {
                    SetPinResponseStatus(PinResponseStatus.ReceivedInvalidResponse);
                    SetPinResponse(null);
                    SetPinResponseError(error);
                });
            }
            else
            {
                SynergyStateManager.CallbackAsOne(() =>
                {
                    SetPinResponseStatus(PinResponseStatus.ReceivedValidResponse);
                    SetPinResponse(pinResponse);
                    SetPinResponseError(null);
                });
            }
        }

        /// <summary>
        /// Looks up the file info for the response's spaceId and starts a session titled with the
        /// file's title, or an empty string when the title is null. A lookup error or missing info
        /// resets the state to Idle, so a new valid PIN response is needed before joining can be
        /// tried again.
        /// </summary>
        private async void TryJoinSpaceFromPinResponse(PinResponse pinResponse)
        {
            (BackendFileInfo backendFileInfo, SynergyHttpError synergyHttpError) = await _previewInfoState.CallbackHandler.GetFileInfoFromSpaceId(pinResponse.spaceId);
            
            if (synergyHttpError == null && backendFileInfo!= null)
            {
                _sessionState.CallbackHandler.StartExistingContentSpaceSession(backendFileInfo, backendFileInfo.MetaData.Title ?? "", "", isProcedureBuilder: false);
            }
            else
            {
                ResetPinResponseAndStatus();
            }
        }

        private void SetPinResponse(PinResponse response)
        {
            _pinState.PinResponse.Set(response, false);
        }

        private void SetPinResponseError(SynergyHttpError error)
        {
            _pinState.PinResponseError.Set(error, false);
        }

        private void SetPinResponseStatus(PinResponseStatus status)
        {
            _pinState.PinResponseStatus.Set(status, false);
        }

        public async void SendPin(string pin)
        {
            // The status is set before the await, so observers see WaitingForResponse while the
            // request runs.
            _pinState.PinResponseStatus.Set(PinResponseStatus.WaitingForResponse, false);
            (PinResponse pinResponse, SynergyHttpError error) = await ((BackendConnection)_storageManager).GetPinResponse(pin);
            EvaluatePinResponse(pinResponse, error);
        }

        public void JoinSpaceFromPinResponse()
        {
            // Only ReceivedValidResponse carries a non-null PinResponse (see EvaluatePinResponse).
            // After a connection drop resets the status to Idle, this call does nothing.
            if (_pinState.PinResponseStatus.Value != PinResponseStatus.ReceivedValidResponse)
            {
                return;
            }

            TryJoinSpaceFromPinResponse(_pinState.PinResponse.Value);
        }
    }
}
