using System;
using UnityEngine;
using Photon.Pun;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer
{
    [RequireComponent(typeof(PhotonView))]
    public class AvatarVideoChatSynchronizer : MonoBehaviourPun
    {
        /// <summary>
        /// Sets a local action on all clients to be executed.
        /// An action with three parameters represents a color including r, g and b values.
        /// </summary>
        public event Action<float, float, float> OnSetColor;
        
        /// <summary>
        /// Sets a local action on all clients to be executed.
        /// An action with one parameter represents whether the indicator should be active.
        /// </summary>
        public event Action<bool> OnSetIndicatorActive;

        /// <summary>
        /// OthersBuffered replays the colour to players who join later; the local client does not
        /// receive it.
        /// </summary>
        public void SetColor(Color beaconColor)
        {
            PhotonMessageManager.SendMessage<float, float, float>(photonView, RPCSetIndicatorColor, RpcTarget.OthersBuffered, beaconColor.r, beaconColor.g, beaconColor.b);
        }

        public void SendOnVideoChatStarted()
        {
            // The indicator is set locally because the RPCs below are sent only to other clients.
            OnSetIndicatorActive?.Invoke(true);
            SetColor(MonoSingleton<MultiplayerColorManager>.Instance.GetUniqueColor());
        }

        public void SendOnVideoChatStopped()
        {
            OnSetIndicatorActive?.Invoke(false);
            // Both this and the colour RPC are buffered, so late joiners replay them in order and
            // end in the latest state.
            PhotonMessageManager.SendMessage(photonView, RPCHideIndicator, RpcTarget.OthersBuffered);
        }
        
        [PunRPC]
        private void RPCSetIndicatorColor(float r, float g, float b)
        {
            OnSetIndicatorActive?.Invoke(true);
            OnSetColor?.Invoke(r,g,b);
        }
        
        [PunRPC]
        private void RPCHideIndicator()
        {
            OnSetIndicatorActive?.Invoke(false);
        }
    }
}
