/*
 * Mirrors a content viewer across a Photon room. Title changes and unique ids travel as RPCs, and
 * the master introduces newly added viewers to the other clients as JSON setups. An introduction
 * that arrives while no content space is active is queued and runs when a content space loads.
 * When mastership moves, the new master re-broadcasts the viewer's unique id.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer
{
    [RequireComponent(typeof(PhotonView))]
    [RequireComponent(typeof(IContentViewer))]
    public class ViewerMultiplayerController : MonoBehaviourPun, IInRoomCallbacks
    {
        private PhotonView _photonView;
        private IContentViewer _contentViewer;

        /// <summary>
        /// Actions waiting for an active content space; the queue is drained in order on each
        /// ContentSpaceLoaded.
        /// </summary>
        private readonly Queue<Action> _actionQueue = new Queue<Action>();

        private void Awake()
        {
            _photonView = GetComponent<PhotonView>();
            _contentViewer = GetComponent<IContentViewer>();
            _contentViewer.OnTitleChanged += OnTitleChanged;
            _contentViewer.OnInfoFileAdded += OnFileInfoAdded;
            // Registers for Photon room callbacks so OnMasterClientSwitched reaches this
            // component.
            PhotonNetwork.NetworkingClient.AddCallbackTarget(this);
        }
        
        private void OnEnable()
        {
            MonoSingleton<ContentSpaceManager>.Instance.ContentSpaceLoaded += OnContentSpaceLoaded;
        }

        private void OnDisable()
        {
            if (MonoSingleton<ContentSpaceManager>.SafeInstance != null)
            {
                MonoSingleton<ContentSpaceManager>.SafeInstance.ContentSpaceLoaded -= OnContentSpaceLoaded;
            }
        }

        private void OnContentSpaceLoaded(ContentSpace contentSpace)
        {
            while (_actionQueue.Count > 0)
            {
                // Null entries are skipped. An action queued during the drain also runs in the
                // same loop.
                _actionQueue.Dequeue()?.Invoke();
            }
        }

        private void OnDestroy()
        {
            // While quitting, the callback target and the content-management entry are left in
            // place.
            if (PlatformState.IsQuitting)
            {
                // Destroying viewers on app quit triggers a lot of warnings in the event of a crash or early termination.
                return;
            }

            PhotonNetwork.NetworkingClient.RemoveCallbackTarget(this); 
            _contentViewer.RemoveFromContentManagement();
        }

        public void SetUniqueID(string id)
        {
            // AllBuffered stores the call in the room, so players who join later also receive the
            // id.
            PhotonMessageManager.SendMessage<string>(_photonView, RPCSetUniqueID, RpcTarget.AllBuffered, id);
        }

        private void OnTitleChanged(string newTitle, bool send = false)
        {
            // Only changes flagged for sending are broadcast. Applied remote titles pass false
            // below, so they are not sent on again.
            if (send)
            {
                PhotonMessageManager.SendMessage<string>(_photonView, RPCSetViewerTitle, RpcTarget.Others, newTitle);
            }
        }
        [PunRPC]
        private void RPCSetViewerTitle(string newTitle)
        {
            _contentViewer.SetCurrentTitle(newTitle, false);
        }

        private void OnFileInfoAdded(ContentViewerSetup contentViewerSetup, bool introduceOnClient = false)
        {
            // Only the master assigns ids and introduces viewers, so other clients ignore the
            // event.
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            SetUniqueID(_contentViewer.UniqueID);

            if (!introduceOnClient)
            {
                return;
            }

            // The search starts at the parent because GetComponentInParent also checks the object
            // itself and would otherwise return this viewer. An empty string stands for no parent
            // viewer.
            IContentViewer parentContentViewer = transform.parent.GetComponentInParent<IContentViewer>();
            string parentUniqueId = parentContentViewer != null ? parentContentViewer.UniqueID : "";

            string serializedInfo = ContentViewerSetup.EncodeToJson(contentViewerSetup);
            // Sent to Others because the master already has the viewer.
            PhotonMessageManager.SendMessage<string, string, string>(_photonView, RPCIntroduceNewViewer, RpcTarget.Others, serializedInfo, _contentViewer.UniqueID, parentUniqueId);
        }

        [PunRPC]
        private void RPCIntroduceNewViewer(string serializedInfo, string uniqueId, string parentId)
        {
            Transform thisTransform = transform;

            // The position and rotation are read when the action runs, which may be later than the
            // RPC's arrival if it was queued.
            CallWhenActiveContentSpace(() =>
            {
                ContentViewerSetup contentViewerSetup = ContentViewerSetup.DecodeFromJson(serializedInfo);
                MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.IntroduceNewContentViewerWorldPos(
                    contentViewerSetup, thisTransform.position, thisTransform.rotation, parentId, uniqueId);
            });
        }

        private void CallWhenActiveContentSpace(Action action)
        {
            if (MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace == null)
            {
                _actionQueue.Enqueue(action);
            }
            else
            {
                action?.Invoke();
            }
        }


        [PunRPC]
        private void RPCSetUniqueID(string id)
        {
            _contentViewer.UniqueID = id;
            // Registers the id against this object so other code can look the viewer up by id.
            ContentViewerUniqueIdManager.Register(id, gameObject);
        }

        #region Callbacks

        void IInRoomCallbacks.OnPlayerEnteredRoom(Player newPlayer) { }
        void IInRoomCallbacks.OnPlayerLeftRoom(Player otherPlayer) { }
        void IInRoomCallbacks.OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        void IInRoomCallbacks.OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }

        void IInRoomCallbacks.OnMasterClientSwitched(Player newMasterClient)
        {
            TakeRPCResponsibilityIfNeeded();
        }

        private void TakeRPCResponsibilityIfNeeded()
        {
            if (PhotonNetwork.IsMasterClient)
            {
                // Re-sending the id as the new master adds a fresh buffered call, because the
                // previous master's buffered RPCs may no longer be in the room.
                var uid = _contentViewer?.UniqueID;
                if (uid != null)
                {
                    SetUniqueID(uid);
                }
            }
        }
        #endregion
    }
}
