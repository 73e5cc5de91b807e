using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Agora.Rtc;
using BelvoTo.Common.Multiplayer;
using BelvoTo.ContentSystem;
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
using Synergy.Modules.PopupSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    // Kept out of the test build (App.Tests.csproj) until the merge brings in the parts these
    // classes need (004 state holders, 006 backend client, 019 content system, 020 popups).
    public class MultiplayerPendingTests : TestBase
    {
        // A field the scene would set in the inspector.
        static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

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
            Set(matchMaker, "_networkedPlayerPrefab", Prefab("NetworkedPlayer", typeof(PhotonView), typeof(NetworkedPlayer)));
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

        // ---- the session layer: user state, Photon manager, state manager, content system ----

        WebApplication _backend;

        public override void Dispose()
        {
            _backend?.DisposeAsync().AsTask().Wait();
            base.Dispose();
        }

        // The scene's content system on the stand-in backend, signed in as a seed user.
        ContentSystemManager ContentSystem()
        {
            _backend = BackendServer.Start("http://127.0.0.1:0", Path.Combine(TempDir, "server"));
            string url = _backend.Urls.First();
            var go = new GameObject("ContentSystem");
            go.SetActive(false);
            var system = go.AddComponent<ContentSystemManager>();
            Set(system, "_endpoint", url);
            Set(go.AddComponent<ContentSpaceManager>(), "_contentScenarioManager", go.AddComponent<ContentScenarioManager>());
            go.SetActive(true);
            Engine.RunFrames(1);
            system.InitReferences(new SignInTokenGetter(url, "anna@example.test", "anna-test").GetToken);
            return system;
        }

        static (PhotonMatchMaker, PhotonManager, PhotonStateManager, SynergyUserState) Session()
        {
            Engine.RealTime = true;
            new GameObject("System", typeof(UnitySystem));
            var user = new SynergyUserState();
            user.Publish();
            new SynergyBackendUserSettings().Publish();
            var matchMaker = MatchMaker();
            var photon = matchMaker.gameObject.AddComponent<PhotonManager>();
            var go = new GameObject("State", typeof(PhotonView));
            go.SetActive(false);
            go.GetComponent<PhotonView>().ViewID = 2;
            var state = go.AddComponent<PhotonStateManager>();
            Set(state, "_multiplayerManager", photon);
            go.SetActive(true);
            Connect(matchMaker);
            return (matchMaker, photon, state, user);
        }

        static T Wait<T>(Func<T> value) where T : class
        {
            Assert.True(Engine.RunUntil(() => value() != null, 600));
            return value();
        }

        // ---- sessions ----

        [Fact]
        public void Content_space_session_is_named_by_its_ids_and_the_group_jump_counts_down_into_the_next()
        {
            var system = ContentSystem();
            var (matchMaker, photon, state, _) = Session();
            var sessions = MonoSingleton<SynergyMultiplayerManager>.Instance;
            sessions.Init(matchMaker, state, photon);
            Engine.RunFrames(1);
            var storage = system.StorageManager;
            BackendFileInfo Upload(string name) => Wait(() =>
            {
                BackendFileInfo saved = null;
                storage.SaveFile(new UploadSettings(new List<string> { system.BackendContainer }, new List<string>(), new List<string> { "en" }),
                    null, null, new byte[] { 1 }, name, null, null, null, null, null, null, null, OperationPriority.High, f => saved = f, e => { }, null);
                return Wait(() => saved);
            });
            var first = Upload("first.space");
            var second = Upload("second.space");

            sessions.CreateContentSpaceSession(first);
            Assert.True(Engine.RunUntil(() => sessions.JumpState == SynergyMultiplayerManager.JumpStateEnum.Ready, 600));
            SynergyMultiplayerManager.SplitSessionId(PhotonNetwork.CurrentRoom.Name, out var sessionId, out var type, out var loadable);
            Assert.Equal(("S", first.id), (type, loadable));
            Assert.Equal(sessionId + "_A_env", sessions.ConstructSessionSpaceId(null, "env", PhotonNetwork.CurrentRoom.Name));
            SynergyMultiplayerManager.SplitSessionId("no-parts", out var none, out _, out _);
            Assert.Null(none);

            var states = new List<SynergyMultiplayerManager.JumpStateEnum>();
            sessions.OnJumpStateChanged += (now, old) => states.Add(now);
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
            ContentSystem();
            var (matchMaker, photon, state, _) = Session();
            var synced = 0;
            state.OnSynchronized += () => synced++;
            byte[] delivered = null;
            state.RemoteVideoUpdatedEvent += bytes => delivered = bytes;

            state.UpdateRemoteVideoConnection(1, new byte[] { 3 });
            Engine.RunFrames(2);
            Assert.Null(delivered);

            CreateRoom(matchMaker);
            Assert.True(Engine.RunUntil(() => synced == 1, 10));
            Assert.Equal(new byte[] { 3 }, delivered);

            var viewer = new GameObject("Viewer", typeof(PhotonView), typeof(ViewerRoot));
            viewer.GetComponent<PhotonView>().ViewID = 3;
            ContentViewerUniqueIdManager.Register("viewer-1", viewer);
            var networked = viewer.AddComponent<NetworkedViewerController>();
            var root = viewer.GetComponent<ViewerRoot>();
            root.ContentViewerSetup = new ContentViewerSetup();
            Engine.RunFrames(2);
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
            var system = ContentSystem();
            var (_, _, _, user) = Session();
            var settings = MonoSingleton<CurrentPlayerSettings>.Instance;
            Engine.RunFrames(1);
            user.UserLoginState.Set(SynergyUserState.LoginState.LoggedIn);
            var saves = 0;
            Application.LogCallback count = (text, trace, type) => { if (text == "UserDataSettings: Saving.") saves++; };
            Application.logMessageReceived += count;

            settings.SetOptOutAnalytics(true);
            settings.SetOptOutAnalytics(false);
            settings.SetOptOutAnalytics(true);
            var backendUser = _backend.Services.GetService(typeof(BackendState)) as BackendState;
            Assert.True(Engine.RunUntil(() => ((string)backendUser.Seed["users"][0]["customData"])?.Contains("\"OptedOutOfUnityAnalytics\":true") == true, 600));
            Engine.RunFrames(30);
            Application.logMessageReceived -= count;
            Assert.Equal(1, saves);
            Assert.True(SynergyStateManager.GetSingleton<SynergyBackendUserSettings>().OptedOutOfUnityAnalytics.Value);
        }

        // ---- video ----

        [Fact]
        public void Agora_joins_and_leaves_session_channels_and_remote_video_learns_of_a_sender()
        {
            var (matchMaker, photon, state, user) = Session();
            CreateRoom(matchMaker);
            user.ConnectionState.Set(SynergyUserState.NetworkState.Joined);
            var agora = MonoSingleton<AgoraConnectionManager>.Instance;
            Engine.RunFrames(2);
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
            user.ConnectionState.Set(SynergyUserState.NetworkState.Connected);
            Assert.Empty(agora.GetConnectionInformation());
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
            ContentSystem();
            var (matchMaker, photon, state, _) = Session();
            CreateRoom(matchMaker);
            new GameObject("Popups", typeof(PopupManager));
            var browsers = new GameObject("Browsers", typeof(AgoraStreamingEngine), typeof(InternetBrowserManager)).GetComponent<InternetBrowserManager>();
            var viewer = new GameObject("Viewer", typeof(PhotonView), typeof(ViewerRoot));
            viewer.GetComponent<PhotonView>().ViewID = 4;
            ContentViewerUniqueIdManager.Register("browser-1", viewer);
            var browser = viewer.AddComponent<WebBrowserViewer>();
            Wire(browser);
            browser.Setup(viewer.transform, viewer.GetComponent<ViewerRoot>(), new ContentSetup { ContentType = ContentType.WebBrowser }, out _);
            Engine.RunFrames(2);
            browsers.RegisterBrowserInstance(browser, viewer.GetComponent<ViewerRoot>());

            // As the active user's client sends it after its page title changed.
            state.GetComponent<PhotonView>().RPC("RPCSendSynchronizeBrowserData", RpcTarget.All, "browser-1", "https://a.example/", "A");
            var setup = (WebBrowserViewerSetup)browser.GetSpecificContentViewerSetup();
            Assert.Equal(("https://a.example/", "A"), (setup.Url, setup.WebPageTitle));

            var ui = new GameObject("BrowserUI", typeof(RectTransform)).AddComponent<WebBrowserUI>();
            Wire(ui);
            ui.Setup(viewer.GetComponent<ViewerRoot>(), viewer, browser);
            var page = Vuplex.WebView.CanvasWebViewPrefab.Instantiate();
            Engine.RunFrames(1);
            ui.ParseWebviewReference(page);
            page.WebView.LoadUrl("https://a.example/");
            page.WebView.LoadUrl("https://b.example/");
            Engine.RunFrames(1);
            var back = (Button)typeof(WebBrowserUI).GetField("_btnGoBack", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ui);
            var forward = (Button)typeof(WebBrowserUI).GetField("_btnGoForward", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ui);
            back.onClick.Invoke();
            Assert.Equal("https://a.example/", page.WebView.Url);
            forward.onClick.Invoke();
            Assert.Equal("https://b.example/", page.WebView.Url);
        }
    }
}
