/*
 * Runs Photon PUN connection, lobby, room creation, joining and automatic reconnection for the
 * matchmaker base class, turning Photon callbacks into ConnectionState changes and Fire* events.
 * Update either makes the first connection when AutoConnect is set or polls ReconnectIfNeeded. A
 * connect leads to OnConnectedToMaster, then a lobby join, then OnJoinedLobby, which sets
 * Connected; CreateRoom and JoinRoom then move through TryingToCreate or TryingToJoin to Created
 * or Joined. Entering a room records its parameters in _latestReconnectInfo and raises
 * _reachedReconnectLevel, so a later unexpected disconnect can reconnect to the lobby, rejoin the
 * room or recreate it, capped by _automaticReconnectLevel. Joining also sends a buffered RPC so
 * every client spawns a networked player object for this player, indexed by actor number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Synergy;
using UnityEngine;
using BelvoTo.Multiplayer.PlayerHandling;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace BelvoTo.Multiplayer.PhotonImplementation
{
    /// <summary>
    /// The PhotonView is required because OnJoinedRoom sends the NewPlayerJoined RPC through
    /// this.photonView.
    /// </summary>
    [RequireComponent(typeof(PhotonView))]
    public class PhotonMatchMaker : BaseMatchMaker, IConnectionCallbacks, ILobbyCallbacks, IMatchmakingCallbacks
    {
		/// <summary>
		/// Snapshot of the last created or joined room, filled by GetLatestParametersFromRoom;
		/// TryToRejoinRoom reads only Name, while TryToRecreateRoom uses every field.
		/// </summary>
		private class ReconnectInfo
		{
            public string Name;
            public int MaxPlayers;
            public Hashtable Properties;
            public string[] PropertiesListedInLobby;
        }

        /// <summary>
        /// Parameters of the pending create or join request; it outlives OnCreateRoomFailed retries
        /// and the auto-create in OnJoinRoomFailed, and is cleared in OnCreatedRoom and
        /// OnJoinedRoom.
        /// </summary>
        private class RoomCreateJoinStateHolder
        {
            public string RoomName;
            public Hashtable ExtraLobbyOptions;
            public Hashtable RoomAttributes;
            public string Password;
            public bool AutoCreateRoom;
            /// <summary>
            /// Number of name-collision retries so far, capped at RoomCreationRetryCount by
            /// OnCreateRoomFailed.
            /// </summary>
            public int RetryCount;
            /// <summary>
            /// When true, DoCreateRoom calls JoinOrCreateRoom instead of CreateRoom.
            /// </summary>
            public bool CreateOrJoin;

            /// <summary>
            /// Name for the next create attempt: unchanged while RetryCount is zero or the name is
            /// null or empty, otherwise suffixed, so "Lobby" with RetryCount 2 gives "Lobby (2)".
            /// </summary>
            public string GetProposedRoomName()
            {
				return RetryCount <= 0 || string.IsNullOrEmpty(RoomName) ? RoomName : RoomName + " (" + RetryCount + ")";
            }
        }

        /// <summary>
        /// Levels are compared numerically (Mathf.Min and &gt;=), so the declaration order matters:
        /// each later level goes one step further than the one before it.
        /// </summary>
        public enum ReconnectLevel
        {
            DoNotReconnect,
            ReconnectToLobby,
            RejoinRoom,
            RecreateRoom,
        }

        [Header("Other")]
        public bool useCustomGameVersionOnConnect=true;

        [SerializeField]
        [Tooltip("If true, system will try to migrate master client privileges when application pauses")]
        private bool _transferMasterOnPause;

        [SerializeField]
        private GameObject _networkedPlayerPrefab;

        [Tooltip("Joining a room that is not fully initialized yet can cause problems. Therefore, it can be a good idea to make your room invisible til everything is loaded.")]
        [SerializeField]
        private bool _makeRoomVisibleOnCreate;

        /// <summary>
        /// Stays true until DoConnect starts an attempt; while it is true and AutoConnect is set,
        /// Update calls Connect every frame, and afterwards Update only drives reconnection.
        /// </summary>
        private bool _connectInUpdate = true;

        /// <summary>
        /// Maps a Photon actor number to that player's spawned object; filled by NewPlayerJoined
        /// and UpdateGetNetworkedPlayersObjects, pruned by CleanUpPlayerObjects and cleared on
        /// leave or disconnect.
        /// </summary>
        private Dictionary<int, GameObject> _connectedNetworkedPlayersObjects =
            new Dictionary<int, GameObject>();

        [Header("Error simulation")]
        [SerializeField]
        private bool _simulateConnectFailed;

        [SerializeField]
        private bool _simulateJoinLobbyFailed;

        [SerializeField]
        private bool _simulateCreateRoomFailed;

        [SerializeField]
        private bool _simulateJoinRoomFailed;

        /// <summary>
        /// Child IMatchMakerComponents sorted by type name in OnJoinedRoom; component i is
        /// initialized with i + 1, and the view ID array sent to them has one more slot, index 0,
        /// which NewPlayerJoined uses for the player object.
        /// </summary>
        private IMatchMakerComponent[] _registeredMatchMakerComponents;

        private ReconnectInfo _latestReconnectInfo;

        [SerializeField]
        private ReconnectLevel _automaticReconnectLevel = ReconnectLevel.DoNotReconnect;
        /// <summary>
        /// How far the session actually got: ReconnectToLobby after a lobby join, RecreateRoom
        /// after a room was created or joined; reset to DoNotReconnect by Connect.
        /// </summary>
        private ReconnectLevel _reachedReconnectLevel = ReconnectLevel.DoNotReconnect;

        private RoomCreateJoinStateHolder _roomCreateJoinStateHolder;

        private float _reconnectAttemptInterval = 1f;
        /// <summary>
        /// Realtime timestamp before which ReconnectIfNeeded skips a new attempt unless forced.
        /// </summary>
        private float _nextReconnectAttempt;
        /// <summary>
        /// With this cap a taken name "Lobby" is retried as "Lobby (1)" up to "Lobby (100)" before
        /// failure is reported.
        /// </summary>
        private const int RoomCreationRetryCount = 100;

		/// <summary>
		/// Returns -1 as the "not in a room" value, otherwise the room's MaxPlayers.
		/// </summary>
		public override int GetMaxUsers()
		{
			if (!PhotonNetwork.InRoom)
			{
				return -1;
			}
            return PhotonNetwork.CurrentRoom.MaxPlayers;
		}

		/// <summary>
		/// Either the initial auto-connect or the reconnect poll runs each frame, never both.
		/// </summary>
		private void Update()
        {
            if (_connectInUpdate && AutoConnect)
            {
                Connect();
            }
            else
            {
                ReconnectIfNeeded();
            }
        }

        /// <summary>
        /// Publishes "AppPaused" for the local player and, when _transferMasterOnPause is set,
        /// moves master client rights away from a paused master and reclaims them on resume.
        /// </summary>
        private void OnApplicationPause(bool state)
        {
            if (PhotonNetwork.InRoom)
            {
                var pausedHash = new Hashtable();
                pausedHash.Add("AppPaused", state);
                PhotonNetwork.SetPlayerCustomProperties(pausedHash);

                if (_transferMasterOnPause)
                {
                    if (PhotonNetwork.IsMasterClient)
                    {
                        if (state)
                        {
                            // The first listed player whose AppPaused property is not true and for
                            // whom SetMasterClient returns true becomes master; the method then
                            // returns at once.
                            foreach (var player in PhotonNetwork.PlayerList)
                            {
                                var appPaused = false;
                                object appPausedValue;
                                if (player.CustomProperties.TryGetValue("AppPaused", out appPausedValue))
                                {
                                    appPaused = (bool) appPausedValue;
                                }

                                if (appPaused == true)
                                {
                                    continue;
                                }

                                if (PhotonNetwork.SetMasterClient(player))
                                {
                                    Debug.Log("Successfully migrated master client to: " + player.NickName +
                                              ". Caused by application paused.");
                                    return;
                                }
                            }

                            Debug.LogWarning(
                                "Failed to migrate master-client, no applicable player was found to migrate to");
                            // No candidate was found, so the room is hidden to keep new players
                            // out while its master is paused.
                            PhotonNetwork.CurrentRoom.IsVisible = false;
                        }
                        else
                        {
                            // Resuming while still master makes the room visible again, undoing
                            // the hide above.
                            PhotonNetwork.CurrentRoom.IsVisible = true;
                        }
                    }
                    else
                    {
                        object isMustReclaim;
                        // A non-master resuming takes master back only if the current master
                        // reports AppPaused as true; on success the room is made visible again.
                        if (!state &&
                            PhotonNetwork.MasterClient.CustomProperties.TryGetValue("AppPaused", out isMustReclaim) &&
                            (bool) isMustReclaim)
                        {
                            if (PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer))
                            {
                                PhotonNetwork.CurrentRoom.IsVisible = true;
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets reconnection state so a manual connect starts fresh; _reachedReconnectLevel is
        /// raised again only once the lobby or a room is reached.
        /// </summary>
        public override void Connect()
        {
            SetReconnecting(false);
            _reachedReconnectLevel = ReconnectLevel.DoNotReconnect;
            _latestReconnectInfo = null;
            SetError(MatchmakerErrorCode.NoError);

            DoConnect();
        }

        public override void Disconnect()
        {
            SetError(MatchmakerErrorCode.NoError);
            SetReconnecting(false);

            DoDisconnect();
        }

        /// <summary>
        /// Leaves any room first, then either drops offline mode at once or calls
        /// PhotonNetwork.Disconnect, in which case the Disconnected state is set later by
        /// OnDisconnected.
        /// </summary>
        private void DoDisconnect()
        {
            DoLeaveRoom();
            ClearRoomList();

            if (OfflineMode)
            {
                PhotonNetwork.OfflineMode = false;
                SetState(ConnectionState.Disconnected);
            }
            else
            {
                if (PhotonNetwork.IsConnected)
                {
                    PhotonNetwork.Disconnect();
                }
                else
                {
                    SetState(ConnectionState.Disconnected);
                }
            }
        }

        public override void LeaveRoom()
        {
            DoLeaveRoom();
        }

        /// <summary>
        /// Tears down player objects and leaves the Photon room, then picks the state: Connected
        /// when nothing was left or in offline mode, Leaving while an online room leave is pending,
        /// and Disconnected when Photon is not connected.
        /// </summary>
        private void DoLeaveRoom()
        {
            Debug.Log("DoLeaveRoom state " + State);
            if (State != ConnectionState.Joined && State != ConnectionState.Created && State != ConnectionState.TryingToJoin &&
            State != ConnectionState.TryingToCreate)
            {
                // Outside any room state in offline mode there is no Photon room callback to wait
                // for, so offline mode is switched off and OnLeftRoom is called directly.
                if (OfflineMode)
                {
                    PhotonNetwork.OfflineMode = false;
					OnLeftRoom();
                }
            }

            var needDisconnect = false;
            if (PhotonNetwork.InRoom)
            {
                // The local player is cleaned first, which also clears the whole object map; each
                // remote player's object is then removed in turn.
                CleanUpPlayerObjects(PhotonNetwork.LocalPlayer);
                for (int i = 0; i < PhotonNetwork.PlayerListOthers.Length; i++)
                {
                    CleanUpPlayerObjects(PhotonNetwork.PlayerListOthers[i]);
                }
                PhotonNetwork.LeaveRoom();

                needDisconnect = true;
            }

            if (PhotonNetwork.IsConnected)
            {
                if (OfflineMode || !needDisconnect)
                {
                    SetState(ConnectionState.Connected);
                }
                else
                {
                    SetState(ConnectionState.Leaving);
                }
            }
            else
            {
                ClearRoomList();
                SetState(ConnectionState.Disconnected);
            }
        }

        /// <summary>
        /// Clears the error too, so a stale reconnect failure message does not stay visible.
        /// </summary>
        public override void StopReconnecting()
        {
            base.StopReconnecting();
            SetReconnecting(false);
            SetError(MatchmakerErrorCode.NoError);
        }

        /// <summary>
        /// Merges option sources before the Hashtable overload: _createOptions go to both tables,
        /// _createLobbyOptions and extraLobbyOptions go to the table whose keys become
        /// lobby-listed, and roomAttributes go to the room-attribute table. Null values are skipped
        /// only for the two base option sets, and later sources overwrite earlier keys.
        /// </summary>
        public override void CreateRoom(string roomName, string password, int maxUsers, Dictionary<string, string> extraLobbyOptions = null,
            Dictionary<string, string> roomAttributes = null, bool createOrJoin = false)
        {
            var customProps = new Hashtable();
            var customPropsForLobby = new Hashtable();

            foreach (var pair in _createOptions)
            {
                if (pair.Value != null)
                {
                    customProps[pair.Key] = pair.Value;
                    customPropsForLobby[pair.Key] = pair.Value;
                }
            }

            foreach (var pair in _createLobbyOptions)
            {
                if (pair.Value != null)
                {
                    customProps[pair.Key] = pair.Value;
                }
            }

            if(extraLobbyOptions != null)
            {
                foreach (var pair in extraLobbyOptions)
                {
                    customProps[pair.Key] = pair.Value;
                }
            }
            
            if (roomAttributes != null)
            {
                foreach (var pair in roomAttributes)
                {
                    customPropsForLobby[pair.Key] = pair.Value;
                }
            }

            // DoCreateRoom reads MaxPlayersCurrentSetting, so it must be set before the create
            // call below.
            MaxPlayersCurrentSetting = maxUsers;
            Debug.Log("MaxPlayers set to " + MaxPlayersCurrentSetting);

            this.CreateRoom(roomName, customProps, customPropsForLobby, password, createOrJoin);
        }

        /// <summary>
        /// Raises the reached level to ReconnectToLobby, because a lobby connection exists when a
        /// join can start.
        /// </summary>
        public override void JoinRoom(string roomName = null, bool autoCreate = false)
        {
            SetError(MatchmakerErrorCode.NoError);
            SetReconnecting(false);
            _reachedReconnectLevel = ReconnectLevel.ReconnectToLobby;
            _latestReconnectInfo = null;

            DoJoinRoom(roomName, autoCreate);
        }

        public override bool IsConnected => PhotonNetwork.IsConnectedAndReady;

        public override string UserDisplayName
        {
            get => PhotonNetwork.NickName;
            set => PhotonNetwork.NickName = value;
        }

        /// <summary>
        /// Needs exactly Connected. A lower state fires a join failure, while a higher state such
        /// as already joined only logs a warning. A null or empty name joins a random room, and a
        /// named join stores a request holder so OnJoinRoomFailed can auto-create the room.
        /// </summary>
        private void DoJoinRoom(string roomName, bool autoCreate)
        {
            if (State < ConnectionState.Connected)
            {
                string message = "Cannot Join when not Connected";
                Debug.LogError(message);
                SetError(MatchmakerErrorCode.FailedToJoinRoom, message);
                FireJoinRoomFailed(0, message);
                return;
            }

            Debug.Log("Trying to joinRoom. State " + PhotonNetwork.NetworkClientState);
            if (State != ConnectionState.Connected)
            {
                Debug.LogWarning("Trying to join room while in state " + State);
                return;
            }

            SetState(ConnectionState.TryingToJoin);

            if (string.IsNullOrEmpty(roomName))
            {
                // A false return from Photon means the request was not even sent, so the state
                // goes back to Connected here; failures reported later by the server arrive in
                // OnJoinRoomFailed.
                if (_simulateJoinRoomFailed || !PhotonNetwork.JoinRandomRoom())
                {
                    SetState(ConnectionState.Connected);
                    var message = "Joining Random room failed";
                    Debug.LogError(message);
                    SetError(MatchmakerErrorCode.FailedToJoinRoom, message);
                    FireJoinRoomFailed(0, message);
                }
            }
            else
            {
                _roomCreateJoinStateHolder = new RoomCreateJoinStateHolder()
                {
                    RoomName = roomName,
                    AutoCreateRoom = autoCreate,
                };

                if (_simulateJoinRoomFailed || !PhotonNetwork.JoinRoom(roomName))
                {
                    SetState(ConnectionState.Connected);
                    var message = "Joining room '" + roomName + "' failed";
                    Debug.LogError(message);
                    Debug.Log("Photon client state " + PhotonNetwork.NetworkClientState);
                    SetError(MatchmakerErrorCode.FailedToJoinRoom, message);
                    FireJoinRoomFailed(0, message);
                }
            }
        }

        /// <summary>
        /// The caller's Hashtables are stored by reference, so the keys DoCreateRoom adds (app id,
        /// password, copied lobby options) also appear in the caller's tables.
        /// </summary>
        public override void CreateRoom(string roomName = null, Hashtable extraLobbyOptions=null, Hashtable roomAttributes = null,
            string password = null, bool createOrJoin = false)
        {
            _roomCreateJoinStateHolder = new RoomCreateJoinStateHolder()
            {
                RoomName = roomName,
                ExtraLobbyOptions = extraLobbyOptions,
                RoomAttributes = roomAttributes,
                Password = password,
                CreateOrJoin = createOrJoin
            };

            DoCreateRoom();
        }

        /// <summary>
        /// Builds RoomOptions from the pending request and asks Photon to create or join-or-create.
        /// It is called again by OnCreateRoomFailed with a higher RetryCount, and outside the
        /// Connected state it only records an error and fires no failure event.
        /// </summary>
        private void DoCreateRoom(string createOrJoinName = null)
        {
            SetError(MatchmakerErrorCode.NoError);
            SetReconnecting(false);
            _reachedReconnectLevel = ReconnectLevel.ReconnectToLobby;
            _latestReconnectInfo = null;

            if (State != ConnectionState.Connected)
            {
                Debug.LogError("Trying to create room while in state " + State);
                SetError(MatchmakerErrorCode.FailedToCreateRoom, "Failed to create room while in state " + State);
                return;
            }

            var typedLobby = OfflineMode ? null : TypedLobby.Default;

            var createOptions = new RoomOptions();
            // The byte cast keeps only the low eight bits in the default unchecked context, so a
            // setting of 300 would become 44.
            createOptions.MaxPlayers = (byte) MaxPlayersCurrentSetting;
            createOptions.CleanupCacheOnLeave = _cleanupCacheOnLeave;
            createOptions.IsVisible = _makeRoomVisibleOnCreate;

            if (_roomCreateJoinStateHolder.ExtraLobbyOptions == null)
            {
                _roomCreateJoinStateHolder.ExtraLobbyOptions = new Hashtable();
            }

            if (_roomCreateJoinStateHolder.RoomAttributes == null)
            {
                _roomCreateJoinStateHolder.RoomAttributes = new Hashtable();
            }

            if (!string.IsNullOrEmpty(ApplicationId))
            {
                // Tags the room with ApplicationId so CheckAppID can drop rooms of other
                // applications from the filtered lobby list.
                _roomCreateJoinStateHolder.ExtraLobbyOptions["APP_NETWORK_ID"] = ApplicationId;
            }

            if (!string.IsNullOrEmpty(_roomCreateJoinStateHolder.Password))
            {
                // The password is stored under the same key that FilterRoomList reads into
                // RoomEntry.Password.
                _roomCreateJoinStateHolder.ExtraLobbyOptions["ROOMPWKEY_OREGJREJG"] = _roomCreateJoinStateHolder.Password;
            }

            // Every extra lobby option key is listed in the lobby and also copied into
            // RoomAttributes, so it is set as a room property as well; keys must be strings or the
            // cast throws InvalidCastException.
            if (_roomCreateJoinStateHolder.ExtraLobbyOptions.Count > 0)
            {
                createOptions.CustomRoomPropertiesForLobby =
                    new string[_roomCreateJoinStateHolder.ExtraLobbyOptions.Count];
                int i = 0;

                foreach (DictionaryEntry extraOption in _roomCreateJoinStateHolder.ExtraLobbyOptions)
                {
                    createOptions.CustomRoomPropertiesForLobby[i++] = (string) extraOption.Key;
                    _roomCreateJoinStateHolder.RoomAttributes[extraOption.Key] = extraOption.Value;
                }
            }

            if (_roomCreateJoinStateHolder.RoomAttributes.Count > 0)
            {
                createOptions.CustomRoomProperties = _roomCreateJoinStateHolder.RoomAttributes;
            }

            Debug.Log("Room create custom props " + createOptions.CustomRoomProperties);

            // Reports the proposed name, so on a retry listeners see the suffixed name, e.g.
            // "Lobby (1)".
            FireOnTryToCreateRoom(_roomCreateJoinStateHolder.GetProposedRoomName(), createOptions.MaxPlayers);

            SetState(ConnectionState.TryingToCreate);

            // True here means the request failed immediately; the Photon calls below return true
            // on success and are negated.
            bool createRoomResult = false;

            if (_simulateCreateRoomFailed)
            {
                createRoomResult = true;
            }
            else
            {
                if (_roomCreateJoinStateHolder.CreateOrJoin)
                {
                    createRoomResult = !PhotonNetwork.JoinOrCreateRoom(_roomCreateJoinStateHolder.GetProposedRoomName(), createOptions, typedLobby);
                }
                else
                {
                    createRoomResult = !PhotonNetwork.CreateRoom(_roomCreateJoinStateHolder.GetProposedRoomName(), createOptions, typedLobby);
                }
            }

            // Only immediate rejections are handled here; server-side failures come back through
            // OnCreateRoomFailed, which may retry.
            if (createRoomResult)
            {
                SetState(ConnectionState.Connected);
                SetError(MatchmakerErrorCode.FailedToCreateRoom, "Room creation failed immediately");
                FireCreateRoomFailed(0, "Room creation failed immediately");
            }
        }

        /// <summary>
        /// Recreates the last room from its snapshot with the same name, size and properties. It
        /// runs only in the Connected state and leaves _roomCreateJoinStateHolder and the state
        /// unchanged, so the name-collision retry path does not apply.
        /// </summary>
        private void TryToRecreateRoom(ReconnectInfo connectInfo)
        {
            if (State != ConnectionState.Connected)
            {
                return;
            }

            var typedLobby = OfflineMode ? null : TypedLobby.Default;

            var createOptions = new RoomOptions();
            createOptions.MaxPlayers = (byte) connectInfo.MaxPlayers;
            createOptions.CleanupCacheOnLeave = _cleanupCacheOnLeave;
            createOptions.CustomRoomProperties = connectInfo.Properties;
            createOptions.CustomRoomPropertiesForLobby = connectInfo.PropertiesListedInLobby;

            var roomName = connectInfo.Name;

            FireOnTryToCreateRoom(roomName, createOptions.MaxPlayers);

            if (_simulateCreateRoomFailed || !PhotonNetwork.CreateRoom(roomName, createOptions, typedLobby))
            {
                SetState(ConnectionState.Connected);
                SetError(MatchmakerErrorCode.FailedToCreateRoom, "Room creation failed immediately");
                FireCreateRoomFailed(0, "Room creation failed immediately");
            }

        }

        /// <summary>
        /// Records the new room for reconnection and raises the reached level to RecreateRoom.
        /// Photon also calls OnJoinedRoom for the creator, which then sets Joined and spawns the
        /// player.
        /// </summary>
        public override void OnCreatedRoom()
        {
            _roomCreateJoinStateHolder = null;
            GetLatestParametersFromRoom();

            SetReconnecting(false);
            _reachedReconnectLevel = ReconnectLevel.RecreateRoom;
            SetState(ConnectionState.Created);
            FireCreateRoomSucceeded();
            base.OnCreatedRoom();
        }

        /// <summary>
        /// Takes the snapshot that ReconnectIfNeeded and OnJoinRoomFailed use to rejoin or recreate
        /// this room after a disconnect.
        /// </summary>
        private void GetLatestParametersFromRoom()
        {
            var room = PhotonNetwork.CurrentRoom;

            _latestReconnectInfo = new ReconnectInfo();
            _latestReconnectInfo.Name = room.Name;
            _latestReconnectInfo.MaxPlayers = room.MaxPlayers;
            _latestReconnectInfo.Properties = room.CustomProperties;
            Debug.Log("GetLatestParametersFromRoom " + room.CustomProperties);
            _latestReconnectInfo.PropertiesListedInLobby = room.PropertiesListedInLobby;
        }

        /// <summary>
        /// Does nothing outside a room; it is the way to show a room created hidden by
        /// _makeRoomVisibleOnCreate.
        /// </summary>
        public void SetVisibility(bool visible)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room != null)
            {
                room.IsVisible = visible;
            }
        }


        /// <summary>
        /// State goes back to Connected only from TryingToCreate, so a failure reported in another
        /// state leaves it alone.
        /// </summary>
        public override void OnCreateRoomFailed(short returnCode, string message)
        {
            if (State == ConnectionState.TryingToCreate)
            {
                SetState(ConnectionState.Connected);
            }

            // A name clash with a pending request and retries left bumps RetryCount and creates
            // again under the next suffixed name; any other failure, or the 101st clash, is
            // reported.
            if (returnCode == ErrorCode.GameIdAlreadyExists
                && _roomCreateJoinStateHolder != null
                && _roomCreateJoinStateHolder.RetryCount < RoomCreationRetryCount)
            {
                _roomCreateJoinStateHolder.RetryCount++;
                Debug.Log("Room already exists. Retrying with another room name. Retry count: " +
                          _roomCreateJoinStateHolder.RetryCount);
                DoCreateRoom();
            }
            else
            {
                Debug.LogError("Failed to create room " + message);
                SetError(MatchmakerErrorCode.FailedToCreateRoom, "Room creation failed. Reason: " + message);
                FireCreateRoomFailed(returnCode, message);
                base.OnCreateRoomFailed(returnCode, message);
            }
        }

        /// <summary>
        /// _roomList mirrors Photon's lobby list, built from the deltas in OnRoomListUpdate;
        /// _filteredRoomList is the app-filtered RoomEntry array derived from it and handed to
        /// callers.
        /// </summary>
        private List<RoomInfo> _roomList = new List<RoomInfo>();
        private RoomEntry[] _filteredRoomList = new RoomEntry[0];

        /// <summary>
        /// Raw names include rooms from other applications, unlike GetLatestRoomList.
        /// </summary>
        public override string[] GetRawRoomNames()
        {
            if (_roomList == null)
            {
                return new string[0];
            }

            string[] result = new string[_roomList.Count];
            for (int i = 0; i < _roomList.Count; i++)
            {
                result[i] = _roomList[i].Name;
            }
            return result;
        }

        public override RoomEntry[] GetLatestRoomList()
        {
            return _filteredRoomList;
        }

        /// <summary>
        /// Keeps only rooms whose app id matches and converts each one to a RoomEntry, with the
        /// stored password and all lobby-visible properties as strings.
        /// </summary>
        RoomEntry[] FilterRoomList()
        {
            var resultList = new List<RoomEntry>();

            foreach (var roomInfo in _roomList)
            {
                if (CheckAppID(roomInfo))
                {
                    var password = TryGetRoomProperty<string>(roomInfo, "ROOMPWKEY_OREGJREJG");
                    
                    var outPut = new RoomEntry()
                    {
                        Name = roomInfo.Name,
                        Password = password,
                        CurrentPlayers = roomInfo.PlayerCount,
                        MaxPlayers = roomInfo.MaxPlayers,
                        LobbyProperties = HashToDictionary(roomInfo.CustomProperties),
                        Refreshed = true
                    };

                    resultList.Add(outPut);
                }
            }

            return resultList.ToArray();
        }

        /// <summary>
        /// A missing key yields default(T), null for strings; a value of another type makes the
        /// cast throw InvalidCastException.
        /// </summary>
        private static T TryGetRoomProperty<T>(RoomInfo roomInfo, string lookupKey)
        {
            if (roomInfo.CustomProperties.TryGetValue(lookupKey, out var value))
            {
                return (T) value;
            }

            return default(T);
        }

        /// <summary>
        /// A missing app id counts as an empty string, which matches rooms created while
        /// ApplicationId was empty, for which DoCreateRoom writes no app id.
        /// </summary>
        private bool CheckAppID(RoomInfo roomInfo)
        {
            string roomAppID = TryGetRoomProperty<string>(roomInfo, "APP_NETWORK_ID");

            if (roomAppID == null)
                roomAppID = "";

            return roomAppID == ApplicationId;
        }

        /// <summary>
        /// Two early exits: if this matchmaker thinks it is Disconnected but Photon is already
        /// ready, the state is just set to Connected without a lobby join; if an attempt is already
        /// underway, nothing happens. Otherwise the attempt begins and _connectInUpdate is cleared,
        /// so Update never retries the first connect.
        /// </summary>
        void DoConnect()
        {
            if (State == ConnectionState.Disconnected && PhotonNetwork.IsConnectedAndReady)
            {
                Debug.Log("PhotonNetwork already connected");
                SetState(ConnectionState.Connected);
                return;
            }

            if (State != ConnectionState.Disconnected && PhotonNetwork.IsConnected)
            {
                return;
            }

            SetState(ConnectionState.TryingToConnect);
            _connectInUpdate = false;

            FireOnBeforeConnect();

            if (OfflineMode)
            {
                // In offline mode no server connection is made; PUN then reports
                // OnConnectedToMaster itself, which continues the flow.
                PhotonNetwork.OfflineMode = true;
            }
            else
            {
                if (useCustomGameVersionOnConnect)
                {
                    PhotonNetwork.GameVersion = $"{Application.productName}_{Application.version}_LIVE";
                }

                if (!string.IsNullOrWhiteSpace(EnterpriseNameServerAdress))
                {
                    PhotonNetwork.PhotonServerSettings.AppSettings.Server = EnterpriseNameServerAdress;
                }

                if (_simulateConnectFailed || !PhotonNetwork.ConnectUsingSettings())
                {
                    // During automatic reconnection an immediate failure is not recorded as a new
                    // error, so the error that started reconnection stays visible while
                    // ReconnectIfNeeded keeps retrying.
                    if (!IsReconnecting)
                    {
                        SetError(MatchmakerErrorCode.FailedToConnect, "Failed to connect immediately");
                    }
                        
                    FireConnectFailed(DisconnectCause.None.ToString());
                    ClearRoomList();
                    SetState(ConnectionState.Disconnected);
                }
            }
        }

        /// <summary>
        /// For the local player, its buffered RPCs and network objects are removed and the whole
        /// map is cleared. For a remote player, only its map entry is removed and the first
        /// NetworkedPlayer owned by that actor is destroyed after one second; every NetworkedPlayer
        /// must carry a PhotonView.
        /// </summary>
        private void CleanUpPlayerObjects(Player player)
        {
            if (player.IsLocal)
            {
                PhotonNetwork.RemoveRPCs(player);
                PhotonNetwork.DestroyPlayerObjects(player);

                _connectedNetworkedPlayersObjects.Clear();
            }
            else
            {
                _connectedNetworkedPlayersObjects.Remove(player.ActorNumber);

                var remotePhotonViews = FindObjectsOfType<NetworkedPlayer>().Select(np =>
                        np.gameObject.GetComponent<PhotonView>())
                    .ToArray();

                foreach (var pv in remotePhotonViews)
                {
                    if (pv.OwnerActorNr == player.ActorNumber)
                    {
                        Destroy(pv.gameObject, 1f);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary, so callers see later additions and removals and can also
        /// modify it.
        /// </summary>
        public Dictionary<int, GameObject> GetNetworkedPlayersObjects()
        {
            return _connectedNetworkedPlayersObjects;
        }

        /// <summary>
        /// Rebuilds the map from the NetworkedPlayer objects in the scene; two objects with the
        /// same owner actor number make Dictionary.Add throw ArgumentException.
        /// </summary>
        public void UpdateGetNetworkedPlayersObjects()
        {
            if (_connectedNetworkedPlayersObjects is null)
            {
                return;
            }

            _connectedNetworkedPlayersObjects.Clear();

            var remotePhotonViews = FindObjectsOfType<NetworkedPlayer>().Select(np =>
                    np.gameObject.GetComponent<PhotonView>())
                .ToArray();

            foreach (var pv in remotePhotonViews)
            {
                _connectedNetworkedPlayersObjects.Add(pv.OwnerActorNr, pv.gameObject);
            }
        }

        /// <summary>
        /// Passes through PreliminaryConnected and TryingToJoinLobby before the lobby join; offline
        /// mode has no lobby, so OnJoinedLobby is called directly.
        /// </summary>
        public override void OnConnectedToMaster()
        {
            base.OnConnectedToMaster();

            SetState(ConnectionState.PreliminaryConnected);

            ClearRoomList();

            SetState(ConnectionState.TryingToJoinLobby);
            Debug.Log("Client state prior to joinlobby " + PhotonNetwork.NetworkClientState);

            if (OfflineMode)
            {
                OnJoinedLobby();
                return;
            }

            // If the lobby join cannot be sent, the whole connection is dropped and the state set
            // to Disconnected at once, without waiting for OnDisconnected.
            if (_simulateJoinLobbyFailed || !PhotonNetwork.JoinLobby())
            {
                SetState(ConnectionState.PreliminaryConnected);

                SetError(MatchmakerErrorCode.FailedToJoinLobby, "Failed to join network lobby");
                PhotonNetwork.Disconnect();

                SetState(ConnectionState.Disconnected);
            }
        }

        /// <summary>
        /// Fires an empty list so listeners drop rooms that are no longer known.
        /// </summary>
        void ClearRoomList()
        {
            _roomList.Clear();
            _filteredRoomList = new RoomEntry[0];
            FireRoomListUpdated(_filteredRoomList);
        }

        private void ClearLocalStateOnDisconnect()
        {
            _connectedNetworkedPlayersObjects.Clear();
        }

        /// <summary>
        /// Does nothing while the platform is quitting. If a room was active, its objects are
        /// cleared and FireLeftRoom runs before the Disconnected state, so listeners see the leave
        /// first. Any cause other than DisconnectByClientLogic or None records a readable error and
        /// turns on reconnection, which Update then drives.
        /// </summary>
        public override void OnDisconnected(DisconnectCause cause)
        {
            if (global::Synergy.SynergyAppState.PlatformState.IsQuitting)
            {
                return;
            }

            Debug.Log("OnDisconnected (" + cause + ") in state: " + State);

            if (State == ConnectionState.Joined || State == ConnectionState.Created)
            {
                // Joined room is not cleared unless OnDisconected is called explicitly. In case of disconnection due to exception, OnDisconected is raised before cleanup of room happens
                Debug.Log("Clearing local state...");
                ClearLocalStateOnDisconnect();
                SetState(ConnectionState.Connected);
                FireLeftRoom();
            }

            ClearRoomList();
            SetState(ConnectionState.Disconnected);

            if (cause != DisconnectCause.DisconnectByClientLogic &&
                cause != DisconnectCause.None)
            {
                string errorMessage = cause.ToString();
                switch(cause)
                {
				    case DisconnectCause.ExceptionOnConnect:
                        errorMessage = "Unable to connect.\nPlease make sure your WiFi is on and connected.";
                        break;
                    case DisconnectCause.InvalidAuthentication:
                        errorMessage = "Application ID not valid.\nPlease contact your administrator.";
                        break;
				    case DisconnectCause.MaxCcuReached:
                        errorMessage = "Concurrent User limit reached.\nPlease contact your administrator.";
                        break;
				    case DisconnectCause.InvalidRegion:
                        errorMessage = "Invalid Region.\nPlease contact your administrator.";
                        break;
				    case DisconnectCause.AuthenticationTicketExpired:
                        errorMessage = "Authentication expired.\nPlease try connecting again.";
                        break;
				    case DisconnectCause.ServerTimeout:
                    case DisconnectCause.ClientTimeout:
                        errorMessage = "Connection timed out.";
                        break;
                    case DisconnectCause.None:
					case DisconnectCause.DisconnectByClientLogic:
					case DisconnectCause.Exception:
					case DisconnectCause.DisconnectByServerLogic:
					case DisconnectCause.CustomAuthenticationFailed:
					case DisconnectCause.OperationNotAllowedInCurrentState:
					case DisconnectCause.DisconnectByServerReasonUnknown:
                        break;
                    default:
                        errorMessage = "Unknonwn DisconnectCause: " + cause;
                        break;
                }

                // SetReconnecting(true) is the step that starts automatic recovery; a disconnect
                // requested through Disconnect has cause DisconnectByClientLogic and does not
                // reach it.
                SetError(MatchmakerErrorCode.FailedToConnect, "Photon connect failed: " + errorMessage);
                Debug.LogWarning("Photon connect failed: " + cause);
                FireConnectFailed(cause.ToString());
                SetReconnecting(true);
            }

            base.OnDisconnected(cause);
            OnDisconnectedFromPhoton();
        }

        /// <summary>
        /// When reconnecting, it forces an immediate ReconnectIfNeeded, which may stop reconnection
        /// (lobby level) or start a rejoin. The second check is a separate if, so reconnection that
        /// just ended also resets the reached level and may auto-join a random room in the same
        /// call.
        /// </summary>
        public override void OnJoinedLobby()
        {
            SetState(ConnectionState.Connected);
            FireConnectSucceeded();

            if (IsReconnecting)
            {
                ReconnectIfNeeded(true);
            }

            if (!IsReconnecting)
            {
                _reachedReconnectLevel = ReconnectLevel.ReconnectToLobby;

                if (AutoJoinRandomRoom)
                {
                    JoinRoom(null, false);
                }
            }
		}

        /// <summary>
        /// Picks the smaller of the reached and configured levels: reached RecreateRoom (3) with
        /// configured RejoinRoom (2) gives 2. While Disconnected with a level of at least 1 it
        /// reconnects once per interval. When Connected, level 1 or less ends reconnection, and
        /// higher levels start a rejoin if a snapshot exists. Joined or Created ends it;
        /// intermediate states just wait.
        /// </summary>
        private void ReconnectIfNeeded(bool forceNow = false)
        {
            var timeNow = Time.realtimeSinceStartup;
            if (!IsReconnecting)
            {
                return;
            }

            if (!forceNow && timeNow < _nextReconnectAttempt)
            {
                return;
            }

            var desiredReconnectLevel = Mathf.Min(((int) _reachedReconnectLevel), ((int) _automaticReconnectLevel));

			if (State < ConnectionState.Connected)
            {
                if (State == ConnectionState.Disconnected &&
                    desiredReconnectLevel >= ((int)ReconnectLevel.ReconnectToLobby))
                {
                    _nextReconnectAttempt = timeNow + _reconnectAttemptInterval;
                    DoConnect();
                }
            }
            else
            {
                if (desiredReconnectLevel <= ((int)ReconnectLevel.ReconnectToLobby))
                {
                    SetReconnecting(false);
                }
                else if (State == ConnectionState.Connected)
                {
                    if (_latestReconnectInfo != null)
                    {
                        _nextReconnectAttempt = timeNow + _reconnectAttemptInterval;
                        TryToRejoinRoom(_latestReconnectInfo);
                    }
                }
                else if (State == ConnectionState.Joined || State == ConnectionState.Created)
                {
                    // rejoin/recreate succeeded -> stop reconnecting
                    SetReconnecting(false);
                }
            }
        }

        /// <summary>
        /// Rejoins by name only; if the server reports the room gone, OnJoinRoomFailed can fall
        /// back to TryToRecreateRoom when RecreateRoom is allowed.
        /// </summary>
        private void TryToRejoinRoom(ReconnectInfo latestReconnectInfo)
        {
            string roomName = latestReconnectInfo.Name;

            SetState(ConnectionState.TryingToJoin);
            if (!PhotonNetwork.JoinRoom(roomName))
            {
                string message = "Re-joining room '" + roomName + "' failed";
                Debug.LogError(message);
                SetError(MatchmakerErrorCode.FailedToJoinRoom, message);
                FireJoinRoomFailed(0, message);

                SetState(ConnectionState.Connected);
            }
        }

        /// <summary>
        /// Turns reconnection on before disconnecting; the disconnect is by client logic, so
        /// OnDisconnected leaves that flag alone and ReconnectIfNeeded later reconnects.
        /// </summary>
        public override void OnLeftLobby()
        {
            SetState(ConnectionState.PreliminaryConnected);

            if (_automaticReconnectLevel >= ReconnectLevel.ReconnectToLobby)
            {
                SetReconnecting(true);
            }

            DoDisconnect();
        }

        /// <summary>
        /// Applies Photon's delta list: removed rooms are dropped and others replace or append
        /// entries. Remove and IndexOf use RoomInfo equality, which Photon bases on the room name,
        /// so an updated entry replaces the stored one.
        /// </summary>
        public override void OnRoomListUpdate(List<RoomInfo> roomChanges)
        {
            base.OnRoomListUpdate(roomChanges);

            foreach (var roomInfo in roomChanges)
            {
                if (roomInfo.RemovedFromList)
                {
                    // Has been removed
                    _roomList.Remove(roomInfo);
                }
                else
                {
                    // Is new or updated
                    int i = _roomList.IndexOf(roomInfo);
                    if (i >= 0)
                    {
                        // Is updated
                        _roomList[i] = roomInfo;
                    }
                    else
                    {
                        // Is new
                        _roomList.Add(roomInfo);
                    }
                }
            }

            _filteredRoomList = FilterRoomList();
            FireRoomListUpdated(_filteredRoomList);
        }

        

        /// <summary>
        /// The failure is always reported first. A room that does not exist then gets a recovery
        /// step: recreation from the snapshot during reconnection at RecreateRoom level, or
        /// otherwise auto-creation for a named join that asked for it.
        /// </summary>
        public override void OnJoinRoomFailed(short returnCode, string message)
        {
            SetState(ConnectionState.Connected);

            string finalMessage = message;
            Debug.Log("Photon join failed: " + finalMessage);
            var photonError = (short) returnCode;

            SetError(MatchmakerErrorCode.FailedToJoinRoom, finalMessage);
            FireJoinRoomFailed(photonError, finalMessage);

            base.OnJoinRoomFailed(returnCode, message);

            if (photonError == ErrorCode.GameDoesNotExist)
            {
                if (IsReconnecting && _automaticReconnectLevel >= ReconnectLevel.RecreateRoom)
                {
                    SetError(MatchmakerErrorCode.FailedToJoinRoom, "Could not rejoin room. Trying to recreate");
                    TryToRecreateRoom(_latestReconnectInfo);
                }
                else if (_roomCreateJoinStateHolder != null && _roomCreateJoinStateHolder.AutoCreateRoom)
                {
                    // With only a name, this resolves to the Hashtable overload, so the room gets
                    // no extra options and uses the current MaxPlayersCurrentSetting; the new
                    // holder has AutoCreateRoom false.
                    CreateRoom(_roomCreateJoinStateHolder.RoomName);
                }
            }
        }
		
		/// <summary>
		/// Random-join failures share the join-failure path, including its room-does-not-exist
		/// recovery.
		/// </summary>
		public override void OnJoinRandomFailed(short returnCode, string message)
        {
            OnJoinRoomFailed(returnCode, message);
        }

        private void OnDisconnectedFromPhoton()
        {
            LocalPlayer = null;
            FireDisconnecting();
        }

        /// <summary>
        /// Records the room for reconnection, initializes child components in type-name order,
        /// allocates view IDs for this player, makes the nickname unique and announces the player
        /// to all clients.
        /// </summary>
        public override void OnJoinedRoom()
        {
            base.OnJoinedRoom();

            Debug.Log("OnJoinedRoom");
            _roomCreateJoinStateHolder = null;
            GetLatestParametersFromRoom();
            SetReconnecting(false);
            _reachedReconnectLevel = ReconnectLevel.RecreateRoom;

            SetState(ConnectionState.Joined);
            FireJoinRoomSucceeded();

            var unsortedRegisteredComponents = new List<IMatchMakerComponent>(GetComponentsInChildren<IMatchMakerComponent>());
            // Sorting by type name gives each component an index that does not depend on hierarchy
            // order.
            unsortedRegisteredComponents.Sort((a, b) => String.Compare(a.GetType().Name, b.GetType().Name));

            _registeredMatchMakerComponents = unsortedRegisteredComponents.ToArray();
            for (int i = 0; i < _registeredMatchMakerComponents.Length; i++)
			{
				_registeredMatchMakerComponents[i].Initialize(i + 1);
			}

            // One view ID per component plus one, at index 0, for the player object spawned in
            // NewPlayerJoined.
            var ids = new int[_registeredMatchMakerComponents.Length + 1];
            
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = PhotonNetwork.AllocateViewID(
                    PhotonNetwork.LocalPlayer.ActorNumber); //Photon is kind of hacky here, by overloading the playerID on the viewID, causing the possibility of collision between clients
                // That's why viewIDs are preallocated for the local player (so we'll know for certain they won't be overlapping.
            }

            // Runs before the announcement so the nickname is already unique when other clients
            // receive the player.
            EnumerateDuplicateNames();


            // Targets RpcTarget.AllBuffered, the PUN target that covers this client, current
            // players and players who join later, so every client spawns this player's object.
            PhotonMessageManager.SendMessage<int[], Player>(this.photonView, this.NewPlayerJoined, RpcTarget.AllBuffered, ids, PhotonNetwork.LocalPlayer);
        }
        /// <summary>
        /// Skipped while quitting; otherwise clears LocalPlayer and notifies listeners.
        /// </summary>
        public override void OnLeftRoom()
        {
            if (global::Synergy.SynergyAppState.PlatformState.IsQuitting)
            {
                return;
            }

            base.OnLeftRoom();
            LocalPlayer = null;
            FireLeftRoom();
        }

        /// <summary>
        /// Player IDs in this API are actor numbers as decimal strings, and GetPlayerById matches
        /// them the same way.
        /// </summary>
        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            base.OnPlayerEnteredRoom(newPlayer);
            Debug.Log(string.Format("PUN: User with ID {0} joined the room", newPlayer.ActorNumber));
            FireRemotePlayerJoinedRoom(newPlayer.ActorNumber.ToString(), newPlayer.NickName);
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            base.OnPlayerLeftRoom(otherPlayer);
            CleanUpPlayerObjects(otherPlayer);
            FireRemotePlayerLeftRoom(otherPlayer.ActorNumber.ToString(), otherPlayer.NickName);
        }

        /// <summary>
        /// Merges into the existing custom properties and sends the whole table, so keys that are
        /// not named stay as they are.
        /// </summary>
        public override void SetLocalPlayerProperties(Dictionary<string, string> properties)
        {
            var props = PhotonNetwork.LocalPlayer.CustomProperties;
            foreach (var pair in properties)
            {
                props[pair.Key] = pair.Value;
            }
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        }

        /// <summary>
        /// Linear search over the room's players; returns null outside a room or when no actor
        /// number matches.
        /// </summary>
        Player GetPlayerById(string playerId)
        {
            if (PhotonNetwork.InRoom)
            {
                foreach (var player in PhotonNetwork.PlayerList)
                {
                    if (player.ActorNumber.ToString() == playerId)
                    {
                        return player;
                    }
                }
            }

            return null;
        }

        public override Dictionary<string, string> GetPlayerProperties(string playerId)
        {
            var player = GetPlayerById(playerId);
            if (player != null)
            {
                return HashToDictionary(player.CustomProperties);
            }

            return null;
        }

        /// <summary>
        /// Converts keys and values with ToString, so every value must be non-null.
        /// </summary>
        static Dictionary<string, string> HashToDictionary(Hashtable hashTable)
        {
            var propsDict = new Dictionary<string, string>();
            foreach (DictionaryEntry property in hashTable)
            {
                propsDict[property.Key.ToString()] = property.Value.ToString();
            }

            return propsDict;
        }

        public override string GetPlayerDisplayName(string playerId)
        {
            var player = GetPlayerById(playerId);
            if (player != null)
            {
                return player.NickName;
            }

            return null;
        }

        /// <summary>
        /// The ID must be numeric or int.Parse throws FormatException; a destroyed object compares
        /// equal to null under Unity's overloaded operator and yields null.
        /// </summary>
        public override NetworkedPlayer GetNetworkedPlayer(string playerId)
        {
            var numId = int.Parse(playerId);

            if (_connectedNetworkedPlayersObjects.TryGetValue(numId, out var playerObj))
            {
                if (playerObj != null)
                {
                    return playerObj.GetComponent<NetworkedPlayer>();
                }
            }

            return null;
        }

        public override List<string> GetOtherPlayerIds()
        {
            var resultIds = new List<string>();
            if (PhotonNetwork.InRoom)
            {
                foreach (var player in PhotonNetwork.PlayerListOthers)
                {
                    var playerId = player.ActorNumber.ToString();
                    resultIds.Add(playerId);
                }
            }

            Debug.Log($"Returning list of {resultIds.Count} ids");
            return resultIds;
        }

        /// <summary>
        /// Adds the lowest free " (n)" suffix: with others named "Ann" and "Ann (1)", the loop
        /// rejects "Ann", then "Ann (1)", and settles on "Ann (2)". If every name checked within
        /// MaxPlayers iterations is taken, the nickname stays unchanged.
        /// </summary>
        public void EnumerateDuplicateNames()
        {
            var otherPlayers = PhotonNetwork.PlayerListOthers;
            var localNickName = PhotonNetwork.LocalPlayer.NickName;
            var otherNickNames = new HashSet<string>();

            foreach (var otherPlayer in otherPlayers)
            {
                otherNickNames.Add(otherPlayer.NickName);
            }

            var baseName = localNickName;
            var suffix = "";

            for (int i = 1; i <= PhotonNetwork.CurrentRoom.MaxPlayers; i++)
            {
                if (!otherNickNames.Contains(baseName + suffix))
                {
                    localNickName = baseName + suffix;
                    break;
                }
                else
                {
                    suffix = " (" + i + ")";
                }
            }

            if (localNickName != PhotonNetwork.LocalPlayer.NickName)
            {
                PhotonNetwork.LocalPlayer.NickName = localNickName;
            }
        }

        /// <summary>
        /// Runs on every client for each joining player, including buffered calls replayed to late
        /// joiners. It spawns the player object with viewIds[0], records it by actor number, which
        /// must not already be present, and passes the same IDs to each component.
        /// </summary>
        [PunRPC]
        void NewPlayerJoined(int[] viewIds, Player player)
        {
            if (player == null)
            {
                return;
            }
            PhotonObjectFactory _networkObjectFactory = new PhotonObjectFactory();
            GameObject playerInstance = _networkObjectFactory.SpawnObject(viewIds[0], _networkedPlayerPrefab);

            playerInstance.transform.position = Vector3.zero;
            playerInstance.transform.rotation = Quaternion.identity;

            _connectedNetworkedPlayersObjects.Add(player.ActorNumber, playerInstance);

            NetworkedPlayer playerScript = playerInstance.GetComponent<NetworkedPlayer>();
            // Set before the components run: the voice spawner applies the mic state to the local player's recorder.
            if (player.IsLocal)
            {
                LocalPlayer = playerScript;
            }

            foreach (var component in _registeredMatchMakerComponents)
            {
                // Each component is isolated, so one throwing does not stop the others or the
                // final FireNewNetworkedPlayerJoined.
                try
                {
                    component.OnNewPlayerJoined(viewIds, player, playerScript);
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to init a player component " + e);
                }
            }

			FireNewNetworkedPlayerJoined(playerScript);
        }
        
        /// <summary>
        /// Only string keys are forwarded, and values that are not strings become null.
        /// </summary>
        public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            Debug.Log("OnRoomPropertiesUpdate " + propertiesThatChanged);
            FireRoomOptionsChanged(PhotonPropsToDictionary(propertiesThatChanged));
        }

        /// <summary>
        /// Inside a room, a missing key or a failed cast gives defaultValue and false, and the cast
        /// error is logged; outside a room, the base class answers.
        /// </summary>
        public override bool TryGetRoomProperty<T>(object key, out T value, T defaultValue = default(T))
        {
            if (PhotonNetwork.InRoom)
            {
                if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out var rawValue))
                {
                    try
                    {
                        value = (T) rawValue;
                        return true;
                    }
                    catch (InvalidCastException ex)
                    {
                        Debug.LogError("Unable to cast value of type " + rawValue.GetType() + " to " + typeof(T) +
                                       ".\n " + ex);
                    }
                }

                value = defaultValue;
                return false;
            }
            else
            {
                return base.TryGetRoomProperty(key, out value, defaultValue);
            }
        }

        public override Dictionary<string, string> GetRoomProperties()
        {
            if (PhotonNetwork.InRoom)
            {
                var props = PhotonNetwork.CurrentRoom.CustomProperties;
                Debug.Log("GetRoomProperties " + props);
                return PhotonPropsToDictionary(props);
            }

            return null;
        }

        /// <summary>
        /// Keys that are not strings are skipped, and values that are not strings are stored as
        /// null.
        /// </summary>
        Dictionary<string, string> PhotonPropsToDictionary(Hashtable properties)
        {
            var convertedProps = new Dictionary<string, string>();
            foreach (DictionaryEntry entry in properties)
            {
                if (entry.Key is string key)
                {
                    convertedProps[key] = entry.Value as string;
                }
            }

            return convertedProps;
        }

        /// <summary>
        /// Ignored outside a room; otherwise it merges the given pairs into the current properties
        /// and sends the whole table.
        /// </summary>
        public override void SetRoomProperties(Dictionary<string, string> roomProps)
        {
            if (PhotonNetwork.InRoom)
            {
                var props = PhotonNetwork.CurrentRoom.CustomProperties;
                Debug.Log("SetRoomProperties before " + props);
                foreach (var pair in roomProps)
                {
                    props[pair.Key] = pair.Value;
                }

                Debug.Log("SetRoomProperties " + props);
                PhotonNetwork.CurrentRoom.SetCustomProperties(props);
            }
        }
	}
}
