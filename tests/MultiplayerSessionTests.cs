using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Agora.Rtc;
using BelvoTo.Common.Multiplayer;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.Multiplayer.PlayerHandling.Implementations;
using BelvoTo.Multiplayer.Scripts.PlayerHandling.Implementations;
using BelvoTo.UnityHook;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using BelvoTo.VRVoiceConnector;
using Microsoft.AspNetCore.Builder;
using Modules.RemoteVideoSystem;
using Modules.StreamingConnectionManager;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using Synergy.Common.Multiplayer;
using Synergy.Common.VideoChat;
using Synergy.Modules.PopupSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    // Issue 7's jobs on the stand-in player loop (Photon alone in its room; PunDriver plays the others).
    public class MultiplayerSessionTests : TestBase
    {
        static GameObject Prefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Engine.Prefabs, false);
            foreach (var type in components) prefab.AddComponent(type);
            return prefab;
        }

        // The scene's network object: matchmaker with its view, avatar and voice spawners.
        static PhotonMatchMaker MatchMaker()
        {
            var network = new GameObject("Network", typeof(PhotonView));
            network.GetComponent<PhotonView>().ViewID = 1;
            var matchMaker = network.AddComponent<PhotonMatchMaker>();
            matchMaker.AutoConnect = false;
            Fields.Set(matchMaker, "_networkedPlayerPrefab", Prefab("NetworkedPlayer", typeof(PhotonView), typeof(NetworkedPlayer)));
            var avatars = network.AddComponent<PhotonAvatarSpawner>();
            avatars._localPlayerPrefab = Prefab("LocalAvatar", typeof(DecoupledAvatar));
            avatars._otherPlayerPrefab = Prefab("RemoteAvatar", typeof(DummyAvatar));
            network.AddComponent<PhotonVoiceSpawner>()._voiceChatSetupPrefab = Prefab("Voice", typeof(AudioSource), typeof(Recorder), typeof(Speaker));
            return matchMaker;
        }

        static void Connect(PhotonMatchMaker matchMaker)
        {
            matchMaker.Connect();
            Assert.True(Engine.RunUntil(() => matchMaker.State == ConnectionState.Connected, 10));
        }

        static void CreateRoom(PhotonMatchMaker matchMaker, string name = "Room A", string password = "secret")
        {
            matchMaker.CreateRoom(name, password, 4, new Dictionary<string, string> { ["DisplayName"] = "A" }, new Dictionary<string, string> { ["Space"] = "s1" });
            Assert.True(Engine.RunUntil(() => matchMaker.State == ConnectionState.Joined, 10));
        }

        // ---- matchmaking ----

        [Fact]
        public void Matchmaker_creates_lists_and_leaves_a_room_and_reports_a_missing_one()
        {
            var matchMaker = MatchMaker();
            var states = new List<ConnectionState>();
            matchMaker.ConnectionStateChanged += (state, old) => states.Add(state);
            short joinError = 0;
            matchMaker.EventJoinRoomFailed += (code, message) => joinError = code;

            Connect(matchMaker);
            CreateRoom(matchMaker);
            Assert.True(matchMaker.TryGetRoomProperty<string>("Space", out var space));
            Assert.Equal("s1", space);
            matchMaker.SetRoomProperties(new Dictionary<string, string> { ["Topic"] = "demo" });
            Assert.Equal("demo", matchMaker.GetRoomProperties()["Topic"]);
            matchMaker.SetLocalPlayerProperties(new Dictionary<string, string> { ["Role"] = "host" });
            Assert.Equal("host", matchMaker.GetPlayerProperties("1")["Role"]);
            Assert.NotNull(matchMaker.LocalPlayer);
            matchMaker.SetVisibility(true);

            matchMaker.LeaveRoom();
            Assert.True(Engine.RunUntil(() => matchMaker.GetLatestRoomList().Length == 1, 10));
            var entry = matchMaker.GetLatestRoomList()[0];
            Assert.Equal(("Room A", "secret", 4, "A"), (entry.Name, entry.Password, entry.MaxPlayers, entry.LobbyProperties["DisplayName"]));

            matchMaker.JoinRoom("Nowhere");
            Assert.True(Engine.RunUntil(() => joinError != 0, 10));
            Assert.Equal(ErrorCode.GameDoesNotExist, joinError);
            Assert.Equal(MatchmakerErrorCode.FailedToJoinRoom, matchMaker.LatestErrorCode);
            Assert.Equal(new[]
            {
                ConnectionState.TryingToConnect, ConnectionState.PreliminaryConnected, ConnectionState.TryingToJoinLobby, ConnectionState.Connected,
                ConnectionState.TryingToCreate, ConnectionState.Created, ConnectionState.Joined, ConnectionState.Leaving,
                ConnectionState.PreliminaryConnected, ConnectionState.TryingToJoinLobby, ConnectionState.Connected,
                ConnectionState.TryingToJoin, ConnectionState.Connected,
            }, states);
        }

        [Fact]
        public void Creating_a_room_while_not_connected_is_refused()
        {
            var matchMaker = MatchMaker();
            matchMaker.CreateRoom("Room A", "", 4);
            Assert.Equal(MatchmakerErrorCode.FailedToCreateRoom, matchMaker.LatestErrorCode);
            Assert.Equal(ConnectionState.Disconnected, matchMaker.State);
        }

        // ---- avatars ----

        [Fact]
        public void Networked_player_sends_head_and_hand_poses_with_the_invalid_flags()
        {
            MatchMaker();
            var head = new GameObject("Head").transform;
            head.position = new Vector3(1, 1.7f, 2);
            var leftHand = new GameObject("Left").transform;
            leftHand.position = new Vector3(0.8f, 1.2f, 2);

            var localView = new GameObject("Local", typeof(PhotonView)).GetComponent<PhotonView>();
            localView.ViewID = 1001;
            var sender = localView.gameObject.AddComponent<NetworkedPlayer>();
            var pose = localView.gameObject.AddComponent<DecoupledAvatar>();
            sender.SetTrackedPlayer(pose);
            Engine.RunFrames(1);
            pose.SetPositions(head, leftHand, null);
            pose.SetRightValid(false);

            var remoteView = new GameObject("Remote", typeof(PhotonView)).GetComponent<PhotonView>();
            remoteView.ViewID = 2001;
            var receiver = remoteView.gameObject.AddComponent<NetworkedPlayer>();
            var remoteAvatar = new GameObject("RemoteAvatar").AddComponent<DummyAvatar>();
            receiver.SetTrackedPlayer(remoteAvatar);
            Assert.True(sender.IsLocal);
            Assert.False(receiver.IsLocal);

            var written = new PhotonStream(true, null);
            sender.OnPhotonSerializeView(written, default);
            var data = written.ToArray();
            Assert.Equal(true, data[0]);
            Assert.Equal((int)TransformPackage.InvalidFlagsEnum.RightHand, data[1]);
            Assert.Equal(leftHand.position, data[5]);

            receiver.OnPhotonSerializeView(new PhotonStream(false, data), default);
            Engine.RunFrames(60);
            Assert.Equal(head.position, remoteAvatar.transform.position);

            // A player without an avatar sends only that it has none; the reader keeps its pose.
            var empty = new PhotonStream(true, null);
            receiver.SetTrackedPlayer(null);
            receiver.OnPhotonSerializeView(empty, default);
            Assert.Single(empty.ToArray());
            receiver.SetTrackedPlayer(remoteAvatar);
            receiver.OnPhotonSerializeView(new PhotonStream(false, empty.ToArray()), default);
            Engine.RunFrames(5);
            Assert.Equal(head.position, remoteAvatar.transform.position);
        }

        // ---- voice ----

        [Fact]
        public void Mic_toggle_sets_the_recorder_and_the_player_property()
        {
            var matchMaker = MatchMaker();
            Connect(matchMaker);
            CreateRoom(matchMaker);
            var recorder = matchMaker.LocalPlayer.GetComponentInChildren<Recorder>();
            bool? toggled = null;
            Action<bool> onToggle = on => toggled = on;
            PlayerAudio.OnMicToggleEvent += onToggle;

            PlayerAudio.SetIsVoiceEnabled(false);
            Assert.False(recorder.TransmitEnabled);
            Assert.Equal(false, PhotonNetwork.LocalPlayer.CustomProperties[PlayerAudio.PLAYERAUDIOKEY_MICON]);
            Assert.False(toggled);

            PlayerAudio.SetIsVoiceEnabled(true);
            Assert.True(recorder.TransmitEnabled);
            Assert.Equal(true, PhotonNetwork.LocalPlayer.CustomProperties[PlayerAudio.PLAYERAUDIOKEY_MICON]);
            Assert.True(PlayerAudio.GetIsVoiceEnabled());
            PlayerAudio.OnMicToggleEvent -= onToggle;
        }

        // ---- the session layer: content system on the stand-in backend, Photon managers, sessions ----

        WebApplication _backend;

        public override void Dispose()
        {
            base.Dispose();
            foreach (var type in new[] { typeof(PlatformState), typeof(SynergyUserState), typeof(SynergyBackendUserSettings), typeof(SynergySessionState), typeof(AnchorAlignmentState) })
                SynergyStateManager.GetSingleton(type, true)?.UnPublish();
            // Off the engine's thread: the server's awaits must not wait for a frame.
            if (_backend != null) System.Threading.Tasks.Task.Run(() => _backend.DisposeAsync().AsTask()).Wait();
        }

        // The scene's content system and multiplayer objects (host/Scene.cs), started as
        // CommonSetupScript.InitSceneComponents starts them, then connected.
        (ContentSystemManager, PhotonMatchMaker, PhotonManager, PhotonStateManager, SynergyMultiplayerManager) Scene()
        {
            Engine.RealTime = true;
            new GameObject("System", typeof(UnitySystem));
            new PlatformState(PlatformState.Type.PC, PlatformState.SubState.Virtual, false).Publish();
            new SynergyUserState().Publish();
            new AnchorAlignmentState().Publish();
            _backend = BackendServer.Start("http://127.0.0.1:0", Path.Combine(TempDir, "server"));
            string url = _backend.Urls.First();

            var scene = new GameObject("Scene");
            scene.SetActive(false);
            var content = new GameObject("ContentSystem", typeof(ContentSystemManager), typeof(ContentSpaceManager), typeof(ContentScenarioManager), typeof(LoadingSystem), typeof(CurrentPlayerSettings));
            content.transform.SetParent(scene.transform);
            var system = content.GetComponent<ContentSystemManager>();
            Fields.Set(system, "_endpoint", url);
            Fields.Set(system, "_buildInDefaultExcludeTags", new string[0]);
            var spaces = content.GetComponent<ContentSpaceManager>();
            Fields.Set(spaces, "_contentScenarioManager", content.GetComponent<ContentScenarioManager>());
            spaces.Loader = content.GetComponent<LoadingSystem>();
            var matchMaker = MatchMaker();
            var network = matchMaker.gameObject;
            network.transform.SetParent(scene.transform);
            var photon = network.AddComponent<PhotonManager>();
            var state = network.AddComponent<PhotonStateManager>();
            Fields.Set(state, "_multiplayerManager", photon);
            var sessions = network.AddComponent<SynergyMultiplayerManager>();
            scene.SetActive(true);
            Engine.RunFrames(1);

            system.InitReferences(new SignInTokenGetter(url, "anna@example.test", "anna-test").GetToken);
            system.InitializeContentSystem();
            state.Init(system);
            sessions.Init(matchMaker, state, photon);
            // Signed in (by the token getter), no custom data kept yet; the user's network state
            // follows the match maker's (as the start's UserManager sets them): the session manager connects.
            var user = SynergyStateManager.GetSingleton<SynergyUserState>();
            matchMaker.ConnectionStateChanged += (now, old) => user.ConnectionState.Set((SynergyUserState.NetworkState)(int)now);
            user.UserOrganizationInfo.Set(null);
            user.UserLoginState.Set(SynergyUserState.LoginState.LoggedIn);
            user.UserFlowState.Set(SynergyUserState.FlowState.Normal); // the new user's intro done
            Assert.True(Engine.RunUntil(() => matchMaker.State == ConnectionState.Connected, 10));
            return (system, matchMaker, photon, state, sessions);
        }

        static T Wait<T>(Func<T> value) where T : class
        {
            Assert.True(Engine.RunUntil(() => value() != null, 600));
            return value();
        }

        static BackendFileInfo Upload(ContentSystemManager system, string name)
        {
            BackendFileInfo saved = null;
            system.ContentSaver.SaveNewContent(new byte[] { 1 }, null, null, name, new List<string>(), new List<string>(), f => saved = f, e => throw new Exception(e.ToString()));
            return Wait(() => saved);
        }

        // ---- sessions ----

        [Fact]
        public void Content_space_session_is_named_by_its_ids_and_the_group_jump_counts_down_into_the_next()
        {
            var (system, _, _, _, sessions) = Scene();
            var first = Upload(system, "first.space");
            var second = Upload(system, "second.space");

            sessions.CreateContentSpaceSession(first);
            Assert.True(Engine.RunUntil(() => sessions.JumpState == SynergyMultiplayerManager.JumpStateEnum.Ready, 600));
            SynergyMultiplayerManager.SplitSessionId(PhotonNetwork.CurrentRoom.Name, out var sessionId, out var type, out var loadable);
            Assert.Equal(("S", first.id), (type, loadable));
            Assert.Equal(sessionId + "_A_env", sessions.ConstructSessionSpaceId(null, "env", PhotonNetwork.CurrentRoom.Name));

            var states = new List<SynergyMultiplayerManager.JumpStateEnum>();
            sessions.OnJumpStateChanged += (now, old) => states.Add(now);
            sessions.SetNextSessionSpaceId(PhotonNetwork.CurrentRoom.Name);
            sessions.JumpToNewContentSpace(second);
            Assert.True(Engine.RunUntil(() => states.LastOrDefault() == SynergyMultiplayerManager.JumpStateEnum.Ready, 1200));
            Assert.Equal(new[]
            {
                SynergyMultiplayerManager.JumpStateEnum.Preparing, SynergyMultiplayerManager.JumpStateEnum.CountingDown,
                SynergyMultiplayerManager.JumpStateEnum.ExitingOldRoom, SynergyMultiplayerManager.JumpStateEnum.InBetween,
                SynergyMultiplayerManager.JumpStateEnum.Awaiting, SynergyMultiplayerManager.JumpStateEnum.Entering,
                SynergyMultiplayerManager.JumpStateEnum.Ready,
            }, states);
            Assert.Equal(sessionId + "_S_" + second.id, PhotonNetwork.CurrentRoom.Name);
            Assert.Equal(0, SynergyMultiplayerManager.RemainingJumpCountDown);
        }

        // ---- session state ----

        [Fact]
        public void Session_state_calls_wait_for_sync_and_a_viewer_state_reaches_the_networked_viewer()
        {
            var (_, matchMaker, _, state, _) = Scene();
            var sent = new List<string>();
            Action<PhotonView, string, RpcTarget?, Player, object[]> record = (view, name, target, player, args) => sent.Add(name);
            PunDriver.RpcSent += record;
            state.OnSynchronized += () => sent.Add("synced");

            state.UpdateAgoraConnection(new byte[] { 3 });
            Engine.RunFrames(2);
            Assert.Empty(sent);
            CreateRoom(matchMaker);
            Assert.True(Engine.RunUntil(() => sent.Contains("synced"), 10));
            PunDriver.RpcSent -= record;
            Assert.True(sent.IndexOf("RPCSendAgoraConnectionUpdate") is var i && i >= 0 && i < sent.IndexOf("synced"));

            // A viewer of the loaded space whose content is shown.
            ContentSpaceManager.Instance.ActiveContentSpace = new GameObject("Space").AddComponent<ContentSpace>();
            var viewer = new GameObject("Viewer", typeof(PhotonView), typeof(ViewerRoot));
            viewer.GetComponent<PhotonView>().ViewID = 3;
            ContentViewerUniqueIdManager.Register("viewer-1", viewer);
            var root = viewer.GetComponent<ViewerRoot>();
            viewer.AddComponent<NetworkedViewerController>();
            root.OnContentResized();
            var locked = ViewerState.CreateNew();
            locked.SetActiveState(ViewerState.State.Locked);
            locked.OwnerId = "2";

            // As another player's client sends it: the RPC of that name on the state manager's view.
            state.GetComponent<PhotonView>().RPC("RPCUpdateViewerState", RpcTarget.All, "viewer-1", locked.ToByteArray());
            Engine.RunFrames(1);
            Assert.Equal((ViewerState.State.Locked, "2"), (root.State.ActiveState, root.State.OwnerId));
        }

        // ---- avatars: the user's custom data ----

        [Fact]
        public void Player_settings_save_the_custom_data_once_after_several_quick_changes()
        {
            Scene();
            var saves = 0;
            Application.LogCallback count = (text, trace, type) => { if (text == "UserDataSettings: Saving.") saves++; };
            Application.logMessageReceived += count;

            var settings = CurrentPlayerSettings.Instance;
            settings.SetOptOutAnalytics(true);
            settings.SetOptOutAnalytics(false);
            settings.SetOptOutAnalytics(true);
            var users = ((BackendState)_backend.Services.GetService(typeof(BackendState))).Seed["users"];
            Assert.True(Engine.RunUntil(() => ((string)users[0]["customData"])?.Contains("\"OptedOutOfUnityAnalytics\":true") == true, 600));
            Engine.RunFrames(30);
            Application.logMessageReceived -= count;
            Assert.Equal(1, saves);
        }

        // ---- video ----

        [Fact]
        public void Agora_joins_and_leaves_session_channels_and_remote_video_learns_of_a_sender()
        {
            var (_, matchMaker, photon, state, _) = Scene();
            CreateRoom(matchMaker);
            var agora = AgoraConnectionManager.Instance;
            agora.Init(state);

            Assert.True(agora.ConnectToAgoraChannelWithId(new ChannelMediaOptions(), "channel-1"));
            Assert.Equal(new[] { "channel-1" }, agora.GetConnectionInformation());
            Assert.False(agora.ConnectToAgoraChannelWithId(new ChannelMediaOptions(), "channel-1"));
            Assert.True(agora.RequestLeaveChannelWithChannelId("channel-1"));
            Assert.Empty(agora.GetConnectionInformation());
            Assert.False(agora.RequestLeaveChannelWithChannelId("channel-1"));

            var remoteVideo = new GameObject("RemoteVideo").AddComponent<RemoteVideoManager>();
            remoteVideo.Init(agora, state, photon);
            var screens = new GameObject("Screens").AddComponent<VideoChatScreenController>();
            screens.Init(remoteVideo);
            var package = new AgoraConnectionPackage(AgoraSyncOptions.Specific, "1", "RemoteVideo", AgoraConnectionAction.Connect)
            {
                ChannelName = "video-2", SendingPlayerId = "2", SendingPlayerNickname = "Bo", AutoSubscribeToVideo = true
            };
            // As player 2's client sends it to this one.
            state.GetComponent<PhotonView>().RPC("RPCSendRemoteVideoConnectionUpdate", RpcTarget.All, CompressionUtil.Compress(package.ToJson(false)));
            Assert.Equal(("2", "Bo", "video-2"), remoteVideo.RemoteUsers.Select(u => (u.PlayerId, u.Nickname, u.ChannelName)).Single());
            Assert.Contains("video-2", agora.GetConnectionInformation());
            Assert.Single(screens.GetComponentsInChildren<VideoSurface>());

            // Leaving the session leaves every channel.
            matchMaker.LeaveRoom();
            Assert.True(Engine.RunUntil(() => !agora.GetConnectionInformation().Any(), 10));
        }

        // ---- shared browser ----

        // Fills every unset serialized component field as the scene's prefab would.
        static void Wire(MonoBehaviour component)
        {
            foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (typeof(Component).IsAssignableFrom(field.FieldType) && !field.FieldType.IsAbstract && field.GetValue(component) == null && field.IsDefined(typeof(SerializeField)))
                    field.SetValue(component, new GameObject(field.Name, typeof(RectTransform)).AddComponent(field.FieldType));
        }

        [Fact]
        public void Shared_browser_url_reaches_viewers_and_back_and_forward_follow_history()
        {
            var (_, matchMaker, _, state, _) = Scene();
            CreateRoom(matchMaker);
            new GameObject("Popups", typeof(PopupManager));
            var browsers = new GameObject("Browsers", typeof(AgoraStreamingEngine), typeof(InternetBrowserManager)).GetComponent<InternetBrowserManager>();
            var viewer = new GameObject("Viewer", typeof(PhotonView), typeof(ViewerRoot));
            viewer.GetComponent<PhotonView>().ViewID = 4;
            ContentViewerUniqueIdManager.Register("browser-1", viewer);
            var root = viewer.GetComponent<ViewerRoot>();
            var browser = viewer.AddComponent<WebBrowserViewer>();
            Wire(browser);
            browser.Setup(viewer.transform, root, new ContentSetup { ContentType = ContentType.WebBrowser }, out _);
            Engine.RunFrames(2);
            browsers.RegisterBrowserInstance(browser, root);

            // The active user's client sends its page; this client gets it as a viewer would.
            object[] sent = null;
            Action<PhotonView, string, RpcTarget?, Player, object[]> record = (view, name, target, player, args) => sent = args;
            PunDriver.RpcSent += record;
            browsers.SynchronizeBrowserData(root, "https://a.example/", "A");
            PunDriver.RpcSent -= record;
            state.GetComponent<PhotonView>().RPC("RPCSendSynchronizeBrowserData", RpcTarget.All, sent);
            var setup = (WebBrowserViewerSetup)browser.GetSpecificContentViewerSetup();
            Assert.Equal(("https://a.example/", "A"), (setup.Url, setup.WebPageTitle));

            var ui = new GameObject("BrowserUI", typeof(RectTransform)).AddComponent<WebBrowserUI>();
            Wire(ui);
            Fields.Set(ui, "_defaultInactiveThumbnail", new Texture2D(4, 4));
            ui.Setup(null, viewer, browser);
            var page = Vuplex.WebView.CanvasWebViewPrefab.Instantiate();
            Engine.RunFrames(1);
            ui.ParseWebviewReference(page);
            page.WebView.LoadUrl("https://a.example/");
            page.WebView.LoadUrl("https://b.example/");
            Engine.RunFrames(1);
            var back = Fields.Get<Button>(ui, "_btnGoBack");
            var forward = Fields.Get<Button>(ui, "_btnGoForward");
            back.onClick.Invoke();
            Assert.Equal("https://a.example/", page.WebView.Url);
            forward.onClick.Invoke();
            Assert.Equal("https://b.example/", page.WebView.Url);
        }
    }
}
