/*
 * Routes every content spawn in the Photon room through the master client. A requester sends a
 * spawn or duplicate RPC carrying its actor number and a fresh GUID callback key. The master
 * converts the pose out of content space and adds the viewer to the active content space. It then
 * sends the requester a success message with the viewer id and key, or an error message without a
 * key. The requester runs its global success handlers and the per-request callback stored under
 * that key.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.UnityUtil;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Synergy.Shared.UI;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer {
    /// <summary>
    /// Awake reads the PhotonView with no null check, so this attribute is what guarantees it
    /// exists.
    /// </summary>
    [RequireComponent(typeof(PhotonView))]
    public class ContentNetworkSpawner : MonoBehaviour {
        /// <summary>
        /// Its value is how far sideways a duplicate is placed from its source.
        /// </summary>
        [SerializeField]
        private MultipleOfValueSnapper _translationSnapper;

        public event Action<string> OnSpawnSuccessEvent;
        /// <summary>
        /// Entries are keyed by per-request GUID and removed only when a success for that key
        /// arrives. An error reply carries no key, so it leaves its entry in place.
        /// </summary>
        private readonly Dictionary<string, Action<string>> _spawnCallbacks = new Dictionary<string, Action<string>>();
        /// <summary>
        /// Each Awake overwrites this, so the last instance to wake is the one exposed.
        /// </summary>
        public static ContentNetworkSpawner Instance { get; private set; }
        private PhotonView _photonView;
        private Action<string> _onSpawnSuccess;
        private Action<string> _onSpawnError;

        private void Awake() {
            Instance = this;
            _photonView = GetComponent<PhotonView>();
        }

        /// <summary>
        /// Each call replaces the previous handlers. The success handler is wrapped so
        /// OnSpawnSuccessEvent fires right after the given handler.
        /// </summary>
        public void SetCallbacks(Action<string> onSpawnSuccess, Action<string> onSpawnError) {
            _onSpawnSuccess = onSpawnSuccess;
            _onSpawnSuccess += viewerId => OnSpawnSuccessEvent?.Invoke(viewerId);
            _onSpawnError = onSpawnError;
        }

        /// <summary>
        /// The request goes only to the master client. The callback is stored locally under the key
        /// that comes back in the success reply.
        /// </summary>
        public void DuplicateViewer(string viewerId, Action<string> onViewerSpawned = null) {
            string callbackKey = Guid.NewGuid().ToString();
            if(onViewerSpawned != null) {
                _spawnCallbacks.Add(callbackKey, onViewerSpawned);
            }

            PhotonMessageManager.SendMessage<string, int, string>(_photonView, RpcDuplicateViewer, Photon.Pun.RpcTarget.MasterClient, viewerId, PhotonNetwork.LocalPlayer.ActorNumber, callbackKey);
        }

        /// <summary>
        /// The world pose is converted into content space at scale 1 before sending, so the master
        /// can rebuild it in its own frame. The setup is wrapped in a one-element array for JSON
        /// encoding.
        /// </summary>
        public void RequestSpawnContent(ContentViewerSetup viewerSetup, Vector3 position, Quaternion rotation, string parentId, Action<string> onViewerSpawned = null) {
            string callbackKey = Guid.NewGuid().ToString();
            if(onViewerSpawned != null) {
                _spawnCallbacks.Add(callbackKey, onViewerSpawned);
            }

            ContentViewerSetup[] setupsList = new ContentViewerSetup[] { viewerSetup };
            ContentSpaceManager.ToContentSpaceSpace(position, rotation, 1f, out Vector3 csPosition, out Quaternion csRotation, out float csScale);
            Debug.Log("SpawnContent local " + position.ToString() + " rot " + rotation.eulerAngles.ToString() + " sc " + 1f.ToString() + " converted " + csPosition.ToString() + " rot " + csRotation.eulerAngles.ToString() + " sc " + csScale.ToString());
            PhotonMessageManager.SendMessage<string, int, Vector3, Quaternion, string, string>(_photonView, RpcSpawnContent, 
                Photon.Pun.RpcTarget.MasterClient,
                JsonHelper.ToJson(setupsList), PhotonNetwork.LocalPlayer.ActorNumber, csPosition, csRotation, parentId, callbackKey);
        }

        [PunRPC]
        private void RpcDuplicateViewer(string viewerId, int playerId, string callbackKey) {
            (GameObject source, IContentViewer viewer) = ContentSpaceManager.Instance.GetViewer(viewerId);
            ContentViewerSetup viewerSetup = viewer.GetContentViewerSetup();
            ContentSetup contentSetup = viewerSetup.ContentSetups[0];
            UnityEngine.Transform tf = source.transform;

            WorldspacePlacer.GetDuplicateSpawnDirections(tf, out Vector3 front, out Vector3 right); // Get two axis, which can be used to find an acceptable spawn spot
            right *= _translationSnapper.value;

            // This is true for every content type except Script, and Script content gets no front
            // offset.
            bool doNotScale = contentSetup.ContentType != ContentType.Script;

            if(doNotScale) {
                front *= -0.1f;
            }
            else {
                front = Vector3.zero;
            }

            Vector3 csPosition = tf.position;
            // Example with snapper value 0.5, right (1,0,0), front (0,0,1) and non-Script content:
            // offsetRight is (0.5,0,-0.1) and offsetLeft is (-0.5,0,-0.1). If the right check
            // succeeds, the left check decides: success adds resultHorizontal, failure adds
            // offsetLeft. If the right check fails, offsetRight is added.
            Vector3 offsetRight = right + front; // Try the right spot first
            if(WorldspacePlacer.GetOffsetAllowedPosition(viewer, tf.position, tf.rotation, offsetRight, out Vector3 resultHorizontal)) {
                Vector3 offsetLeft = front - right;
                if(WorldspacePlacer.GetOffsetAllowedPosition(viewer, tf.position, tf.rotation, offsetLeft, out Vector3 resultVertical)) { // Try the left spot
                    // Both spots are valid, just use the first one
                    csPosition += resultHorizontal;
                }
                else {
                    csPosition += offsetLeft;
                }
            }
            else {
                csPosition += offsetRight;
            }

            // The position is converted into the parent's local space so it matches the local
            // rotation and scale passed alongside it.
            if(tf.parent != null) {
                csPosition = tf.parent.InverseTransformPoint(csPosition);
            }

            // The setup is copied so the source viewer's setup is left unchanged.
            // SpawnContentServerSide reserves a new id separately.
            ContentViewerSetup viewerCopy = ContentViewerSetup.GetCopy(viewerSetup);
            viewerCopy.UniqueId = "-1";
            // Scale is taken from the x component alone and applied uniformly. No parent id is
            // passed.
            SpawnContentServerSide(viewerCopy, playerId, csPosition, tf.localRotation, tf.localScale.x, "", callbackKey);
        }

        [PunRPC]
        private void RpcSpawnContent(string viewerSetupJson, int playerId, Vector3 csPosition, Quaternion csRotation, string parentId, string callbackKey) {
            var result = SpawnContentServerSide(ContentViewerSetup.DecodeFromJson(viewerSetupJson), playerId, csPosition, csRotation, 1f, parentId, callbackKey);
        }

        /// <summary>
        /// Reserves an id, converts the pose out of content space and adds the viewer to the active
        /// content space. It then replies only to the requesting player, found by actor number.
        /// </summary>
        private ContentResult SpawnContentServerSide(ContentViewerSetup viewerSetup, int playerId, Vector3 csPosition, Quaternion csRotation, float csScale, string parentId, string callbackKey) {
            var id = ContentViewerUniqueIdManager.GetAvailable();

            ContentSpaceManager.FromContentSpaceSpace(csPosition, csRotation, csScale, out Vector3 localPosition,out Quaternion localRotation, out float localScale);
            Debug.Log("SpawnContent local " + localPosition.ToString() + " rot " + localRotation.ToString() + " sc " + 1f.ToString() + " from " + csPosition.ToString() + " rot " + csRotation.eulerAngles.ToString());
            var result = ContentSpaceManager.Instance.ActiveContentSpace.IntroduceNewContentViewerWorldPos(viewerSetup, localPosition, localRotation, parentId, id);

            // A null MemoryError means success. The error reply sends a fixed message and no
            // callback key.
            if(result.MemoryError == null) {
                IContentViewer viewer = result.SpawnedObject.GetComponent<IContentViewer>();
                result.SpawnedObject.transform.localScale = new Vector3(localScale, localScale, localScale);
                PhotonMessageManager.SendMessage<string, string>(_photonView, RpcSpawnSuccess, PhotonNetwork.LocalPlayer.Get(playerId), viewer.UniqueID, callbackKey);
            }
            else {
                PhotonMessageManager.SendMessage<string>(_photonView, RpcSpawnError, PhotonNetwork.LocalPlayer.Get(playerId), "Session host does not have enough memory to spawn object");
            }

            return result;
        }

        [PunRPC]
        private void RpcSpawnError(string error) {
            _onSpawnError?.Invoke(error);
        }

        [PunRPC]
        private void RpcSpawnSuccess(string viewerId, string callbackKey) {
            // When SetCallbacks has run, its wrapper already raises OnSpawnSuccessEvent. The
            // fallback below raises it only when no handler is set, so the event fires once either
            // way.
            _onSpawnSuccess?.Invoke(viewerId);
            if(_onSpawnSuccess == null) {
                OnSpawnSuccessEvent?.Invoke(viewerId);
            }

            // The per-request callback runs once, and then its entry is removed.
            if(callbackKey != null && _spawnCallbacks.ContainsKey(callbackKey)) {
                _spawnCallbacks[callbackKey]?.Invoke(viewerId);
                _spawnCallbacks.Remove(callbackKey);
            }
        }
    }
}
