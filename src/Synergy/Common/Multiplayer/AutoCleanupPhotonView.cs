using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// AutoCleanupPhotonView will clean up the player's networked object if the player leaves, and the client is the master client.
    /// This is helpful because if the player's networked object is kept around, the next person who joins becomes the owner of the
    /// object, which could prevent prefabs being spawned for that person. If the master client is the one who leaves, we still want
    /// to keep the object around for them; furthermore, for prefabs like the video models which are being instantiated from a link,
    /// we need to prevent them from being destroyed automatically, because they won't be re-instantiated by a new client.
    /// </summary>
    [RequireComponent(typeof(PhotonView))]
    public class AutoCleanupPhotonView : MonoBehaviour, IInRoomCallbacks, IOnPhotonViewOwnerChange
    {
        private PhotonView _photonView;
        /// <summary>
        /// -1 means no owner is known yet; Awake replaces it with the view's current owner.
        /// </summary>
        private int _ownerActorNumber = -1;

        private void Awake()
        {
            PhotonNetwork.NetworkingClient.AddCallbackTarget(this);
            _photonView = GetComponent<PhotonView>();
            _photonView.AddCallbackTarget(this);
            _ownerActorNumber = _photonView.OwnerActorNr;
        }

        private void OnDestroy()
        {
            PhotonNetwork.NetworkingClient.RemoveCallbackTarget(this);
            _photonView.RemoveCallbackTarget(this);
        }

        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            // ignore
        }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            // Only the master destroys the object, so it is not destroyed more than once across
            // clients.
            if (otherPlayer.ActorNumber == _ownerActorNumber && PhotonNetwork.IsMasterClient)
            {
                Debug.Log("[AutoCleanupPhotonView] Owner of PhotonView left, and since I'm the master I'm now politely destroying his view for him");
                PhotonNetwork.Destroy(gameObject);
            }
        }

        public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
        {
            // ignore
        }

        public void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
        {
            // ignore
        }

        public void OnMasterClientSwitched(Player newMasterClient)
        {
            // ignore
        }
        
        public void OnOwnerChange(Player newOwner, Player previousOwner)
        {
            // handle the case -- happens often with our PlayerStateManagerPhoton -- where we create a new PhotonView with ownership transferred to a player, and then it immediately thinks the object "changing owners" from the master client to the player. 
            if (newOwner.ActorNumber != PhotonNetwork.MasterClient.ActorNumber)
            {
                this._ownerActorNumber = newOwner.ActorNumber;
            }
            
        }

    }
}
