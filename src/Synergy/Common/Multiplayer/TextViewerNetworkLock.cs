/*
 * Keeps a networked text viewer editable by one player at a time, with the master client deciding
 * who holds the lock. Selecting the text field sends an edit request to the master. The master
 * grants it when the lock is free or already held by the requester, transfers view ownership and
 * broadcasts the holder to all clients, who then lock or unlock their viewer. Deselecting asks the
 * master to release, and so does a remote player leaving the room. Non-master clients ask the
 * master for the current holder once their text content loads. Lock updates that arrive before the
 * viewer exists are deferred until it loads.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer
{
    public class TextViewerNetworkLock : MonoBehaviourPun
    {
        private InteractionController _controller;
        private ViewerRoot _root;
        private TextViewer _textViewer;
        /// <summary>
        /// Actor number of the lock holder, or -1 when unlocked. It is authoritative on the master
        /// and mirrored on the other clients through RpcOnTextViewerEdit.
        /// </summary>
        private int _lockingPlayer = -1;

        /// <summary>
        /// Set when a lock update arrives before the TextViewer is known, so the update is applied
        /// once content loads.
        /// </summary>
        private bool _lockedBeforeReady;
        /// <summary>
        /// True only when someone other than this client holds the lock. With holder 3 and local
        /// actor 5 it is true; with holder 5 or -1 it is false.
        /// </summary>
        private bool IsLockedForMe => _lockingPlayer >= 0 && _lockingPlayer != PhotonNetwork.LocalPlayer.ActorNumber;

        private void Awake()
        {
            _root = GetComponent<ViewerRoot>();

            _root.OnMediaContentLoaded += OnMediaContentLoaded;
        }

        private void OnMediaContentLoaded(ContentType type)
        {
            bool viewerTypeAssertion = type == ContentType.Text;
            // Only text content has a TextViewer to lock; other content types are ignored.
            if (viewerTypeAssertion == false) return;

            _textViewer = ((CommonViewerRoot)_root).Viewer as TextViewer;
            if (_textViewer == null)
            {
                Debug.LogException(new System.Exception("TextViewerNetworkLock can not find TextViewer on " +
                                                        gameObject.name));
                return;
            }

            SetCallbacks();
            // The master already holds the authoritative lock state; other clients request it and
            // receive the reply through RpcOnTextViewerEdit.
            if (!PhotonNetwork.IsMasterClient)
            {
                RequestEditState();
            }

            if (_lockedBeforeReady)
            {
                _lockedBeforeReady = false;
                UpdateEditingState();
            }
        }


        private void SetCallbacks()
        {
            MonoSingleton<ContentSpaceManager>.SafeInstance.ContentSpaceLoaded += InstanceOnContentSpaceLoaded;
            MatchMakerReference.Implementation.EventRemotePlayerLeftRoom += OnRemotePlayerLeftRoom;

            _textViewer.OnTextFieldSelected += TextFieldInteractionStarted;
            _textViewer.OnTextFieldDeselected += TextFieldInteractionEnded;
        }

        private void OnDestroy()
        {
            if (MonoSingleton<ContentSpaceManager>.SafeInstance != null)
            {
                MonoSingleton<ContentSpaceManager>.SafeInstance.ContentSpaceLoaded -= InstanceOnContentSpaceLoaded;
            }

            if (MatchMakerReference.Implementation != null)
            {
                MatchMakerReference.Implementation.EventRemotePlayerLeftRoom -= OnRemotePlayerLeftRoom;
            }

            if (_textViewer != null)
            {
                _textViewer.OnTextFieldSelected -= TextFieldInteractionStarted;
                _textViewer.OnTextFieldDeselected -= TextFieldInteractionEnded;
            }
        }

        private void InstanceOnContentSpaceLoaded(ContentSpace obj)
        {
            UpdateEditingState();
        }

        private void TextFieldInteractionStarted()
        {
            OnEdited();
        }

        private void TextFieldInteractionEnded()
        {
            OnReleased();
        }

        private void OnEdited()
        {
            // When someone else holds the lock, no request is sent; the master would reject it
            // anyway.
            if (IsLockedForMe) return;

            PhotonMessageManager.SendMessage<int>(photonView, RpcTextViewerRequestEdit, RpcTarget.MasterClient,
                PhotonNetwork.LocalPlayer.ActorNumber);
        }

        private void OnReleased()
        {
            PhotonMessageManager.SendMessage<int>(photonView, RpcOnTextViewerReleaseOwner, RpcTarget.MasterClient,
                PhotonNetwork.LocalPlayer.ActorNumber);
        }

        private void RequestEditState()
        {
            PhotonMessageManager.SendMessage<int>(photonView, RpcMRTKRequestEditState, RpcTarget.MasterClient,
                PhotonNetwork.LocalPlayer.ActorNumber);
        }

        #region RPCs

        [PunRPC]
        private void RpcTextViewerRequestEdit(int requesterId)
        {
            // Runs on the master. The request is refused when another player holds the lock; a
            // repeat request from the current holder is granted again.
            if (_lockingPlayer >= 0 && requesterId != _lockingPlayer)
                return;

            _lockingPlayer = requesterId;
            // Ownership of the view follows the lock holder and is transferred only when it
            // differs.
            if (photonView.OwnerActorNr != requesterId)
                photonView.TransferOwnership(PhotonNetwork.LocalPlayer.Get(requesterId));

            // Sent to All, including the master, so every client applies the new holder through
            // the same path.
            PhotonMessageManager.SendMessage<int>(photonView, RpcOnTextViewerEdit, RpcTarget.All, requesterId);
        }


        [PunRPC]
        private void RpcMRTKRequestEditState(int requesterId)
        {
            Player requestingPlayer = PhotonNetwork.LocalPlayer.Get(requesterId);
            // Replies only to the requester, with the current holder, which may be -1.
            PhotonMessageManager.SendMessage<int>(photonView, RpcOnTextViewerEdit, requestingPlayer, _lockingPlayer);
        }

        [PunRPC]
        private void RpcOnTextViewerEdit(int lockerId)
        {
            _lockingPlayer = lockerId;
            UpdateEditingState();
        }

        [PunRPC]
        private void RpcOnTextViewerReleaseOwner(int requesterId)
        {
            // Only the current holder can release; releases from anyone else are ignored. The
            // broadcast of -1 unlocks every client, and the view owner is left unchanged.
            if (requesterId == _lockingPlayer)
                PhotonMessageManager.SendMessage<int>(photonView, RpcOnTextViewerEdit, RpcTarget.All, -1);
        }


        private void UpdateEditingState()
        {
            if (_textViewer == null)
            {
                _lockedBeforeReady = true;
                return;
            }

            _textViewer.NetworkLocked = IsLockedForMe;
            _textViewer.UpdateInteractableState(!IsLockedForMe);
        }

        private void OnRemotePlayerLeftRoom(string playerId, string playerDisplayName)
        {
            // Expects playerId to be the actor number as a decimal string. On the master the
            // handler is called directly, so a departed holder's lock is cleared for all clients.
            if (PhotonNetwork.IsMasterClient) RpcOnTextViewerReleaseOwner(int.Parse(playerId));
        }

        #endregion
    }
}
