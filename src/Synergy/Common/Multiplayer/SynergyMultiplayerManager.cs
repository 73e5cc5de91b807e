/*
 * Runs this client's side of multiplayer sessions. It connects to or disconnects from matchmaking
 * as login, flow and network state change, builds session-space ids, and creates or joins rooms
 * under those ids. It also drives a JumpState machine that moves every room member to a new
 * content space. A jump runs through these steps: a prepare message from MultiplayerStateManager,
 * a timed countdown, leaving the room, a reconnect, optional awaited tasks, and a room creation
 * that copies the old room's name, password and creator. Init must run before most members,
 * because they use the match maker and managers it stores. _userState stays null until both
 * user-state singletons exist.
 */
using Modules.BackendConnection;
using Photon.Pun;
using Photon.Realtime;
using Synergy.Modules.PopupSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using Synergy.SynergyAppState.Multiplayer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using BelvoTo;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Utilities;
using BelvoTo.VRVoiceConnector;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// Singleton MonoBehaviour that also serves as the SynergySessionState callback handler, so
    /// session-start and join requests published through _sessionState arrive at the explicit
    /// interface methods near the end.
    /// </summary>
    public class SynergyMultiplayerManager : MonoSingleton<SynergyMultiplayerManager>,
        SynergySessionState.ICallbackHandler
    {
        private const bool _forceOfflineMode = false;

        /// <summary>
        /// After Init this holds MatchMakerReference.Implementation, whatever argument was passed.
        /// Every room, property, connect and disconnect call goes through it.
        /// </summary>
        private IMatchMaker _matchMaker;
        /// <summary>
        /// Non-null only when the implementation is a PhotonMatchMaker; Init uses it only to switch
        /// off the custom game version on connect.
        /// </summary>
        private PhotonMatchMaker _photonMatchMaker;

        private const string _defaultPlayerName = "User";
        /// <summary>
        /// Cache for GetProcessId, filled on first use.
        /// </summary>
        private string _processId;

        /// <summary>
        /// Set by CreateContentSpaceSession to the user's nickname, which becomes that room's
        /// display name.
        /// </summary>
        private string _sessionName;
        /// <summary>
        /// Key used both as a room property and as a persistent analytics entry.
        /// SetSynergyCreateProperties writes the creation time in ticks under it, OnJoinRoom copies
        /// it into analytics, and leaving or disconnecting removes it.
        /// </summary>
        private const string UniqueSessionIdKey = "UniqueSessionId";
        /// <summary>
        /// Null until OnUserStateSingletonsReady runs. OnConnectSucceeded, OnConnectFailed and
        /// SetSynergyCreateProperties with a content file dereference it.
        /// </summary>
        private SynergyUserState _userState;
        private SynergyBackendUserSettings _userSettings;

        /// <summary>
        /// Paired with _showMultiplayerInitialized so OnLoginOrNameStateChanged can skip calls that
        /// would not change the connect or disconnect decision.
        /// </summary>
        private bool _showMultiplayer;
        private bool _showMultiplayerInitialized;

        SynergySessionState _sessionState = new SynergySessionState();
        /// <summary>
        /// Order matters: IsJumping and JumpToNewContentSpace compare with Ready, so every value
        /// after Ready counts as a jump in progress and Illegal, before it, means not yet usable.
        /// </summary>
        public enum JumpStateEnum
        {
            Illegal,
            Ready,
            Preparing,
            CountingDown,
            ExitingOldRoom,
            InBetween,
            Awaiting,
            Entering,
        }
        /// <summary>
        /// Starts Illegal and becomes Ready only when OnJoinRoom runs, so no jump can start before
        /// this client is in a room.
        /// </summary>
        JumpStateEnum _jumpState = JumpStateEnum.Illegal;
        public JumpStateEnum JumpState {
            get {
                return _jumpState;
            }
            // Raises OnJumpStateChanged with (new, old) only on an actual change, so assigning the
            // same state twice fires nothing.
            private set
            {
                JumpStateEnum oldValue=_jumpState;
                _jumpState = value;
                if(_jumpState!=oldValue)
                {
                    Debug.Log("JumpState changed from "+oldValue+" to "+_jumpState);
                    OnJumpStateChanged?.Invoke(_jumpState,oldValue);
                }
            }
        }
        public event Action<JumpStateEnum, JumpStateEnum> OnJumpStateChanged;
        /// <summary>
        /// Space the current jump is heading to; set during prepare and read again when leaving and
        /// when re-creating the room.
        /// </summary>
        public BackendFileInfo JumpTargetFile { get; private set; }
        public bool IsJumping
        {
            get
            {
                return _jumpState > JumpStateEnum.Ready;
            }
        }
        /// <summary>
        /// Seconds left in the jump countdown, static so UI can read it without the instance. It is
        /// refreshed about every 100 ms while counting and set to 0 when the countdown ends.
        /// </summary>
        public static float RemainingJumpCountDown = 0;
        MultiplayerManager _multiplayerManager;
        /// <summary>
        /// Incremented for each accepted prepare. Async continuations capture the value and quit
        /// when it has changed, which means a newer jump has replaced theirs.
        /// </summary>
        int _jumpCounter = 0;
        public bool AuthorPressent { get {
            return _AuthorPressent;
        } }
        public bool _AuthorPressent = false;
        /// <summary>
        /// Countdown length in seconds between accepting a jump and leaving the old room.
        /// </summary>
        const float RoomJumpCountdownTime = 5;
        /// <summary>
        /// Session-space id of the room to create or join next. CreateRoomHandler uses it as the
        /// room name and NextSession value, and OnJoinRoom compares it with the room's NextSession
        /// to decide whether to follow a jump.
        /// </summary>
        string _nextSessionSpaceId = null;
        /// <summary>
        /// Factories invoked once the client reconnects mid-jump. All of them are started together
        /// and awaited as a group, and the new room is entered even if one throws.
        /// </summary>
        public List<Func<Task>> TasksToAwaitInMiddleOfJump=new List<Func<Task>>();
        
       
        /// <summary>
        /// Carries the voice-enabled setting across a jump. OnJoinRoom applies it once, and
        /// CreateRoomHandler and JoinRoomHandler clear it so ordinary joins turn voice back on.
        /// </summary>
        SessionJumpBag _sessionJumpBag;

        /// <summary>
        /// Snapshot of the old room's properties taken at prepare time. EnterNewJumpRoom copies its
        /// name, password, creator and creation time from it after the old room is gone.
        /// </summary>
        Dictionary<string, string> _preJumpProperties = null;
        /// <summary>
        /// Capacity of the old room at prepare time; -1 until a jump has been prepared.
        /// </summary>
        int _jumpMaxUsers = -1;

        MultiplayerStateManager _multiplayerStateManager;
        PlatformState _platformState;

        private async void Awake()
        {
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
        }

        /// <summary>
        /// Delegates to MultiplayerManager, so it requires Init to have run.
        /// </summary>
        public bool GetHostState()
        {
            return _multiplayerManager.IsHost();
        }
        /// <summary>
        /// Null-safe. The resulting OnLeftRoom sets JumpState to Illegal unless a jump is leaving
        /// on purpose.
        /// </summary>
        public void LeaveCurrentSpace()
        {
            _matchMaker?.LeaveRoom();
        }
        /// <summary>
        /// Wires every event this class reacts to. Room creation success goes to OnJoinRoom as
        /// well, so creators and joiners share one path into the Ready state.
        /// </summary>
        public void Init(IMatchMaker matchMaker, MultiplayerStateManager stateManager, MultiplayerManager multiplayerManager)
        {
            _matchMaker = matchMaker;
            _multiplayerStateManager = stateManager;
            _multiplayerManager = multiplayerManager;

            _matchMaker = MatchMakerReference.Implementation;
            _matchMaker.EventLeftRoom += OnLeftRoom;
            _matchMaker.EventDisconnecting += OnDisconnect;
            _matchMaker.EventJoinRoomSucceeded += OnJoinRoom;
            _matchMaker.EventJoinRoomFailed += OnJoinRoomFailed;
            _matchMaker.EventCreateRoomSucceeded += OnJoinRoom;
            _matchMaker.EventConnectSucceeded += OnConnectSucceeded;
            _matchMaker.EventConnectFailed += OnConnectFailed;
            _multiplayerManager.PlayerPropsChanged += CheckUserPermission;
            _multiplayerManager.UserLeftSession += CheckUserPermissionUserLeft;
            _multiplayerStateManager.PrepareToJumpToRoomEvent += OnPrepareToJumpToRoomEvent;
            _multiplayerStateManager.MasterAnchorReceivedEvent += OnMasterAnchorReceivedEvent;

            _photonMatchMaker = _matchMaker as PhotonMatchMaker;
            if (_photonMatchMaker != null)
            {
                _photonMatchMaker.useCustomGameVersionOnConnect = false;
            }

            _sessionState.CallbackHandler = this;
            _sessionState.Publish();

            // Nested waits make OnUserStateSingletonsReady run only after both the user state and
            // the backend user settings exist.
            SynergyStateManager.WaitForSingleton<SynergyUserState>(this, () =>
            {
                SynergyStateManager.WaitForSingleton<SynergyBackendUserSettings>(this, OnUserStateSingletonsReady);
            });
        }

        public event System.Action OnLeaveSession;
        public event System.Action<bool> OnSetPhotonParameters;
        public event Action<string> OnJumpRejected;
        public event Action<BackendFileInfo> OnJumpFailed;
        public void SetNextSessionSpaceId(string sessionSpaceId)
        {
            _nextSessionSpaceId = sessionSpaceId;
        }
        /// <summary>
        /// Builds "&lt;session&gt;_&lt;S or A&gt;_&lt;id&gt;". With oldSession "abc_S_x1" and
        /// spaceId "y2" the result is "abc_S_y2": the session part before the first underscore is
        /// kept and only the target changes. Without oldSession a new GUID is used, which contains
        /// hyphens, not underscores. A space id wins over an addressable id, and passing neither
        /// logs an error and returns null.
        /// </summary>
        public string ConstructSessionSpaceId(string spaceId = null, string addressableId = null, string oldSession = null)
        {
            string sessionId;
            if (oldSession != null)
            {
                sessionId = oldSession.Split('_')[0];
            }
            else
            {
                sessionId = Guid.NewGuid().ToString();
            }

            if (spaceId != null)
            {
                return sessionId + "_S_" + spaceId;
            }
            if (addressableId != null)
            {
                return sessionId + "_A_" + addressableId;
            }
            Debug.LogError("Trying to create session without either space or addressable");
            return null;
        }
        /// <summary>
        /// Inverse of ConstructSessionSpaceId: "abc_S_y2" gives "abc", "S" and "y2". Parts after
        /// the third are ignored, so an id that itself holds an underscore comes back cut off.
        /// Fewer than three parts logs an error and sets all outputs to null.
        /// </summary>
        public static void SplitSessionId(string sessionSpaceId, out string sessionId, out string sessionType, out string loadableId)
        {
            string[] parts = sessionSpaceId.Split('_');
            if (parts.Length < 3)
            {
                Debug.LogError("Invalid sessionspaceId " + sessionSpaceId);
                sessionId = null;
                sessionType = null;
                loadableId = null;
                return;
            }
            sessionId = parts[0];
            sessionType = parts[1];
            loadableId = parts[2];
        }

        /// <summary>
        /// Only the client-side request: it is refused unless JumpState is Ready, with a reason
        /// raised on OnJumpRejected. The jump itself runs in OnPrepareToJumpToRoomEvent when the
        /// state manager raises PrepareToJumpToRoomEvent.
        /// </summary>
        public void JumpToNewContentSpace(BackendFileInfo contentSpaceFile)
        {
            if (JumpState != JumpStateEnum.Ready)
            {
                if (JumpState > JumpStateEnum.Ready)
                {
                    OnJumpRejected?.Invoke("Jump in progress. Cannot start new jump");
                }
                else
                {
                    OnJumpRejected?.Invoke("Not ready to start room jumps");
                }
                return;
            }

            var eventName = "GroupTravelToSpace";
            var eventData = new Dictionary<string, object>
            {
                {
                    "Destination", new Dictionary<string, string>
                    {
                        { "Id", contentSpaceFile.id },
                        { "Filename", contentSpaceFile.fileName },
                        { "DisplayName", contentSpaceFile.GetDisplayTitle() }
                    }
                }
            };
            new CustomAnalyticsEvent(eventName, eventData);

            // Passing _nextSessionSpaceId keeps the current session part, so the group stays under
            // the same session id in the new space.
            var sessionSpaceId = ConstructSessionSpaceId(contentSpaceFile.id, null, _nextSessionSpaceId);

            _multiplayerStateManager.SendPrepareToJumpToRoom(sessionSpaceId);
        }

        public void BroadcastMasterAnchor(string anchorId, string masterAnchorIdentifier, int anchorVersion)
        {
            _multiplayerStateManager.BroadcastMasterAnchor(anchorId, masterAnchorIdentifier, anchorVersion);
        }

        public void SendHostAlignRequest(String userRequest)
        {
            _multiplayerStateManager.SendHostAlignRequest(userRequest);
        }

        /// <summary>
        /// Also called directly from OnJoinRoom when a client lands in a room whose members are
        /// already jumping. Any state other than Ready drops the request with only a warning.
        /// </summary>
        void OnPrepareToJumpToRoomEvent(string sessionSpaceId)
        {
            if (JumpState != JumpStateEnum.Ready)
            {
                Debug.LogWarning("Ignoring jump request. New jump not legal in state " + JumpState);
                return;
            }

            // The captured count lets the async callback below detect that a newer prepare has
            // taken over.
            var startedJumpCount = ++_jumpCounter;
            RemainingJumpCountDown = RoomJumpCountdownTime;
            RemainingJumpCountDown = RoomJumpCountdownTime;
            // Captured now because these values are gone once the old room is left;
            // EnterNewJumpRoom rebuilds the room from them.
            _preJumpProperties = _matchMaker.GetRoomProperties();

            _jumpMaxUsers = _matchMaker.GetMaxUsers();

            JumpState = JumpStateEnum.Preparing;
            SplitSessionId(sessionSpaceId, out var sessionId, out var sessionType, out var sessionLoadable);

            // Only space ("S") targets can be jumped to; addressable targets only log an error,
            // and the state stays Preparing.
            if (sessionType == "S")
            {
                ContentSpaceManager.Instance.ListAllContentSpaces(async contentSaves => {
                    // The listing callback may arrive late, so it checks that no other jump or
                    // state change happened in the meantime.
                    if (JumpState != JumpStateEnum.Preparing || startedJumpCount != _jumpCounter)
                    {
                        //Some new room command has interrupted
                        return;
                    }
                    if (contentSaves == null)
                    {
                        Debug.LogError("Could not list content spaces");
                        JumpState = JumpStateEnum.Ready;
                        return;
                    }

                    // Matches by file id. A missing match shows an error popup, raises
                    // OnJumpFailed with null and returns to Ready.
                    JumpTargetFile = contentSaves.FirstOrDefault(save => save.id == sessionLoadable);

                    if (JumpTargetFile == null)
                    {
                        PopupManager.Instance.CallFadePopup(new PopupSettings()
                        {
                            Message = "Something went wrong. Please try again",
                            MessageType = PopupManager.MessageType.error 
                        });
                        Debug.LogError("Could not find space with id " + sessionLoadable + " jump aborted");
                        OnJumpFailed?.Invoke(JumpTargetFile);
                        JumpState = JumpStateEnum.Ready;
                        return;
                    }
                    _nextSessionSpaceId = sessionSpaceId;

                    // Publishing NextSession as a room property lets clients who join during the
                    // countdown see the jump in OnJoinRoom and follow it.
                    var roomProps = new Dictionary<string, string>();
                    roomProps["NextSession"] = _nextSessionSpaceId;
                    _matchMaker.SetRoomProperties(roomProps);

                    JumpState = JumpStateEnum.CountingDown;
                    // realtimeSinceStartup is not scaled by timeScale, so the 5-second countdown
                    // holds even if game time is slowed or paused.
                    var countDownEnd = Time.realtimeSinceStartup + RoomJumpCountdownTime;

                    float now;
                    while (JumpState == JumpStateEnum.CountingDown && startedJumpCount == _jumpCounter &&
                           (now = Time.realtimeSinceStartup) < countDownEnd)
                    {
                        RemainingJumpCountDown = countDownEnd - now;
                        await Task.Delay(100);
                    }

                    // Leaving the loop because of a state change or a newer jump abandons this one
                    // without leaving the room.
                    if (JumpState != JumpStateEnum.CountingDown || startedJumpCount != _jumpCounter)
                        return;

                    RemainingJumpCountDown = 0;

                    JumpState = JumpStateEnum.ExitingOldRoom;

                    Debug.Log("Leaving room with jumpTarget " + JumpTargetFile.MetaData.Title + " next session " +
                              _nextSessionSpaceId);
                    // OnLeftRoom sees ExitingOldRoom and moves to InBetween instead of treating
                    // this as leaving the session.
                    _matchMaker.LeaveRoom();
                });
            }
            else
            {
                Debug.LogError("Jumping to addressables unsupported");
            }
        }

        /// <summary>
        /// The host already holds the master anchor and only refreshes session state. Other clients
        /// copy the anchor id, identifier and version into the active content space before applying
        /// it, since SetMasterAnchorAfterJoining runs after those assignments.
        /// </summary>
        void OnMasterAnchorReceivedEvent(string worldMapId, string masterAnchorRef, int anchorVersion)
        {
            Debug.Log("Received world map over network: ID " + worldMapId);
            ContentSpaceManager.Instance.UpdateSessionState();

            if (GetHostState())
            {
                Debug.Log("[Anchors] We are host, so we are not applying the worldmap we revieved");
                return;
            }

            ContentSpaceManager.Instance.ActiveContentSpace.WorldAnchorId = worldMapId;
            ContentSpaceManager.Instance.ActiveContentSpace.MasterAnchorIdentifier = masterAnchorRef;
            ContentSpaceManager.Instance.ActiveContentSpace.AnchorSystemVersion = anchorVersion;
            ContentSpaceManager.Instance.SetMasterAnchorAfterJoining();
        }

       

        /// <summary>
        /// Adapter for the two-argument UserLeftSession event; its arguments are not used.
        /// </summary>
        void CheckUserPermissionUserLeft(string arg1, string arg2)
        {
            CheckUserPermission();
        }
        string _permissionKey;
        /// <summary>
        /// Rebuilds the flag from scratch over every player on each call, so it turns false once
        /// the last Author or Admin leaves or changes permission. It assumes the property value
        /// stored under the key can be cast to UserPermission.
        /// </summary>
        void CheckUserPermission()
        {
            var author = false;
            foreach (Player player in PhotonNetwork.PlayerList)
            {
                ExitGames.Client.Photon.Hashtable playerProps = player.CustomProperties;
                _permissionKey = MultiplayerManager.GetUserMetaDataKey(MultiplayerManager.UserDataKey.UserPermission);
                if (playerProps!=null && playerProps.TryGetValue(_permissionKey, out var value))
                {
                    var permission = (UserPermission)value;
                    if (permission == UserPermission.Author || permission == UserPermission.Admin)
                    {
                        author = true;
                    }
                }
            }

            _sessionState.AuthorInSession.Set(author);
        }
        
        void OnJoinRoom()
        {
            // Setting Ready first is needed: the follow-jump branch below calls
            // OnPrepareToJumpToRoomEvent, which accepts only Ready.
            JumpState = JumpStateEnum.Ready;
            _sessionState.UserInSessionState.Set(true);

            if (_matchMaker.TryGetRoomProperty(UniqueSessionIdKey, out string uniqueSessionValue))
            {
                _currentSession = uniqueSessionValue;
                BaseAnalyticsEvent.AddPersistentEntry(UniqueSessionIdKey, uniqueSessionValue);
            }

            var roomProperties = _matchMaker.GetRoomProperties();
            roomProperties.TryGetValue("DisplayName", out var sessionName);
            _sessionState.JoinedSessionName.Set(sessionName ?? "");

            // A differing NextSession means this client arrived in a room whose members are
            // jumping, so it starts the same jump. A room this client created carries its own
            // _nextSessionSpaceId, so no follow happens and setup continues.
            if (roomProperties.TryGetValue("NextSession", out string nextSession))
            {
                if (_nextSessionSpaceId != nextSession)
                {
                    Debug.Log("Following jump to new room " + nextSession);
                    OnPrepareToJumpToRoomEvent(nextSession);
                    return;
                }
            }

            // After a jump the voice setting saved before leaving is restored once. Any other join
            // turns voice on.
            if (_sessionJumpBag != null)
            {
                if (!_sessionJumpBag.DidProcess)
                {
                    PlayerAudio.SetIsVoiceEnabled(_sessionJumpBag.IsVoiceEnabled);
                }

                _sessionJumpBag.DidProcess = true;
            }
            else
            {
                PlayerAudio.SetIsVoiceEnabled(true);
            }
        }

        /// <summary>
        /// A failed join puts jumps into Illegal, calls the launch-failed callback of a live session
        /// join once, and disconnects; the jump only becomes legal again on a later successful join.
        /// </summary>
        void OnJoinRoomFailed(short arg1, string arg2)
        {
            JumpState = JumpStateEnum.Illegal;
            _launchFailedCallback?.Invoke();
            _launchFailedCallback = null;

            _matchMaker.Disconnect();
        }

        /// <summary>
        /// Skipped while quitting; otherwise removes the session id from later analytics events.
        /// </summary>
        void OnDisconnect()
        {
            if (PlatformState.IsQuitting)
                { return; }

            BaseAnalyticsEvent.RemovePersistentEntry(UniqueSessionIdKey);
        }

        /// <summary>
        /// Skipped while the platform is quitting. Otherwise it removes every subscription made in
        /// Init, with null checks for the case where Init never ran.
        /// </summary>
        public override void OnDestroy()
        {
            if (PlatformState.IsQuitting)
                { return; }

            SynergyStateManager.ClearAllSubscriptions(this);
            _sessionState.UnPublish();
            if (_matchMaker != null)
            {
                _matchMaker.EventLeftRoom -= OnLeftRoom;
                _matchMaker.EventDisconnecting -= OnDisconnect;
                _matchMaker.EventJoinRoomSucceeded -= OnJoinRoom;
                _matchMaker.EventJoinRoomFailed -= OnJoinRoomFailed;
                _matchMaker.EventCreateRoomSucceeded -= OnJoinRoom;
                _matchMaker.EventConnectSucceeded -= OnConnectSucceeded;
                _matchMaker.EventConnectFailed -= OnConnectFailed;
            }

            if (_multiplayerStateManager != null)
            {
                _multiplayerStateManager.PrepareToJumpToRoomEvent -= OnPrepareToJumpToRoomEvent;
                _multiplayerStateManager.MasterAnchorReceivedEvent -= OnMasterAnchorReceivedEvent;
                
            }

            if (_multiplayerManager != null)
            {
                _multiplayerManager.PlayerPropsChanged -= CheckUserPermission;
                _multiplayerManager.UserLeftSession -= CheckUserPermissionUserLeft;
            }
            base.OnDestroy();

        }
        
        /// <summary>
        /// During a jump, leaving only moves to InBetween and keeps the session name and in-session
        /// flag, so the UI still treats the user as in a session. Any other leave makes jumps
        /// Illegal, clears session state, raises OnLeaveSession and removes the analytics key.
        /// </summary>
        void OnLeftRoom()
        {
            if (PlatformState.IsQuitting)
                { return; }

            if (JumpState == JumpStateEnum.ExitingOldRoom)
            {
                JumpState = JumpStateEnum.InBetween;
                return;
            }
            else
            {
                JumpState = JumpStateEnum.Illegal;
            }
            _sessionState.JoinedSessionName.Set("");
            _sessionState.UserInSessionState.Set(false);
            OnLeaveSession?.Invoke();
            BaseAnalyticsEvent.RemovePersistentEntry(UniqueSessionIdKey);
        }

        /// <summary>
        /// async void event handler: it marks the connection as Connected every time, but runs the
        /// jump continuation only when the connect arrives while InBetween.
        /// </summary>
        async void OnConnectSucceeded()
        {
            _userState.PhotonState.Set(SynergyUserState.PhotonConnectionState.Connected);

            if (JumpState == JumpStateEnum.InBetween)
            {
                Debug.Log("OnConnectSucceeded jumpTarget " + JumpTargetFile.MetaData.Title+" next session "+_nextSessionSpaceId);
                JumpState = JumpStateEnum.Awaiting;

                if(TasksToAwaitInMiddleOfJump.Count > 0)
                {
                    var tasks = new List<Task>();
                    for (var i = 0; i < TasksToAwaitInMiddleOfJump.Count; i++)
                    {
                        // Invoking each factory starts its task right away, so the tasks run
                        // concurrently rather than one after another.
                        tasks.Add(TasksToAwaitInMiddleOfJump[i]());
                    }

                    try
                    {
                        await Task.WhenAll(tasks);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                    finally
                    {
                        // In finally so the new room is entered even when an awaited task throws;
                        // the exception is only logged.
                        EnterNewJumpRoom();
                    }
                }
                else
                {
                    EnterNewJumpRoom();
                }
            }
        }

        /// <summary>
        /// Re-creates the session under _nextSessionSpaceId, the id every jumping client agreed on,
        /// carrying over display name, password value, capacity, creator and creation time from the
        /// snapshot.
        /// </summary>
        void EnterNewJumpRoom()
        {
            SetSynergyCreateProperties(null, JumpTargetFile, false, false);
            var savedProps = new Dictionary<string, string>();
            _preJumpProperties.TryGetValue("CreatorName", out var creatorName);
            // Reads whatever the old room stored under this key and passes it on unchanged as the
            // password argument.
            _preJumpProperties.TryGetValue("ROOMPWKEY_OREGJREJG", out var roomPassword);
            _preJumpProperties.TryGetValue("DisplayName", out var roomName);
            _preJumpProperties.TryGetValue("CreatedUTC", out var createdUtc);
            savedProps["CreatorName"] = creatorName;
            savedProps["CreatedUTC"] = createdUtc;

            // Entering lasts until OnJoinRoom sets Ready, or until a join failure sets Illegal.
            JumpState = JumpStateEnum.Entering;
            CreateRoomHandler(roomName, roomPassword, _jumpMaxUsers, savedProps);
            // Created after CreateRoomHandler because that method nulls _sessionJumpBag. Setting
            // it earlier would lose the voice setting that OnJoinRoom restores.
            _sessionJumpBag = new SessionJumpBag() { IsVoiceEnabled = PlayerAudio.GetIsVoiceEnabled() };
        }

        /// <summary>
        /// Any connect failure also makes jumps Illegal until a later successful join.
        /// </summary>
        void OnConnectFailed(string obj)
        {
            JumpState = JumpStateEnum.Illegal;
            _userState.PhotonState.Set(SynergyUserState.PhotonConnectionState.Failed);
        }

        /// <summary>
        /// Set only by JoinLiveContentSpaceSession; OnJoinRoomFailed invokes it once and then
        /// clears it.
        /// </summary>
        private Action _launchFailedCallback;

        /// <summary>
        /// Always stamps DisplayName and NextSession into the properties, changing the caller's
        /// dictionary when one is passed. The room name is _nextSessionSpaceId, so that id must be
        /// set first. Null props are replaced with an empty dictionary.
        /// </summary>
        internal void CreateRoomHandler(string roomName, string password, int maxUsers, Dictionary<string, string> props)
        {
            _sessionJumpBag = null;
            if (props == null)
            {
                props = new Dictionary<string, string>();
            }

            props["DisplayName"] = roomName;
            props["NextSession"] = _nextSessionSpaceId;
            _matchMaker.CreateRoom(_nextSessionSpaceId, password, maxUsers, props);
        }


        /// <summary>
        /// A room that advertises NextSession is entered by creating a room under that id, rebuilt
        /// from its lobby values. A room without it is joined by name. The DisplayName indexer
        /// throws KeyNotFoundException if that lobby value is missing.
        /// </summary>
        public void JoinRoomHandler(RoomEntry selectedRoom)
        {
            _sessionJumpBag = null;
            if (selectedRoom.LobbyProperties.TryGetValue("NextSession", out var nextSessionSpaceId))
            {
                var displayName = selectedRoom.LobbyProperties["DisplayName"];
                selectedRoom.LobbyProperties.TryGetValue("ROOMPWKEY_OREGJREJG", out var password);
                var maxUsers = selectedRoom.MaxPlayers;
                _nextSessionSpaceId = nextSessionSpaceId;
                SplitSessionId(_nextSessionSpaceId, out var _, out var type, out var loadableId);

                if (type == "S")
                {
                    // Only logs when the space is not found: no room is created and the
                    // launch-failed callback is not invoked.
                    ContentSpaceManager.Instance.FindSpaceAndExecute(loadableId, true, spaceFile =>
                    {
                        if (spaceFile != null)
                        {
                            SetSynergyCreateProperties(null, spaceFile);
                            CreateRoomHandler(displayName, password, maxUsers, null);
                        }
                        else
                        {
                            Debug.LogError("Could not find space file with id " + loadableId);
                        }
                    });
                }
                else
                {
                    // For non-space types the loadable id is used as the scene file id, and the
                    // room's own lobby properties are passed through.
                    SetSynergyCreateProperties(loadableId, null);
                    CreateRoomHandler(displayName, password, maxUsers, selectedRoom.LobbyProperties);
                }
            }
            else
            {
                _nextSessionSpaceId = selectedRoom.Name;
                _matchMaker.JoinRoom(selectedRoom.Name);
            }
        }

        /// <summary>
        /// Sets whether we should use Photon
        /// </summary>
        /// <param name="settings"></param>
        public bool SetPhotonParameters(ApplicationSettings settings)
        {
            Debug.Log("SetPhotonParameters appId " + settings.photonAppId+" voice "+settings.photonVoiceAppId);
            // A blank endpoint leaves the match maker's previous name-server address unchanged.
            if (!string.IsNullOrWhiteSpace(settings.photonEndpoint))
            {
                Debug.Log("Endpoint "+settings.photonEndpoint);
                _matchMaker.EnterpriseNameServerAdress = settings.photonEndpoint;
            }
            // These values go into PhotonNetwork's shared server settings, with secure WebSockets
            // on port 443. A blank app id sets the match maker to offline mode and makes the
            // method return false.
            PhotonNetwork.PhotonServerSettings.AppSettings.AppIdRealtime = settings.photonAppId;
            PhotonNetwork.PhotonServerSettings.AppSettings.AppIdVoice = settings.photonVoiceAppId;
            PhotonNetwork.PhotonServerSettings.AppSettings.AppVersion = settings.photonGameVersion;
            PhotonNetwork.GameVersion = settings.photonGameVersion;
            PhotonNetwork.PhotonServerSettings.AppSettings.Protocol = ExitGames.Client.Photon.ConnectionProtocol.WebSocketSecure;
            PhotonNetwork.PhotonServerSettings.AppSettings.Port = 443;
            // If the value wasn't null or an empty string, Photon was set up so we should use it. 
            var usePhoton = !string.IsNullOrWhiteSpace(settings.photonAppId);
            OnSetPhotonParameters?.Invoke(usePhoton);
            _matchMaker.OfflineMode = !usePhoton;
            Debug.Log("Set matchmaker offline mode " + _matchMaker.OfflineMode);
            return usePhoton;
        }        
        /// <summary>
        /// New GUID session for the space, named after the user's nickname, with no password and at
        /// most 4 users.
        /// </summary>
        public void CreateContentSpaceSession(BackendFileInfo contentSpaceFile, bool includeSharedWorkSpace = false)
        {
            SetNextSessionSpaceId(ConstructSessionSpaceId(contentSpaceFile.id));
            SetSynergyCreateProperties(null, contentSpaceFile, includeSharedWorkSpace);

            _sessionName = GetUserNickname();
            string password = null;
            int maxUsers = 4;

            CreateRoomHandler(_sessionName, password, maxUsers, null);
        }

        /// <summary>
        /// Stages create-room and create-lobby options on the match maker for the next CreateRoom
        /// call, and does nothing before Init. Space_Physical is "1" for a quick AR session with no
        /// file or for a file carrying the physical-space tag. The training option is written only
        /// when a file is given, so otherwise the earlier value stays.
        /// </summary>
        public void SetSynergyCreateProperties(string sceneFileId, BackendFileInfo contentSpaceFile, bool includeSharedWorkSpace = false, bool isQuickARSession = false)
        {
            if (_matchMaker == null)
            {
                return;
            }

            var contentSpaceName = "";
            if (contentSpaceFile != null)
            {
                _matchMaker.AddOrChangeCreateRoomOption("Conference_Selected_ContentSpace_Key", contentSpaceFile.id);
                _matchMaker.AddOrChangeCreateRoomOption("Conference_Selected_ContentSpace_IncludeSharedWorkSpace_Key", SynergySessionProperties.IncludeSharedWorkSpaceOptions.Get(includeSharedWorkSpace));
                contentSpaceName = contentSpaceFile.GetDisplayTitle();
            }
            else
            {
                _matchMaker.AddOrChangeCreateRoomOption("Conference_Selected_ContentSpace_Key", null);
                _matchMaker.AddOrChangeCreateRoomOption("Conference_Selected_ContentSpace_IncludeSharedWorkSpace_Key", "false");
            }

            if (contentSpaceFile == null)
            {
                var option = isQuickARSession ? "1" : null;
                _matchMaker.AddOrChangeCreateLobbyOption("Space_Physical", option);
            }
            else if (contentSpaceFile.tags.Contains("|milarex|physical_space"))
            {
                _matchMaker.AddOrChangeCreateLobbyOption("Space_Physical", "1");
            }
            else
            {
                _matchMaker.AddOrChangeCreateLobbyOption("Space_Physical", null);
            }

            if (contentSpaceFile != null)
            {
                string trainingOption = _userState.InTrainingMode ? "1" : null;
                _matchMaker.AddOrChangeCreateLobbyOption("TrainingSpace", trainingOption);
            }

            // Local-time ticks at staging time serve as this session's unique id, which OnJoinRoom
            // later copies into analytics.
            _matchMaker.AddOrChangeCreateRoomOption(UniqueSessionIdKey, DateTime.Now.Ticks.ToString());
            _matchMaker.AddOrChangeCreateRoomOption("Conference_Selected_Location_Key", sceneFileId);
            var backend = MonoSingleton<ContentSpaceManager>.Instance.StorageManager;
            var storageValue = backend != null ? backend.GetBackendContainer() : "";
            _matchMaker.AddOrChangeCreateRoomOption("5", storageValue);
            var nickName = GetUserNickname();

            _matchMaker.AddOrChangeCreateLobbyOption("CreatorName", nickName);
            _matchMaker.AddOrChangeCreateLobbyOption("ContentSpaceName", contentSpaceName);
            // Written with the current culture's default DateTime format.
            _matchMaker.AddOrChangeCreateLobbyOption("CreatedUTC", DateTime.UtcNow.ToString());
        }

        /// <summary>
        /// Falls back to "User " plus a number from 1 to 99 plus the process id, for example "User
        /// 42" and "1234" give "User 421234", since there is no separator. The fallback is
        /// persisted, so later calls return the same name.
        /// </summary>
        public string GetUserNickname()
        {
            var currentUsername = _matchMaker.UserDisplayName;
            if (string.IsNullOrWhiteSpace(currentUsername))
            {
                currentUsername = "User " + UnityEngine.Random.Range(1, 100) + GetProcessId();
                SetUserNickname(currentUsername);
            }
            return currentUsername;
        }

        /// <summary>
        /// Persists the name to PlayerPrefs and saves immediately, then sets it as the match
        /// maker's display name.
        /// </summary>
        public void SetUserNickname(string newUsername)
        {
            PlayerPrefs.SetString("Prefs_Username_k10bg091j2b", newUsername);
            PlayerPrefs.Save();
            _matchMaker.UserDisplayName = newUsername;
        }
        string _currentSession;
        /// <summary>
        /// If the process id cannot be read, the error is logged and a random number from 1 to 999
        /// is cached instead.
        /// </summary>
        string GetProcessId()
        {
            if (string.IsNullOrWhiteSpace(_processId))
            {
                try
                {
                    _processId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
                }
                catch (Exception e)
                {
                    Debug.LogError("PhotonManager: Exception while trying to get process id - " + e.Message);
                    _processId = UnityEngine.Random.Range(1, 1000).ToString();
                }
            }
            return _processId;
        }

        /// <summary>
        /// Format "D" gives the enum's numeric value, so a member whose value is 3 becomes "3".
        /// </summary>
        public string GetSessionMetaDataKey(MultiplayerManager.SessionDataKey key)
        {
            return key.ToString("D");
        }
        void SynergySessionState.ICallbackHandler.JoinLiveContentSpaceSession(string sessionName, int maxPlayers, int currentPlayers, bool refreshed, string password, Dictionary<string, string> lobbyProperties, Action launchFailedCallback)
        {
            // Stored before joining so a failed join can report back through OnJoinRoomFailed.
            _launchFailedCallback = launchFailedCallback;
            RoomEntry entry = new RoomEntry(sessionName, maxPlayers, currentPlayers, refreshed, password, lobbyProperties);
            JoinRoomHandler(entry);
        }
        public void StartNewSynergyMeeting(BackendFileInfo fileInfo, SynergyMeeting meeting)
        {
            // Appending "_" makes the session part exactly the meeting id: id "m7" with spaceId
            // "s9" gives "m7_S_s9". The meeting room takes up to 25 users, has an empty password
            // and carries the SynergyMeeting marker property.
            var nextSessionSpace = ConstructSessionSpaceId(meeting.spaceId, null, meeting.id+"_");
            SetNextSessionSpaceId(nextSessionSpace);
            SetSynergyCreateProperties(null, fileInfo);

            var roomName = meeting.title;
            var password = "";
            var maxPlayers = 25;
            var synergyProps = new Dictionary<string, string>();
            synergyProps.Add("SynergyMeeting", "");
            CreateRoomHandler(roomName, password, maxPlayers, synergyProps);
        }

        /// <summary>
        /// New session id for the existing space. A procedure-builder session replaces the given
        /// lobby properties with the SynergyMeeting marker alone.
        /// </summary>
        void SynergySessionState.ICallbackHandler.StartExistingContentSpaceSession(BackendFileInfo _spaceFile,string sessionName, string password, int maxUsers, bool isProcedureBuilder, Dictionary<string, string> lobbyProperties)
        {            
            SetNextSessionSpaceId(ConstructSessionSpaceId(_spaceFile.id));
            SetSynergyCreateProperties(null, _spaceFile);

            Dictionary<string, string> synergyProps = isProcedureBuilder ? new Dictionary<string, string>() { { "SynergyMeeting", "" } } : lobbyProperties;
            CreateRoomHandler(sessionName, password, maxUsers, synergyProps);
        }

        /// <summary>
        /// Builds an addressable ("A") session id from the index file, which also becomes the scene
        /// file id, with no content space. The procedure-builder rule matches
        /// StartExistingContentSpaceSession.
        /// </summary>
        void SynergySessionState.ICallbackHandler.StartNewContentSpaceSession(BackendFileInfo _indexFile, string sessionName, string password, int maxUsers, bool isQuickAR, bool isProcedureBuilder, Dictionary<string, string> lobbyProperties)
        {
            SetNextSessionSpaceId(ConstructSessionSpaceId(null, _indexFile.id));
            SetSynergyCreateProperties(_indexFile.id, null, false, isQuickAR);

            Dictionary<string, string> synergyProps = isProcedureBuilder ? new Dictionary<string, string>() { { "SynergyMeeting", "" } } : lobbyProperties;
            CreateRoomHandler(sessionName, password, maxUsers, synergyProps);
        }
        private void OnUserStateSingletonsReady()
        {
            _userState = SynergyStateManager.GetSingleton<SynergyUserState>();
            _userSettings = SynergyStateManager.GetSingleton<SynergyBackendUserSettings>();
            // Any change in login state, flow state, display name or connection state re-runs the
            // connect or disconnect decision.
            SynergyStateManager.Subscribe(this, OnLoginOrNameStateChanged, _userState.UserLoginState, _userState.UserFlowState, _userSettings.UserDisplayName, _userState.ConnectionState);
        }
        /// <summary>
        /// Multiplayer is wanted only when the user is logged in and in one of the listed flows.
        /// Example: logged in, Normal flow, connection Disconnected makes the desired value true
        /// and the connection flag false, so the early return is skipped and TryToConnect starts.
        /// </summary>
        private void OnLoginOrNameStateChanged()
        {
            if (PlatformState.IsQuitting)
                { return; }

            var loginActionReady =
                _userState.UserLoginState.Value >= SynergyUserState.LoginState.LoggedIn &&
                (_userState.UserFlowState.Value == SynergyUserState.FlowState.Normal ||
                 _userState.UserFlowState.Value == SynergyUserState.FlowState.EditAvatar ||
                 _userState.UserFlowState.Value == SynergyUserState.FlowState.EditAvatar ||
                 _userState.UserFlowState.Value == SynergyUserState.FlowState.ScanQrCodeFromMenu ||
                 _userState.UserFlowState.Value == SynergyUserState.FlowState.Session);

            var showMultiplayer = loginActionReady;

            // Disconnect on errors, reconnect when it looks good again
            _showMultiplayer = _userState.ConnectionState.Value != SynergyUserState.NetworkState.Disconnected;

            Debug.Log("_showMultiplayer " + _showMultiplayer + " showMultiplayer " + showMultiplayer +
                      " _showMutiplayerInitialized " + _showMultiplayerInitialized + "\n" +
                      "loginstate " + _userState.UserLoginState.Value + " flow " + _userState.UserFlowState.Value);

            // Returns early after the first run when the desired value matches the connection flag
            // and, if multiplayer is not wanted, no connect coroutine is left running to stop.
            if (showMultiplayer == _showMultiplayer && _showMultiplayerInitialized &&
                (showMultiplayer || _connectingRoutine == null))
                { return; }

            _showMultiplayerInitialized = true;
            _showMultiplayer = showMultiplayer;

            if (showMultiplayer)
            {
                if (_userState.ConnectionState.Value == SynergyUserState.NetworkState.Disconnected)
                {
                    Debug.Log("Want to try to connect");

                    if (_connectingRoutine == null)
                    {
                        _connectingRoutine = StartCoroutine(TryToConnect());
                    }
                }
            }
            else
            {
                Debug.Log("Want to disconnect");
                // The connect loop is stopped before disconnecting, so it cannot reconnect right
                // after the disconnect.
                if (_connectingRoutine != null)
                {
                    StopCoroutine(_connectingRoutine);
                    _connectingRoutine = null;
                }

                if (_userState.ConnectionState.Value != SynergyUserState.NetworkState.Disconnected)
                {
                    Debug.Log("Trying to disconnect");
                    MatchMakerReference.Implementation.Disconnect();
                }
            }
        }

        private Coroutine _connectingRoutine;

        /// <summary>
        /// Calls Connect only while the connection state is Disconnected, retrying every 3 seconds,
        /// and just waits through states between Disconnected and Connected. Clearing the handle at
        /// the end allows a later state change to start a new attempt.
        /// </summary>
        private IEnumerator TryToConnect()
        {
            Debug.Log("Coroutine: Trying to connect");

            while (_userState.ConnectionState.Value < SynergyUserState.NetworkState.Connected)
            {
                if (_userState.ConnectionState.Value == SynergyUserState.NetworkState.Disconnected)
                {
                    Debug.Log("Trying to connect");
                    MatchMakerReference.Implementation.Connect();
                }

                yield return new WaitForSeconds(3);
            }

            _connectingRoutine = null;
        }

    }
}
