/*
 * Connects the multiplayer manager to Photon PUN. It registers itself as a PUN callback target
 * while enabled and answers session and user queries from live PhotonNetwork state. It turns PUN
 * callbacks into the base class's events, and invokes and then nulls private one-shot events, so
 * each handler attached to them runs at most once. It mirrors platform mode, anchor alignment and
 * avatar equipment from state singletons into the local player's custom properties whenever those
 * change, and writes the full user metadata on joining a room. It also keeps a merged copy of the
 * lobby room list built from incremental updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Synergy.Common.Multiplayer.Avatars;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem.PermissionSystem;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// The callback interfaces only receive calls while the instance is registered through
    /// AddCallbackTarget in OnEnable.
    /// </summary>
    public class PhotonManager : MultiplayerManager,
        // Connection Manager Callbacks
        IConnectionCallbacks,
        // Matchmaking Callbacks
        ILobbyCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
    
        /// <summary>
        /// ResetPhotonIDs writes these two constants into the realtime and voice app id settings.
        /// </summary>
        private const string InvalidPhotonID = "aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa";
        private const string InvalidPhotonVoiceID = "bbbbbbbb-bbbb-bbbb-bbbb-bbbbbbbbbbbb";

        /// <summary>
        /// When set, joining the lobby immediately tries a random room. A failed random join then
        /// falls back to creating a room through OnPhotonRandomJoinFailed.
        /// </summary>
        [SerializeField]
        private bool _autoJoinRandomRoom;
        [SerializeField]
        private bool _autoSyncScene;
        /// <summary>
        /// Applied to PhotonNetwork.LogLevel in Awake.
        /// </summary>
        [SerializeField]
        private PunLogLevel _loglevel;

        [SerializeField]
        private bool _useDefaultPlayerNameInEditor;
        /// <summary>
        /// Assigned only after the await in Awake completes, so it may still be null when early
        /// callbacks run. OnJoinedRoom reads it with null-conditional access for that reason.
        /// </summary>
        private SynergyUserState _userState;

        private PlatformState _platformState;
        private AnchorAlignmentState _anchorAlignmentState;
        private AvatarState _avatarState;

        private const string AnalyticsPhotonConnectionKeyBase = "PhotonConnection_";
        private const string AnalyticsPhotonConnectionServer = "PhotonConnection_Server";
        private const string AnalyticsPhotonConnectionAppId = "PhotonConnection_AppId";
        private const string AnalyticsPhotonConnectionVoiceId = "PhotonConnection_VoiceId";

        /// <summary>
        /// One-shot handlers: each matching PUN callback invokes one and then sets it to null, and
        /// OnDisable clears them all.
        /// </summary>
        private event Action _connectionSuccess;
        private event Action _connectionFailure;
        private event Action _createSessionSuccess;
        private event Action _createSessionFailure;
        private event Action _joinSessionSuccess;
        private event Action _joinSessionFailure;

        /// <summary>
        /// Merged lobby room list. It is null until the first OnRoomListUpdate, and it is reset to
        /// null on disconnect, on joining the lobby and on leaving the lobby.
        /// </summary>
        private List<RoomInfo> _roomlist;

        [SerializeField]
        private string _appVersion = "0.1.0";
        [SerializeField]
        private UserType _userType = UserType.Operator;
        /// <summary>
        /// Cast to byte when the fallback room is created, so only values from 0 to 255 keep their
        /// value.
        /// </summary>
        [SerializeField]
        private int _defaultMaxPlayersInRoom = 4;
        [SerializeField]
        private string _defaultPlayerName = "Guest";

        /// <summary>
        /// Cache for GetProcessId. A blank value means it has not been computed yet.
        /// </summary>
        private string _processId = "";

        /// <summary>
        /// Set from the local player in OnJoinedRoom and cleared in OnLeftRoom.
        /// </summary>
        public override SessionUser? localSessionUser { get; protected set; }

        /// <summary>
        /// Because Awake is async void, the PUN settings take effect at once, but _userState only
        /// arrives after the singleton lookup finishes.
        /// </summary>
        private async void Awake()
        {
            PhotonNetwork.LogLevel = _loglevel;
            PhotonNetwork.AutomaticallySyncScene = _autoSyncScene;
            // Sends 20 times per second, and a reliable command is resent up to 10 times before
            // the client disconnects.
            PhotonNetwork.SendRate = 20;
            PhotonNetwork.MaxResendsBeforeDisconnect = 10;
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
        }

        /// <summary>
        /// Registers for PUN callbacks, then waits for each state singleton. When a singleton
        /// becomes available, it is cached and subscribed to, so later changes are pushed into the
        /// local player's properties.
        /// </summary>
        public virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);

            SynergyStateManager.WaitForSingleton<PlatformState>(this,
                () =>
                {
                    _platformState =
                        SynergyStateManager.GetSingleton<PlatformState>(false);
                    SynergyStateManager.Subscribe<PhotonManager>(this,
                        OnPlatformModeChanged,
                        _platformState.PlatformSubState);
                });

            SynergyStateManager.WaitForSingleton<AnchorAlignmentState>(this,
                () =>
                {
                    _anchorAlignmentState =
                        SynergyStateManager.GetSingleton<AnchorAlignmentState>(false);
                    SynergyStateManager.Subscribe<PhotonManager>(this,
                        OnAnchorAlignmentStateChanged,
                        _anchorAlignmentState.AlignmentState);
                });

            SynergyStateManager.WaitForSingleton<AvatarState>(this,
                () =>
                {
                    _avatarState =
                        SynergyStateManager.GetSingleton<AvatarState>(this);
                    SynergyStateManager.Subscribe<PhotonManager>(this,
                        OnAvatarEquipmentChanged,
                        _avatarState.LocalEquipmentString);
                });
        }

        /// <summary>
        /// Undoes OnEnable: unregisters from PUN and drops the state subscriptions. It also clears
        /// all pending one-shot handlers, so nothing queued before disabling fires afterwards.
        /// </summary>
        private void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);

            SynergyStateManager.ClearAllSubscriptions(this);
            _platformState = null;

            _connectionSuccess = null;
            _connectionFailure = null;
            _createSessionSuccess = null;
            _createSessionFailure = null;
            _joinSessionSuccess = null;
            _joinSessionFailure = null;
        }

        /// <summary>
        /// Sends only the platform mode key. PUN merges custom property updates per key, so other
        /// player properties are kept. Outside a connection LocalPlayer can be null, and the update
        /// is then skipped.
        /// </summary>
        private void OnPlatformModeChanged()
        {
            if (_platformState == null)
            {
                return;
            }

            Hashtable newMetadata = new Hashtable
            {
                 {GetUserMetaDataKey(UserDataKey.PlatformMode), _platformState.PlatformSubState.Value},
            };

            PhotonNetwork.LocalPlayer?.SetCustomProperties(newMetadata);
        }

        /// <summary>
        /// Same pattern as OnPlatformModeChanged, publishing the local avatar equipment string.
        /// </summary>
        private void OnAvatarEquipmentChanged()
        {
            if (_avatarState == null)
            {
                return;
            }

            Hashtable newMetadata = new Hashtable
            {
                {
                    GetUserMetaDataKey(UserDataKey.AvatarEquipment), _avatarState.LocalEquipmentString.Value
                },
            };

            PhotonNetwork.LocalPlayer?.SetCustomProperties(newMetadata);
        }

        /// <summary>
        /// Same pattern, publishing the anchor alignment value.
        /// </summary>
        private void OnAnchorAlignmentStateChanged()
        {
            if (_anchorAlignmentState == null)
            {
                return;
            }

            Hashtable newMetadata = new Hashtable
            {
                {
                    GetUserMetaDataKey(UserDataKey.AnchorAlignmentState), _anchorAlignmentState.AlignmentState.Value
                },
            };

            PhotonNetwork.LocalPlayer?.SetCustomProperties(newMetadata);
        }

        public override bool IsConnected()
        {
            return PhotonNetwork.InRoom || PhotonNetwork.InLobby || PhotonNetwork.IsConnected;
        }

        /// <summary>
        /// Logs an error and returns an empty array unless the client is both connected and in a
        /// lobby. Before the first room list update arrives, _roomlist is null, which also gives an
        /// empty array.
        /// </summary>
        public override Session[] GetSessionList()
        {
            if (PhotonNetwork.IsConnected == false || PhotonNetwork.InLobby == false)
            {
                Debug.LogError(
                    "PhotonManager: Tried to get session list while not connected or not in a lobby");
                return new Session[] { };
            }

            var photonSessionList = _roomlist ?? new List<RoomInfo>();
            var sessionList = new Session[photonSessionList.Count];

            for (var i = 0; i < photonSessionList.Count; i++)
            {
                var roomInfo = photonSessionList[i];

                // OnJoinedRoom copies the content space into this key. The value is null when the
                // key is absent or holds a non-string.
                var contentSpaceName = roomInfo.CustomProperties["ContentSpaceName"] as string;

                sessionList[i] = new Session
                {
                    Name = roomInfo.Name,
                    Space = contentSpaceName,
                    PlayerCount = roomInfo.PlayerCount,
                    MaxPlayers = roomInfo.MaxPlayers
                };
            }

            return sessionList;
        }

        /// <summary>
        /// Returns an empty dictionary when not in a room. Otherwise it copies every room property.
        /// The cast assumes that all keys are strings.
        /// </summary>
        public override Dictionary<string, object> GetActiveSessionMetaData()
        {
            var metaData = new Dictionary<string, object>();

            if (PhotonNetwork.InRoom == false)
            {
                Debug.LogError("PhotonManager: Tried to get room meta data while not in a room");
                return metaData;
            }

            foreach (System.Collections.DictionaryEntry customRoomProperty in PhotonNetwork.CurrentRoom.CustomProperties)
            {
                metaData.Add((string) customRoomProperty.Key, customRoomProperty.Value);
            }
        
            return metaData;
        }

        /// <summary>
        /// Returns null when the key is missing, including the case of not being in a room, where
        /// the dictionary is empty. A null result therefore cannot tell a missing key from a stored
        /// null.
        /// </summary>
        public override object GetActiveSessionMetaData(SessionDataKey key)
        {
            var photonKey = GetSessionMetaDataKey(key);
            var photonMetaData = GetActiveSessionMetaData();
            var exists = photonMetaData.ContainsKey(photonKey);
            if (exists == false)
            {
                Debug.LogError("PhotonManager: Couldn't find room meta data with key " + photonKey);
                return null;
            }
            return photonMetaData[photonKey];
        }

        /// <summary>
        /// Overwrites the given keys in the current room's property table and keeps all others,
        /// then sends the whole table back through SetCustomProperties.
        /// </summary>
        public override void SetActiveSessionMetaData(Dictionary<string, object> metaData)
        {
            if (PhotonNetwork.InRoom == false)
            {
                Debug.LogError("PhotonManager: Tried to set room meta data while not in a room");
                return;
            }
        
            var photonMetaData = PhotonNetwork.CurrentRoom.CustomProperties;
            foreach (var keyValuePair in metaData)
            {
                photonMetaData[keyValuePair.Key] = keyValuePair.Value;
            }
        
            Debug.Log("SetActiveSessionMetaData " + photonMetaData);

            PhotonNetwork.CurrentRoom.SetCustomProperties(photonMetaData);
        }

        public override bool InSession()
        {
            return PhotonNetwork.InRoom;
        }

        /// <summary>
        /// Being outside a session counts as being host. Inside a room, only the master client is
        /// host.
        /// </summary>
        public override bool IsHost()
        {
            return !InSession() || PhotonNetwork.IsMasterClient;
        }

        /// <summary>
        /// Computed once and then cached, so later calls return the same value. If reading the
        /// process fails, a random number from 1 to 999 is used instead, because Random.Range
        /// excludes the int maximum.
        /// </summary>
        public override string GetProcessId()
        {
            if (string.IsNullOrWhiteSpace(_processId))
            {
                try
                {
                    _processId = Process.GetCurrentProcess().Id.ToString();
                }
                catch (Exception e)
                {
                    Debug.LogError("PhotonManager: Exception while trying to get process id - " + e.Message);
                    _processId = Random.Range(1, 1000).ToString();
                }
            }
            return _processId;
        }

        public override int GetUserActorNumber()
        {
            return PhotonNetwork.LocalPlayer.ActorNumber;
        }

        /// <summary>
        /// The local player's name comes from PhotonNetwork.NickName. Other players are searched by
        /// actor number, and the result is null when none matches.
        /// </summary>
        public override string GetUserNicknameFromActorNumber(int actorNumber)
        {
            if (actorNumber == PhotonNetwork.LocalPlayer.ActorNumber)
            {
                return PhotonNetwork.NickName;
            }

            var otherPlayer = PhotonNetwork.PlayerListOthers.FirstOrDefault(p => p.ActorNumber == actorNumber);
            return otherPlayer?.NickName;
        }
    
        /// <summary>
        /// Lists only the other players, never the local one; the local player is held in
        /// localSessionUser. Null entries are skipped.
        /// </summary>
        public override SessionUser[] GetActiveSessionUsers()
        {
            var players = PhotonNetwork.PlayerListOthers ?? new Player[] { };
        
            var sessionUsers = new List<SessionUser>();
            foreach (var player in players)
            {
                if (player != null)
                {
                    sessionUsers.Add(CreateSessionUser(player));
                }
            }

            return sessionUsers.ToArray();
        }

        /// <summary>
        /// Exceptions from PhotonNetwork.Destroy are logged and not rethrown, so callers continue.
        /// </summary>
        public override void DeleteObject(GameObject gameObject)
        {
            try
            {
                PhotonNetwork.Destroy(gameObject);
            }
            catch (Exception e)
            {
                Debug.LogError("PhotonManager: Exception trying to destroy gameobject '" + gameObject.name + "': " + e.Message);
            }
        }

        /// <summary>
        /// True only when both the realtime and the voice app ids are non-empty.
        /// </summary>
        public override bool HasAppIds()
        {
            return !string.IsNullOrEmpty(PhotonNetwork.PhotonServerSettings.AppSettings.AppIdRealtime) &&
                   !string.IsNullOrEmpty(PhotonNetwork.PhotonServerSettings.AppSettings.AppIdVoice);
        }

        public override void ClearAppIDs()
        {
            ResetPhotonIDs();
        }

        /// <summary>
        /// Static, so callers can reset the shared PhotonServerSettings without an instance.
        /// </summary>
        public static void ResetPhotonIDs()
        {
            PhotonNetwork.PhotonServerSettings.AppSettings.AppIdRealtime = InvalidPhotonID;
            PhotonNetwork.PhotonServerSettings.AppSettings.AppIdVoice = InvalidPhotonVoiceID;
        }

        #region Base Manager Callbacks

        /// <summary>
        /// Fires the base ConnectedEvent, then any pending success handler. OnJoinedLobby also
        /// invokes _connectionSuccess, and because each call nulls it, whichever callback runs
        /// first consumes it.
        /// </summary>
        public void OnConnected()
        {
            Debug.Log("PUN: Connected");
            ConnectedEvent();

            _connectionSuccess?.Invoke();
            _connectionSuccess = null;
        }

        public void OnConnectedToMaster()
        {
            Debug.Log("PUN: Connected to Master");
        }

        /// <summary>
        /// The room list is cleared even while quitting. The failure handler and DisconnectedEvent
        /// are skipped only when quitting. Otherwise every disconnect invokes the pending failure
        /// handler, including one that follows a successful connection.
        /// </summary>
        public void OnDisconnected(DisconnectCause cause)
        {
            _roomlist = null;

            if (PlatformState.IsQuitting)
            {
                return;
            }

            Debug.Log($"PUN: Failed to connect to Photon - Cause: {cause}");

            _connectionFailure?.Invoke();
            _connectionFailure = null;

            Debug.Log("PUN: Disconnected from Photon");
            DisconnectedEvent();
        }

        public void OnJoinedLobby()
        {
            Debug.Log("PUN: Joined lobby");

            // The lobby sends its full room list after joining, so the stored list starts empty.
            _roomlist = null;

            _connectionSuccess?.Invoke();
            _connectionSuccess = null;

            // A failed attempt arrives in OnJoinRandomFailed, which chains into room creation.
            if (_autoJoinRandomRoom)
            {
                PhotonNetwork.JoinRandomRoom();
            }
        }

        public void OnLeftLobby()
        {
            _roomlist = null;
        }

        public void OnCreateRoomFailed(short returnCode, string message)
        {
            Debug.Log("PUN: Failed to create room");

            _createSessionFailure?.Invoke();
            _createSessionFailure = null;
        }

        /// <summary>
        /// Publishes the local user's full metadata first. Missing state singletons fall back to
        /// PlatformState.Type.Unknown or the default value, so the table is complete before other
        /// clients read it.
        /// </summary>
        public void OnJoinedRoom()
        {
            Debug.Log("PUN: Joined room");

            Hashtable newMetadata = new Hashtable
            {
                {GetUserMetaDataKey(UserDataKey.UserType), _userType},
                {GetUserMetaDataKey(UserDataKey.Platform), _platformState?.PlatformType?.Value ?? PlatformState.Type.Unknown},
                {GetUserMetaDataKey(UserDataKey.PlatformMode), _platformState?.PlatformSubState?.Value ?? default},
                {GetUserMetaDataKey(UserDataKey.AnchorAlignmentState), _anchorAlignmentState?.AlignmentState?.Value ?? default},
            };

            var userName = _userState?.UserLoginName.Value;
            // A login name containing "@" is parsed as a mail address, and only its local part
            // (before the "@") is kept. A string that contains "@" but is not a valid address
            // makes MailAddress throw, and the rest of this method then does not run.
            var parsedUserName = userName?.Contains("@") == true ? new MailAddress(userName).User : userName;
            
            newMetadata.Add(GetUserMetaDataKey(UserDataKey.UserEmailName), parsedUserName);
            newMetadata.Add(GetUserMetaDataKey(UserDataKey.UserEmailAddress), userName);
            newMetadata.Add(GetUserMetaDataKey(UserDataKey.UserPermission), PermissionManager.UserPermission);

            
            PhotonNetwork.LocalPlayer.SetCustomProperties(newMetadata);

            // Built only after SetCustomProperties, so the session user is created from the player
            // with the new table.
            localSessionUser = CreateSessionUser(PhotonNetwork.LocalPlayer);

            // Copies the content space into "ContentSpaceName" and sends the whole room table
            // back. GetSessionList reads that key.
            var roomCustomProps = PhotonNetwork.CurrentRoom.CustomProperties;

            var contentSpace =
                roomCustomProps[
                    GetSessionMetaDataKey(
                        MultiplayerManager.SessionDataKey.ContentSpace)];
            Debug.Log("room contentspace " + (contentSpace != null ? contentSpace : "NULL"));
            roomCustomProps["ContentSpaceName"] = contentSpace;

            Debug.Log("PhotonManager onjoinedroom " + roomCustomProps);

            PhotonNetwork.CurrentRoom.SetCustomProperties(roomCustomProps);

            // Raised only after the player and room properties are sent, and before the one-shot
            // join success handler.
            JoinedSessionEvent();

            _joinSessionSuccess?.Invoke();
            _joinSessionSuccess = null;
        }

        public void OnJoinRoomFailed(short returnCode, string message)
        {
            Debug.Log("PUN: Failed to join room: " + message);

            _joinSessionFailure?.Invoke();
            _joinSessionFailure = null;
        }

        /// <summary>
        /// Reports the join failure first. When auto random join is on, it then falls back to
        /// creating a new room.
        /// </summary>
        public void OnJoinRandomFailed(short returnCode, string message)
        {
            Debug.Log("PUN: Failed to join room: " + message);

            _joinSessionFailure?.Invoke();
            _joinSessionFailure = null;

            if (_autoJoinRandomRoom)
            {
                OnPhotonRandomJoinFailed(null);
            }
        }

        /// <summary>
        /// While quitting, the session user and the LeftSessionEvent are left untouched.
        /// </summary>
        public void OnLeftRoom()
        {
            if (PlatformState.IsQuitting)
            {
                return;
            }

            Debug.Log("PUN: Left room");
            localSessionUser = null;
            LeftSessionEvent();
        }

        /// <summary>
        /// The one-shot creation handler runs before the base CreatedSessionEvent.
        /// </summary>
        public void OnCreatedRoom()
        {
            Debug.Log("PUN: Created room");

            _createSessionSuccess?.Invoke();
            _createSessionSuccess = null;

            CreatedSessionEvent();
        }

        /// <summary>
        /// PUN 2 reports random-join failure through OnJoinRandomFailed, which calls this
        /// method to run the create fallback when auto random join is enabled.
        /// </summary>
        public void OnPhotonRandomJoinFailed(object[] codeAndMsg)
        {
            Debug.Log($"PUN: Failed to join random room, will create and join new room");
            // The room is named after the local nickname, and Photon requires unique room names.
            // If that name is taken, creation fails and reaches OnCreateRoomFailed.
            PhotonNetwork.CreateRoom(PhotonNetwork.LocalPlayer.NickName,
                new RoomOptions { MaxPlayers = (byte) _defaultMaxPlayersInRoom });
        }

        public void OnRoomListUpdate(List<RoomInfo> roomList)
        {
            // PUN passes only changed room entries in each update, so they are merged into the
            // stored list and removed rooms are dropped.
            _roomlist = _roomlist ?? new List<RoomInfo>();
            foreach (var info in roomList)
            {
                // Any old entry with the same name is removed first, so an entry is either
                // replaced or dropped. For example, a stored list A, B with an update of B-removed
                // and C becomes A, C.
                _roomlist.RemoveAll(r => r.Name == info.Name);
                if (!info.RemovedFromList)
                {
                    _roomlist.Add(info);
                }
            }
        }

        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            Debug.Log($"PUN: User with ID {newPlayer.ActorNumber} joined the room");
            // The actor number, converted to a string, serves as the user id in the base events.
            UserJoinedEvent(newPlayer.ActorNumber.ToString(), newPlayer.NickName);
        }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            Debug.Log($"PUN: User with ID {otherPlayer.ActorNumber} left the room");
            UserLeftEvent(otherPlayer.ActorNumber.ToString(), otherPlayer.NickName);
        }

        public void OnRegionListReceived(RegionHandler regionHandler)
        {

        }

        public void OnCustomAuthenticationResponse(Dictionary<string, object> data)
        {
            
        }

        public void OnCustomAuthenticationFailed(string debugMessage)
        {
            
        }

        public void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics)
        {

        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {

        }

        /// <summary>
        /// Any player's property change, including the local player's own updates, raises one event
        /// that carries no details.
        /// </summary>
        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
            PlayerPropsChangedEvent();
        }

        public void OnMasterClientSwitched(Player newMasterClient)
        {

        }

        public void OnFriendListUpdate(List<FriendInfo> friendList)
        {

        }
        #endregion
    }
}
