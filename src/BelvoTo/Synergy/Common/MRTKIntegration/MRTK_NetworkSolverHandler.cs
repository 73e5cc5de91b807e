using Microsoft.MixedReality.Toolkit.Utilities.Solvers;
using Photon.Pun;
using UnityEngine;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    /// <summary>
    /// Sits on a networked tool object: while the tool is held, every copy of it follows the
    /// holder's hand through its SolverHandler, with the offset and rotation of the local grip.
    /// </summary>
    [RequireComponent(typeof(SolverHandler))]
    public class MRTK_NetworkSolverHandler : MonoBehaviourPun
    {
        private SolverHandler _solverHandler;
        private bool _isLeftHand;

        private void Awake()
        {
            _solverHandler = GetComponent<SolverHandler>();
            _solverHandler.UpdateSolvers = false;
        }

        public void SetToolHandedness(bool isLeftHand)
        {
            _isLeftHand = isLeftHand;
        }

        /// <summary>
        /// With sendToOthers, the other participants' copies start following too.
        /// </summary>
        public void ActivateSolverHandler(Vector3 additionalOffset, Vector3 additionalRotation, bool sendToOthers)
        {
            RpcActivateSolverHandler(_isLeftHand, additionalOffset, additionalRotation);
            if (sendToOthers && photonView != null)
            {
                photonView.RPC(nameof(RpcActivateSolverHandler), RpcTarget.Others, _isLeftHand, additionalOffset, additionalRotation);
            }
        }

        public void DeactivateSolverHandler()
        {
            RpcDeactivateSolverHandler();
            if (photonView != null)
            {
                photonView.RPC(nameof(RpcDeactivateSolverHandler), RpcTarget.Others);
            }
        }

        [PunRPC]
        private void RpcActivateSolverHandler(bool isLeftHand, Vector3 additionalOffset, Vector3 additionalRotation)
        {
            _isLeftHand = isLeftHand;
            _solverHandler.AdditionalOffset = additionalOffset;
            _solverHandler.AdditionalRotation = additionalRotation;
            _solverHandler.UpdateSolvers = true;
        }

        [PunRPC]
        private void RpcDeactivateSolverHandler()
        {
            _solverHandler.UpdateSolvers = false;
        }
    }
}
