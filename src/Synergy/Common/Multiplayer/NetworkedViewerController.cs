/*
 * Ties a viewer root's state and ownership to the Photon network. Three separate events each set a
 * flag and call UpdateLoadProcess: the content space loading, media content loading, and the state
 * manager synchronizing. Only when all three flags are set does the controller start forwarding
 * the viewer's outgoing state to the state manager, and a client that is not master then requests
 * the current state. Both outgoing and incoming states are compared with the last synced one to
 * drop repeats. A transform reset on a view owned by someone else first takes ownership, then
 * resets once the transfer callback arrives.
 */
using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer
{
    [RequireComponent(typeof(ViewerRoot))]
    public class NetworkedViewerController : MonoBehaviour, IPunOwnershipCallbacks
    {
        private ViewerRoot _viewer;
        private MultiplayerStateManager _stateManager;
        private bool _spaceLoaded;
        private bool _networkSynced;
        private bool _contentLoaded;
        /// <summary>
        /// Holds the last state sent or received, and both directions compare against it to skip a
        /// repeat.
        /// </summary>
        private ViewerState _lastSyncedState = ViewerState.CreateNew();
        private bool _synced;
        private bool _resetTransform;
        private PhotonView _photonView = null;
        private void Awake()
        {
            _viewer = GetComponent<ViewerRoot>();
            _photonView = GetComponent<PhotonView>();
            _stateManager = MultiplayerStateManager.Instance;
            // The viewer calls this delegate to learn whether the local player is the Photon
            // master client.
            _viewer.CheckForMasterClientFunc = CheckForMasterClient;

            // Init Viewer
            if (ContentSpaceManager.Instance.ActiveContentSpace != null)
            {
                // If a space is already active it counts as loaded at once; otherwise the flag
                // waits for the ContentSpaceLoaded event.
                OnContentSpaceLoaded(ContentSpaceManager.Instance.ActiveContentSpace);
            }
            else
            {
                ContentSpaceManager.Instance.ContentSpaceLoaded += OnContentSpaceLoaded;
            }

            // Setup Callbacks
            _stateManager.OnSynchronized += OnSynchronized;
            _viewer.OnMediaContentLoaded += OnContentLoaded;
            _viewer.OnResetTransform += OnResetViewerRootTransform;
            MatchMakerReference.Implementation.EventRemotePlayerLeftRoom += OnRemotePlayerLeftRoom;
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void OnRemotePlayerLeftRoom(string playerId, string displayName)
        {
            // Releases a lock held by the player who left, so the viewer does not stay locked to
            // someone no longer in the room.
            if (_viewer != null && _viewer.State.OwnerId == playerId)
            {
                _viewer.ReleaseOwnerLock(playerId,false);
            }
        }

        private void OnContentSpaceLoaded(ContentSpace obj)
        {
            _spaceLoaded = true;
            UpdateLoadProcess();
        }

        private void OnContentLoaded(ContentType obj)
        {
            _contentLoaded = true;
            UpdateLoadProcess();
        }

        private void OnSynchronized()
        {
            _networkSynced = true;
            UpdateLoadProcess();
        }
        private void UpdateLoadProcess()
        {
            // For example, if content has loaded and sync has arrived but the space has not, two
            // flags are set and this returns; the later space callback completes the set.
            if (!_networkSynced || !_contentLoaded || !_spaceLoaded) 
                return;
            
            _synced = true;
            _lastSyncedState = _viewer.State;
            _viewer.OnSendStateOverNetwork += OnViewerStateChanged;
            
            // only send out state if not master client
            if (!CheckForMasterClient())
                _stateManager.RequestViewerState(this);
        }
        private bool CheckForMasterClient()
        {
            return PhotonNetwork.IsMasterClient;
        }
        
        private void OnDestroy()
        {
            if (ContentSpaceManager.SafeInstance != null)
            {
                ContentSpaceManager.SafeInstance.ContentSpaceLoaded -= OnContentSpaceLoaded;
            }
            if (_stateManager != null)
            {
                _stateManager.OnSynchronized -= OnSynchronized;
            }

            if (_viewer != null)
            {
                _viewer.OnMediaContentLoaded -= OnContentLoaded;
                _viewer.OnSendStateOverNetwork -= OnViewerStateChanged;
                _viewer.OnResetTransform -= OnResetViewerRootTransform;
            }
        }

        private void OnViewerStateChanged(ViewerState viewerState)
        {
            // Before the three load steps finish, local changes are dropped rather than queued.
            if (!_synced || _lastSyncedState == viewerState)
                return;
            _lastSyncedState = viewerState;
            _stateManager.UpdateViewerState(this, viewerState);
        }

        // Force send state
        public void ForceSendState()
        {
            if (!_synced)
                return;
            // Sends even when the state equals _lastSyncedState, and does not update
            // _lastSyncedState.
            _stateManager.UpdateViewerState(this, _viewer.State);
        }
        public void ReceiveState(ViewerState viewerState)
        {
            // Skip if not synced or idle changed 
            if (!_synced || _lastSyncedState == viewerState)
                return;
            // The state is recorded before it is applied. If applying it makes the viewer raise
            // OnSendStateOverNetwork with an equal state, OnViewerStateChanged drops it.
            _lastSyncedState = viewerState;
            _viewer.NetworkReceiveState(viewerState);
        }

        public NetworkedViewerController GrabOwnerLock()
        {
            TransferOwnershipToLocalPlayer();
            
            // Use the locking flags
            if (_viewer != null)
            {
                // The lock is keyed by the local actor number as a string, the same form
                // ReleaseOwnerLock passes.
                _viewer.SetOwnerLock(PhotonNetwork.LocalPlayer.ActorNumber.ToString());
            }
            return this;    // this allows us to call Viewer_Locking.GetNetworkedController().GrabOwnerLock().DoSomthingElse()
        }

        private void TransferOwnershipToLocalPlayer()
        {
            int localPlayerId = PhotonNetwork.LocalPlayer.ActorNumber;
            _photonView.TransferOwnership(localPlayerId);
        }

        private void OnResetViewerRootTransform()
        {
            // If the local player already owns the view, the reset happens immediately. Otherwise
            // it is deferred until OnOwnershipTransfered sees the transfer.
            if (!_photonView.IsMine)
            {
                TransferOwnershipToLocalPlayer();
                _resetTransform = true;     // use this flag to call a local reset of the object on Photonview.OnTransfered event
            }
            else
            {
                _viewer.ResetLocalTransform();
            }
        }

        public void ReleaseOwnerLock()
        {
            int localPlayerId = PhotonNetwork.LocalPlayer.ActorNumber;
            if (_viewer != null)
            {
                _viewer.ReleaseOwnerLock(localPlayerId.ToString(), true);
            }
        }

        /// <summary>
        /// Does nothing, so this class takes no action on ownership requests.
        /// </summary>
        public void OnOwnershipRequest(PhotonView targetView, Photon.Realtime.Player requestingPlayer)
        {
        }
        
        public void OnOwnershipTransfered(PhotonView targetView, Player previousOwner)
        {
            if (_photonView == null)
                return;
            // reset viewerRoot to initial position after ownership has been transfered.
            // we do this because while the object is shared, only the owner can update the transform and that transform
            // should be origional to the host
            if (_resetTransform)
            {
                // These callbacks fire for any view, so the target is checked. The flag is cleared
                // whichever view was transferred, so a transfer of another view also drops a
                // pending reset.
                if (targetView == _photonView && _photonView.IsMine)
                {
                    StartCoroutine(WaitAndResetLocalTransform());   // wait to let the ownership transfer between users across the network before resetting the local transform
                }
                _resetTransform = false;
            }
        }

        public void OnOwnershipTransferFailed(PhotonView targetView, Player senderOfFailedRequest)
        {
            Debug.LogWarning("Failed to transfer ownership of view: " +targetView.ViewID+ ". Sender: "+ senderOfFailedRequest.ActorNumber);
        }

        private IEnumerator WaitAndResetLocalTransform()
        {
            yield return new WaitForSeconds(0.1f);
            _viewer.ResetLocalTransform();      // reset transform after enough time has elapsed to allow the ownership transfer
        }
    }
}
