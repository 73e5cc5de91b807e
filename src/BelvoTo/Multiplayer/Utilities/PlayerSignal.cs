/*
 * Lets the owner of a networked player send a signal while P is held. Each press and release sends
 * an RPC to every other client, buffered so that players who join later also receive it. Each
 * receiver then switches the sending player's beacon material and visibility.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using BelvoTo.Multiplayer.PhotonImplementation;
using Player = Photon.Realtime.Player;

namespace BelvoTo.Multiplayer.Utilities
{
    public class PlayerSignal : MonoBehaviourPun
    {
        [SerializeField] private Material _defaultBeaconMaterial;
        [SerializeField] private Material _signalingBeaconMaterial;

        private void Update()
        {
            // Copies not owned by this client switch themselves off, so only the owner's copy
            // reads input in later frames.
            if (!photonView.IsMine)
            {
                enabled = false;
            }

            if( Input.GetKeyDown(KeyCode.P) )
            {
                signalOtherPlayers(true);
            }else if (Input.GetKeyUp(KeyCode.P))
            {
                signalOtherPlayers(false);
            }
        }

        #region Player Signaling

        public void signalOtherPlayers(bool pressed)
        {
            // The local player is sent as the second argument so receivers can tell whose beacon
            // to change.
            PhotonMessageManager.SendMessage<bool, Player>(photonView, PlayerSignaling, RpcTarget.OthersBuffered, pressed,
                PhotonNetwork.LocalPlayer);
        }
        
        [PunRPC]
        private void PlayerSignaling(bool pressed, Player player)
        {
            if( player.IsLocal) return;
            
            // Relies on the player's TagObject holding the avatar GameObject; if it is unset or of
            // another type, the call does nothing.
            var trackedPlayer = (player.TagObject as GameObject);
            if (trackedPlayer == null ) return;

            var beacon = trackedPlayer.GetComponentInChildren<PlayerBeacon>();

            if (beacon == null) return;
            
            beacon.SetBeaconMaterial(pressed ? _signalingBeaconMaterial : _defaultBeaconMaterial);
            beacon.SetBeaconActive(pressed);
        }

        #endregion
    }
}
