/*
 * Keeps one player's head and hand poses in sync across a Photon room and tracks which seat index
 * that player holds. On the owning client, OnPhotonSerializeView reads the pose from the attached
 * avatar, can convert it into network space, and writes it. On other clients it reads the same
 * fields back, converts them out of network space and passes them to UpdateToAndFromValues; Update
 * then blends toward that target each frame. Pointer visibility travels both as an RPC and as a
 * room custom property, so clients that join later can still read it. PlayerIndexAssigner stores
 * each player's seat number in that player's custom properties.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using UnityEngine;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Multiplayer.Utilities;

namespace BelvoTo.Multiplayer.PlayerHandling
{
    /// <summary>
    /// Expected call order: Awake registers for room callbacks. SetTrackedPlayer must supply the
    /// avatar before NetworkInitialize or the pointer setters run, since both use it without a null
    /// check. Start then subscribes to the match maker and reads the seat index.
    /// </summary>
    [RequireComponent(typeof(PhotonView))]
    public class NetworkedPlayer : MonoBehaviourPun, IPunObservable, Photon.Realtime.IInRoomCallbacks
    {
        public enum InterpolationType
        {
            None,
            Positions,
            Rotations,
            Both
        }

        /// <summary>
        /// Maps one joint's pose between local and network space; each joint is converted by a
        /// separate call. The shown callers ignore the bool result.
        /// </summary>
        public delegate bool SpaceConverter(Vector3 fromPosition, Quaternion fromRotation, float fromScale, out Vector3 toPosition, out Quaternion toRotation, out float toScale);

        /// <summary>
        /// Seat index read from the owner's custom properties. It is -1 when the owner is null or
        /// has no index yet, and it is refreshed whenever that player's properties change.
        /// </summary>
        public int AssignedPlayerIndex { get; private set; }
        public bool IsLocal => photonView.IsMine;

        /// <summary>
        /// Public Interpolation value, set to Both by default.
        /// </summary>
        public InterpolationType Interpolation = InterpolationType.Both;

        /// <summary>
        /// When false, remote clients still receive and blend poses but stop pushing them to the
        /// avatar.
        /// </summary>
        public bool UpdatePlayer = true;

        /// <summary>
        /// Decides whether leaving the room destroys this object; disconnecting destroys it either
        /// way.
        /// </summary>
        [SerializeField]
        private bool _destroyOnTimeout = true;

        /// <summary>
        /// Treats a hand at exactly Vector3.zero as untracked, so it snaps instead of sweeping to
        /// or from the origin.
        /// </summary>
        [SerializeField]
        private bool _avoidZeroVectors;

        private IPlayerAvatar _playerAvatar;
        private TransformPackage _latestCorrectTrans = TransformPackage.CreateNew(true);
        private TransformPackage _previousTrans = TransformPackage.CreateNew(true);
        private LerpCalculator _valueLerper;
        /// <summary>
        /// Pose most recently pushed to the avatar; it becomes the blend start when a new packet
        /// arrives.
        /// </summary>
        private TransformPackage _currentTrans;

        /// <summary>
        /// Optional; when null, poses are sent and applied unchanged.
        /// </summary>
        public SpaceConverter ToNetworkSpaceConverter;
        public SpaceConverter FromNetworkSpaceConverter;

        private bool _showLeftHandPointer = true;
        public bool ShowLeftHandPointer {
            get {
                if (!IsLocal && PhotonNetwork.CurrentRoom != null) {
                    // Remote copies read the room property keyed by view id plus "ShowLeft", so a
                    // late joiner sees the state even if it missed the RPC. The local field is the
                    // fallback.
                    if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(photonView.ViewID.ToString() + "ShowLeft", out var dict)) {
                        return (bool)dict;
                    }
                }
                return _showLeftHandPointer;
            }
            set {
                _showLeftHandPointer = value;
                SendUpdateControllerPointerDisplay("ShowLeft", false, _showLeftHandPointer);
            }
        }

        private bool _showRightHandPointer = true;
        public bool ShowRightHandPointer {
            get {
                if (!photonView.IsMine && PhotonNetwork.CurrentRoom != null) {
                    // Same lookup as the left pointer, under the "ShowRight" key.
                    if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(photonView.ViewID.ToString() + "ShowRight", out var dict)) {
                        return (bool)dict;
                    }
                }
                return _showRightHandPointer;
            }
            set {
                _showRightHandPointer = value;
                SendUpdateControllerPointerDisplay("ShowRight", true, _showRightHandPointer);
            }
        }

        /// <summary>
        /// The owning Photon Player.
        /// </summary>
        public Player PhotonPlayer { get; private set; }

        /// <summary>
        /// Expose the Head Transform Position
        /// </summary>
        public Transform HeadTransform {
            // Null until an avatar with a head tracker has been attached.
            get {
                if (_playerAvatar != null && _playerAvatar.HeadTrackerObject != null) {
                    return _playerAvatar.HeadTrackerObject.transform;
                }
                else {
                    return null;
                }
            }
        }

        /// <summary>
        /// Raised from OnDestroy, before the match maker events are unsubscribed.
        /// </summary>
        public event Action GoDestroyed;

        public bool DetachAvatarOnDestroy { private get; set; }

        void Awake() {
            _valueLerper = new LerpCalculator();
            _latestCorrectTrans = TransformPackage.CreateNew(true);
            // All three packages start from the same default pose, so the first blend has no gap
            // to cover.
            _currentTrans = _previousTrans = _latestCorrectTrans;

            // Paired with RemoveCallbackTarget in OnDestroy; Photon calls the IInRoomCallbacks
            // members only while this object is registered.
            PhotonNetwork.NetworkingClient.AddCallbackTarget(this);
        }

        /// <summary>
        /// Must run after SetTrackedPlayer, because it pushes the current pointer visibility to the
        /// avatar.
        /// </summary>
        public void NetworkInitialize() {
            PhotonPlayer = photonView.Owner;
            // Only the owner claims a seat index; other clients learn it through the owner's
            // custom properties.
            if (photonView.IsMine) PlayerIndexAssigner.AssignPlayerIndex(PhotonPlayer);

            // For a remote copy these getters prefer the room properties, so the avatar starts
            // with the state the owner last published.
            _playerAvatar.ControllerPointerDisplayUpdated(false, ShowLeftHandPointer, this);
            _playerAvatar.ControllerPointerDisplayUpdated(true, ShowRightHandPointer, this);
        }

        void Start() {
            var matchMaker = MatchMakerReference.Implementation;
            matchMaker.EventLeftRoom += OnUserDisconnectedFromRoom;
            matchMaker.EventDisconnecting += OnUserDisconnecting;
            // Can be -1 here if the owner's index has not arrived yet; OnPlayerPropertiesUpdate
            // fills it in later.
            AssignedPlayerIndex = PlayerIndexAssigner.GetIdForPlayer(PhotonPlayer);
        }

        public void OnPlayerEnteredRoom(Player newPlayer) { }

        /// <summary>
        /// Destroys this copy when the player it represents leaves, matched by actor number rather
        /// than by reference.
        /// </summary>
        void Photon.Realtime.IInRoomCallbacks.OnPlayerLeftRoom(Player otherPlayer) {
            if (PhotonPlayer.ActorNumber == otherPlayer.ActorNumber) {
                DestroyAndCleanUp();
            }
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        /// <summary>
        /// Re-reads the seat index whenever the owner's properties change, which includes the write
        /// made by AssignPlayerIndex.
        /// </summary>
        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) {
            if (PhotonPlayer != null && targetPlayer != null && targetPlayer.ActorNumber == PhotonPlayer.ActorNumber) {
                AssignedPlayerIndex = PlayerIndexAssigner.GetIdForPlayer(PhotonPlayer);
            }
        }
        public void OnMasterClientSwitched(Player newMasterClient) { }

        private void OnUserDisconnectedFromRoom() {
            //destroy this on timeout if set
            DestroyAndCleanUp(_destroyOnTimeout);
        }

        private void OnUserDisconnecting() {
            DestroyAndCleanUp();
        }

        /// <summary>
        /// Unity defers Destroy to the end of the frame, so the index cleanup below still runs.
        /// With destroy false, only the index is removed.
        /// </summary>
        private void DestroyAndCleanUp(bool destroy=true) {
            if (destroy) Destroy(gameObject);
            PlayerIndexAssigner.CleanUp(PhotonPlayer);
        }

        /// <summary>
        /// Detaches from the match maker and Photon so neither calls into a destroyed object. The
        /// manager null check covers teardown where the match maker is already gone.
        /// </summary>
        void OnDestroy() {
            GoDestroyed?.Invoke();

            var manager = MatchMakerReference.Implementation;
            if (manager != null) {
                manager.EventLeftRoom -= OnUserDisconnectedFromRoom;
                manager.EventDisconnecting -= OnUserDisconnecting;
            }

            PhotonNetwork.NetworkingClient.RemoveCallbackTarget(this);
        }

        /// <summary>
        /// The avatar's motion is driven by the local user via tracking. Remote users should smoothly interpolate to the networked position and orientation to avoid jitter and lag.
        /// </summary>
        void Update() {
            // Only remote copies blend; the owner's avatar is driven by its own tracking.
            if (!photonView.IsMine && _playerAvatar != null) {
                var t = _valueLerper.GetScalar();
                // Starts from the latest packet, so scales and any channel that is not
                // interpolated are applied directly. With None, the avatar gets the raw packet.
                _currentTrans = _latestCorrectTrans;

                // t comes from the lerp calculator, which UpdateToAndFromValues restarts on each
                // packet. Unity's Lerp clamps t to 0..1, so once t reaches 1 the pose holds at the
                // latest packet until the next one arrives.
                if (Interpolation == InterpolationType.Positions || Interpolation == InterpolationType.Both) {
                    _currentTrans.HeadPosition = Vector3.Lerp(_previousTrans.HeadPosition, _latestCorrectTrans.HeadPosition, t);
                    _currentTrans.LeftHandPosition = Vector3.Lerp(_previousTrans.LeftHandPosition, _latestCorrectTrans.LeftHandPosition, t);
                    _currentTrans.RightHandPosition = Vector3.Lerp(_previousTrans.RightHandPosition, _latestCorrectTrans.RightHandPosition, t);
                }

                if (Interpolation == InterpolationType.Rotations || Interpolation == InterpolationType.Both) {
                    _currentTrans.HeadRotation = Quaternion.Lerp(_previousTrans.HeadRotation, _latestCorrectTrans.HeadRotation, t);
                    _currentTrans.LeftHandRotation = Quaternion.Lerp(_previousTrans.LeftHandRotation, _latestCorrectTrans.LeftHandRotation, t);
                    _currentTrans.RightHandRotation = Quaternion.Lerp(_previousTrans.RightHandRotation, _latestCorrectTrans.RightHandRotation, t);
                }

                if (_playerAvatar != null && UpdatePlayer) {
                    _playerAvatar.UpdateTransformValues(_currentTrans);
                }
            }
        }

        public void SetTrackedPlayer(IPlayerAvatar playerAvatar) {
            _playerAvatar = playerAvatar;

            // Seeds every rotation with identity, so blending toward the first received rotations
            // starts from a defined orientation.
            _latestCorrectTrans.HeadRotation = Quaternion.identity;
            _previousTrans.HeadRotation = Quaternion.identity;
            _currentTrans.HeadRotation = Quaternion.identity;
            _latestCorrectTrans.LeftHandRotation = Quaternion.identity;
            _previousTrans.LeftHandRotation = Quaternion.identity;
            _currentTrans.LeftHandRotation = Quaternion.identity;
            _latestCorrectTrans.RightHandRotation = Quaternion.identity;
            _previousTrans.RightHandRotation = Quaternion.identity;
            _currentTrans.RightHandRotation = Quaternion.identity;
        }

        public IPlayerAvatar GetTrackedPlayer() {
            return _playerAvatar;
        }

        /// <summary>
        /// Sets the owning Photon player's TagObject to the given object.
        /// </summary>
        /// <param name="playerObject"></param>
        public void SetPlayerTagObject(GameObject playerObject) {
            // Does nothing when the view has no owner.
            if (photonView.Owner == null) return;
            photonView.Owner.TagObject = playerObject;
        }

        /// <summary>
        /// Both branches must handle the same sequence: a tracking bool, then, if it is true, the
        /// invalid-flags int, followed by position, rotation and scale for the head, left hand and
        /// right hand.
        /// </summary>
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) {
            TransformPackage trans;

            if (stream.IsWriting) {
                if (_playerAvatar == null) {
                    // With no avatar yet, only the false marker is sent, so receivers skip this
                    // update.
                    stream.SendNext(false);
                    return;
                }

                stream.SendNext(true);
                trans = _playerAvatar.GetTransformValues();

                // Converts each joint into network space before sending; receivers undo this with
                // their own FromNetworkSpaceConverter.
                if (ToNetworkSpaceConverter != null) {
                    ToNetworkSpaceConverter(trans.HeadPosition, trans.HeadRotation, trans.HeadScale,
                        out trans.HeadPosition, out trans.HeadRotation, out trans.HeadScale);
                    ToNetworkSpaceConverter(trans.LeftHandPosition, trans.LeftHandRotation, trans.LeftHandScale,
                        out trans.LeftHandPosition, out trans.LeftHandRotation, out trans.LeftHandScale);
                    ToNetworkSpaceConverter(trans.RightHandPosition, trans.RightHandRotation, trans.RightHandScale,
                        out trans.RightHandPosition, out trans.RightHandRotation, out trans.RightHandScale);
                }

                stream.SendNext((int)trans.InvalidFlags);
                stream.SendNext(trans.HeadPosition);
                stream.SendNext(trans.HeadRotation);
                stream.SendNext(trans.HeadScale);
                stream.SendNext(trans.LeftHandPosition);
                stream.SendNext(trans.LeftHandRotation);
                stream.SendNext(trans.LeftHandScale);
                stream.SendNext(trans.RightHandPosition);
                stream.SendNext(trans.RightHandRotation);
                stream.SendNext(trans.RightHandScale);

            }
            else {
                bool track = (bool)stream.ReceiveNext();

                trans = new TransformPackage();

                // The sender had no avatar, so nothing else is in the stream and the current blend
                // targets stay as they are.
                if (!track) {
                    trans.InvalidFlags = (TransformPackage.InvalidFlagsEnum)(-1);
                    return;
                }

                trans.InvalidFlags = (TransformPackage.InvalidFlagsEnum)(int)stream.ReceiveNext();
                trans.HeadPosition = (Vector3)stream.ReceiveNext();
                trans.HeadRotation = (Quaternion)stream.ReceiveNext();
                trans.HeadScale = (float)stream.ReceiveNext();
                trans.LeftHandPosition = (Vector3)stream.ReceiveNext();
                trans.LeftHandRotation = (Quaternion)stream.ReceiveNext();
                trans.LeftHandScale = (float)stream.ReceiveNext();
                trans.RightHandPosition = (Vector3)stream.ReceiveNext();
                trans.RightHandRotation = (Quaternion)stream.ReceiveNext();
                trans.RightHandScale = (float)stream.ReceiveNext();

                // Mirrors the sending side, converting each joint out of network space before it
                // becomes the blend target.
                if (FromNetworkSpaceConverter != null) {
                    FromNetworkSpaceConverter(trans.HeadPosition, trans.HeadRotation, trans.HeadScale,
                        out trans.HeadPosition, out trans.HeadRotation, out trans.HeadScale);
                    FromNetworkSpaceConverter(trans.LeftHandPosition, trans.LeftHandRotation, trans.LeftHandScale,
                        out trans.LeftHandPosition, out trans.LeftHandRotation, out trans.LeftHandScale);
                    FromNetworkSpaceConverter(trans.RightHandPosition, trans.RightHandRotation, trans.RightHandScale,
                        out trans.RightHandPosition, out trans.RightHandRotation, out trans.RightHandScale);
                }

                UpdateToAndFromValues(trans);
            }
        }

        /// <summary>
        /// Update packet information and record the time of update
        /// </summary>
        /// <param name="package"></param>
        public void UpdateToAndFromValues(TransformPackage package) {
            // Restarts the blend timer so that t runs toward the new packet from the beginning.
            _valueLerper.UpdateInterval();
            // Blends from the pose currently shown rather than from the previous packet, so a
            // packet arriving mid-blend continues smoothly. Example: if the head is shown halfway
            // between x=0 and x=1 when a packet with x=2 arrives, the next blend runs from x=0.5
            // to x=2.
            _previousTrans = _currentTrans;
            _latestCorrectTrans = package;

            //if the player is not using hand tracking the hand positions will read 0
            if (_avoidZeroVectors) {
                // Example: the previous left hand is (0,0,0) and the latest is (0.3,1.2,0.1). The
                // start is set to the latest, so the hand appears there at once instead of sliding
                // out from the origin.
                if (_previousTrans.LeftHandPosition == Vector3.zero || _latestCorrectTrans.LeftHandPosition == Vector3.zero) {
                    _previousTrans.LeftHandPosition = _latestCorrectTrans.LeftHandPosition;
                }
                if (_previousTrans.RightHandPosition == Vector3.zero || _latestCorrectTrans.RightHandPosition == Vector3.zero) {
                    _previousTrans.RightHandPosition = _latestCorrectTrans.RightHandPosition;
                }
            }

            //if a flag is true, ignore it when lerping
            if (_previousTrans.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.Head) ||
                _latestCorrectTrans.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.Head)) {
                // A joint flagged invalid on either end snaps its position only; its rotation
                // still blends.
                _previousTrans.HeadPosition = _latestCorrectTrans.HeadPosition;
            }
            if (_previousTrans.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.LeftHand) ||
                _latestCorrectTrans.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.LeftHand)) {
                _previousTrans.LeftHandPosition = _latestCorrectTrans.LeftHandPosition;
            }
            if (_previousTrans.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.RightHand) ||
                _latestCorrectTrans.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.RightHand)) {
                _previousTrans.RightHandPosition = _latestCorrectTrans.RightHandPosition;
            }
        }

        /// <summary>
        /// Trigger an RPC onto other player clients to enable or disable their pointers.
        /// </summary>
        /// <param name="right">Right handed?</param>
        /// <param name="show">Show pointer?</param>
        private void SendUpdateControllerPointerDisplay(string key, bool right, bool show) {
            // Requires being in a room, since CurrentRoom is used without a check. The RPC updates
            // clients already present, and the room property below serves clients that join later.
            PhotonMessageManager.SendMessage(photonView, (Action<bool, bool>)UpdateControllerPointerDisplay, RpcTarget.Others, right, show);
            var updatedProperties = new Hashtable { { photonView.ViewID.ToString() + key, show } };
            UnityEngine.Debug.Log($"NetworkedPlayer {updatedProperties}");
            PhotonNetwork.CurrentRoom.SetCustomProperties(updatedProperties);
        }

        /// <summary>
        /// Sets this player's head position and rotation on the other clients.
        /// </summary>
        /// <param name="position">position.</param>
        /// <param name="rotation">rotation.</param>
        public void SetOthersAtPositionAndRotation(Vector3 position, Quaternion rotation) {
            PhotonMessageManager.SendMessage(photonView, (Action<Vector3, Quaternion>)RPCSetOthersAtPositionAndRotation, RpcTarget.Others, position, rotation);
        }

        /// <summary>
        /// Trigger showing or hiding the local user's pointers.
        /// </summary>
        /// <param name="right">Right pointer?</param>
        /// <param name="show">Enabled pointer?</param>
        [PunRPC]
        private void UpdateControllerPointerDisplay(bool right, bool show) {
            // Receiver side of the pointer RPC: it updates the avatar and the cached field but
            // sends nothing back, so the change does not echo.
            _playerAvatar.ControllerPointerDisplayUpdated(right, show, this);
            if (right) {
                _showRightHandPointer = show;
            }
            else {
                _showLeftHandPointer = show;
            }
        }

        /// <summary>
        /// Receiver side of SetOthersAtPositionAndRotation: moves the head at once with no blend
        /// and leaves the hand poses unchanged.
        /// </summary>
        [PunRPC]
        private void RPCSetOthersAtPositionAndRotation(Vector3 position, Quaternion rotation) {
            _valueLerper.UpdateInterval();

            _latestCorrectTrans.HeadPosition = position;
            _latestCorrectTrans.HeadRotation = rotation;

            //fast forewards the data to the player
            _previousTrans = _latestCorrectTrans;
            // With previous, current and latest all equal, Update's blend has nothing to cover, so
            // the head jumps to the new pose and stays there until the next serialized packet.
            _currentTrans = _latestCorrectTrans;
        }
    }

    /// <summary>
    /// Seat indexes live in each player's custom properties under one key, so every client can read
    /// them without a central list.
    /// </summary>
    public static class PlayerIndexAssigner
    {
        const string PlayerIndexListKey = "Player_Index_Key";
        
        /// <summary>
        /// Gives the player the lowest index from 0 to the player count minus one that no one else
        /// holds. Example: with three players and indexes 0 and 2 taken, the new player gets 1.
        /// </summary>
        public static void AssignPlayerIndex(Player newPlayer)
        {
            Player[] players = PhotonNetwork.PlayerList;

            // Find all assigned player IDs
            var idSet = new System.Collections.Generic.Dictionary<int, bool>();
            for (int i = 0; i < players.Length; i++) {
                Player p = players[i];
                if (!p.CustomProperties.ContainsKey(PlayerIndexListKey))
                    continue;

                int index = (int)p.CustomProperties[PlayerIndexListKey];
                if (index < 0)
                    continue;

                // A player that already holds a non-negative index keeps it; negative values count
                // as unassigned.
                if (p.Equals(newPlayer)) {
                    return; // already assigned an index
                }

                idSet[index] = true;
            }

            // Find an unused ID
            int newId = -1;
            // Only indexes below the player count are tried. When all of them are taken, the
            // player stays unassigned and a warning is logged.
            for (int i = 0; i < players.Length; i++) {
                if (!idSet.ContainsKey(i)) {
                    newId = i;
                    break;
                }
            }

            // Warn if the index wasn't found (shouldn't happen)
            if (newId < 0) {
                Debug.LogWarning($"No free index for player {newPlayer.NickName}({newPlayer.ActorNumber}). {idSet.Count}/{players.Length} indexes are reserved.");
                return;
            }

            // Assign the new index to the player
            var ht = new Hashtable() {
                [PlayerIndexListKey] = newId
            };
            // Photon sends this to the server and other clients. The resulting property update is
            // what lets NetworkedPlayer refresh AssignedPlayerIndex.
            newPlayer.SetCustomProperties( ht );
        }

        internal static void CleanUp(Player owner) {
            if (owner == null)
                return;

            // Edits only the locally held property table; it does not call SetCustomProperties.
            owner.CustomProperties.Remove(PlayerIndexListKey);
        }

        /// <summary>
        /// Returns -1 for a null player or one without an index.
        /// </summary>
        public static int GetIdForPlayer(Player photonViewOwner) {
            if (photonViewOwner == null)
                return -1;

            if (photonViewOwner.CustomProperties.ContainsKey(PlayerIndexListKey)) {
                return (int)photonViewOwner.CustomProperties[PlayerIndexListKey];
            } else {
                return -1;
            }
        }
    }
}
