/*
 * Holds the PIN join flow. A callback handler sends a PIN and joins a space from the PIN response,
 * while the response, its HTTP error and its status are kept in separate broadcast fields.
 */
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.InternalBackend;

namespace Synergy.SynergyAppState
{
    public class PinStateHolder : StateHolder<PinStateHolder>
    {
        public ICallbackHandler CallbackHandler;
        public interface ICallbackHandler
        {
            void SendPin(string pin);
            void JoinSpaceFromPinResponse();
        }
        [SetAndBroadcast]
        public StateField<PinResponse> PinResponse = new StateField<PinResponse>();

        [SetAndBroadcast]
        public StateField<SynergyHttpError> PinResponseError = new StateField<SynergyHttpError>();

        [SetAndBroadcast]
        public StateField<PinResponseStatus> PinResponseStatus = new StateField<PinResponseStatus>();

    }
}
