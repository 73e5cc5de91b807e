// Jobs of the session: avatars, voice, video chat and shared browser, run from the start's scene
// (lobby, a space's session joined as the UI joins it); PunDriver plays the other player.
using System;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Multiplayer.Utilities;
using Photon.Pun;
using Photon.Realtime;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.StandIn;
using VRMeetingRoom;
using Xunit;
using Synergy.Common.Multiplayer;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Common.Multiplayer;
using Agora.Rtc;
using BelvoTo.Synergy.Shared;
using BelvoTo.Synergy.Shared.WristMenu;
using BelvoTo.VRVoiceConnector;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using Modules.StreamingConnectionManager;
using Photon.Voice.Unity;
using Synergy.Modules.PopupSystem;
using Synergy.Common.Multiplayer.Avatars;
using TMPro;
using UnityEngine.UI;
using VRMeetingRoom.Avatar;

namespace App.Tests
{
    /// <summary>
    /// The other player only exists through PunDriver and the RPCs sent here. No second client
    /// runs.
    /// </summary>
    public class MultiplayerSessionTests : SceneTestBase
    {
        // A space saved to the backend, as the lobby's space creation saves it.
        static BackendFileInfo SaveSpace(ReferenceManager start, string title)
        {
            BackendFileInfo space = null;
            // The error callback throws, so a failed save shows its error instead of ending in a
            // 600-frame timeout.
            start.ContentSystemManager.ContentSaver.SaveContentSpace(new ContentSpaceSetup { Title = title, IsQuickAR = true }, null, f => space = f, null, null, e => throw new Exception(e.ToString()));
            Assert.True(Engine.RunUntil(() => space != null, 600));
            return space;
        }

        // From the lobby: a space saved and its session started, as the lobby's space list does.
        ReferenceManager InSession(Action<ReferenceManager> inLobby = null)
        {
            ReferenceManager start = StartInLobby();
            var space = SaveSpace(start, "Hall");
            // This runs before the session starts, which lets a test observe calls made while no
            // room is joined.
            inLobby?.Invoke(start);
            SynergyStateManager.GetSingleton<SynergySessionState>(true).CallbackHandler.StartExistingContentSpaceSession(space, "Review", "");
            // ">=" also accepts any load state past Loaded.
            Assert.True(Engine.RunUntil(() => ContentSpaceManager.Instance.State.LoadState.Value >= ContentSpaceManagerState.SpaceLoadState.Loaded, 1200));
            Engine.RunFrames(10);
            return start;
        }

        // The other player's client: enters the room and announces its networked player as this client's does.
        static Player SecondPlayer(PhotonMatchMaker matchMaker, string name = "Bo")
        {
            // Actor number 2. GetNetworkedPlayer("2") and OwnerId "2" elsewhere refer to this
            // actor.
            var player = PunDriver.Join(2, name);
            Engine.RunFrames(1);
            // Bo gets this client's own avatar settings, so the avatar built for Bo has a known
            // setup.
            var settings = Synergy.SynergyAppState.Avatars.AvatarSettings.SerializeToByteArray(Synergy.Common.Multiplayer.CurrentPlayerSettings.Instance.AvatarSettings);
            matchMaker.GetComponent<Synergy.Common.Multiplayer.Avatars.AvatarSettingsSynchronizer>().photonView.RPC("NewAvatarSetting", RpcTarget.All, 2, settings);
            int components = matchMaker.GetComponentsInChildren<IMatchMakerComponent>().Length;
            // Photon view IDs are actor number × 1000 + n. With three matchmaker components this
            // passes 2001–2004: one for the player and one for each component.
            matchMaker.photonView.RPC("NewPlayerJoined", RpcTarget.All, Enumerable.Range(2001, components + 1).ToArray(), player);
            // Its first pose: head at 1.7 m, the hands by it.
            Vector3 head = new Vector3(0, 1.7f, 1), hand = new Vector3(0, 1.3f, 1);
            // A reading stream (false). The values must keep the order OnPhotonSerializeView reads
            // them in: head, then two hands, each as position, rotation and 1f.
            matchMaker.GetNetworkedPlayer("2").OnPhotonSerializeView(new PhotonStream(false, new object[] { true, 0, head, Quaternion.identity, 1f, hand, Quaternion.identity, 1f, hand, Quaternion.identity, 1f }), default);
            Engine.RunFrames(5);
            return player;
        }

        [Fact]
        public void SecondPlayer_AvatarShowsNameTitleAndVoiceIndicator_AndItsSignalLightsItsBeacon()
        {
            // The cast is needed because SecondPlayer sends its RPCs through the
            // PhotonMatchMaker's views.
            var matchMaker = (PhotonMatchMaker)InSession().MatchMaker;
            SecondPlayer(matchMaker);
            var controller = matchMaker.GetNetworkedPlayer("2").GetComponentInChildren<SynergyAvatarController>(true);
            // The avatar is built some frames after the join, so the test waits for it.
            Assert.True(Engine.RunUntil(() => controller.Avatar != null, 600));
            var avatar = controller.Avatar;
            Assert.Equal("Bo", Fields.Get<TextMeshProUGUI>(avatar, "_nameField").text);
            Assert.Equal("", Fields.Get<TextMeshProUGUI>(avatar, "_titleField").text); // no title is sent
            var indicator = avatar.IconParent.GetComponentInChildren<UserVoiceIndicator2D>(true);
            var icon = Fields.Get<Image>(indicator, "_voiceSprite");
            Assert.True(Engine.RunUntil(() => icon.sprite != null, 600));
            Assert.Equal("muteAudio", icon.sprite.name); // Bo's mic is not on

            // Bo signals (holds P): Bo's beacon lights here.
            var bo = matchMaker.GetNetworkedPlayer("2");
            // RpcTarget.All includes this client, so the signal is handled here.
            bo.photonView.RPC("PlayerSignaling", RpcTarget.All, true, bo.PhotonPlayer);
            var beacon = controller.GetComponentInChildren<BelvoTo.Multiplayer.Utilities.PlayerBeacon>(true).transform.Find("Beacon");
            Assert.True(beacon.gameObject.activeSelf);
            Assert.Equal("BeaconSignaling", beacon.GetComponent<MeshRenderer>().material.name);

            // Bo sends its avatar settings again, as after changing its avatar.
            var settings = Synergy.SynergyAppState.Avatars.AvatarSettings.SerializeToByteArray(Synergy.Common.Multiplayer.CurrentPlayerSettings.Instance.AvatarSettings);
            matchMaker.GetComponent<Synergy.Common.Multiplayer.Avatars.AvatarSettingsSynchronizer>().photonView.RPC("NewAvatarSetting", RpcTarget.All, 2, settings);
            // At most one logged error is allowed. The message lists them all if there are more.
            Assert.True(Errors.Count <= 1, string.Join("\n", Errors));
        }

        [Fact]
        public void MicButton_TurnsTheMicOffAndOn_AndASecondPlayersMuteRequestMutes()
        {
            ReferenceManager start = InSession();
            var menu = UnityEngine.Object.FindObjectOfType<WristMenuFunctions>(true);
            var recorder = start.MatchMaker.LocalPlayer.GetComponentInChildren<Recorder>();
            var tooltip = Fields.Get<SynergyTooltipTrigger>(menu, "_mutetooltip");
            Assert.True(recorder.TransmitEnabled); // a session starts with the mic on

            menu.OnMicrophoneToggled();
            // The tuple checks three things at once: the recorder, the room's mic property and the
            // tooltip. When the mic is off, the tooltip offers to unmute.
            Assert.Equal((false, false, "Unmute microphone"), (recorder.TransmitEnabled, (bool)PhotonNetwork.LocalPlayer.CustomProperties[PlayerAudio.PLAYERAUDIOKEY_MICON], Fields.Get<string>(tooltip, "_toolTip")));
            menu.OnMicrophoneToggled();
            Assert.Equal((true, true, "Mute microphone"), (recorder.TransmitEnabled, (bool)PhotonNetwork.LocalPlayer.CustomProperties[PlayerAudio.PLAYERAUDIOKEY_MICON], Fields.Get<string>(tooltip, "_toolTip")));

            // Bo, a presenter, mutes this player.
            SecondPlayer((PhotonMatchMaker)start.MatchMaker);
            // The mute RPC is aimed only at this player, as another client's request would be.
            start.MultiplayerStateManager.GetComponent<PhotonView>().RPC("RPCMuteMic", PhotonNetwork.LocalPlayer, true);
            Assert.False(recorder.TransmitEnabled);
            Assert.False((bool)PhotonNetwork.LocalPlayer.CustomProperties[PlayerAudio.PLAYERAUDIOKEY_MICON]);
            // A muted player is shown an active popup.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<SynergyPopup>(), p => p.isActiveAndEnabled);
            Assert.True(Errors.Count <= 1, string.Join("\n", Errors));
        }

        [Fact]
        public void VideoChat_SecondPlayersVideoJoinsItsChannelWithAScreen_LeavingRemovesIt()
        {
            ReferenceManager start = InSession();
            var bo = SecondPlayer((PhotonMatchMaker)start.MatchMaker);
            var package = new AgoraConnectionPackage(AgoraSyncOptions.Specific, "1", "RemoteVideo", AgoraConnectionAction.Connect)
            {
                ChannelName = "video-2", SendingPlayerId = "2", SendingPlayerNickname = "Bo", AutoSubscribeToVideo = true
            };
            // Bo's client sends its video's channel to this player (twice: a known sender is joined once).
            for (int i = 0; i < 2; i++)
                start.MultiplayerStateManager.GetComponent<PhotonView>().RPC("RPCSendRemoteVideoConnectionUpdate", PhotonNetwork.LocalPlayer, CompressionUtil.Compress(package.ToJson(false)));
            // Two identical updates leave a single remote user.
            Assert.Equal(("2", "Bo", "video-2"), start.RemoteVideoManager.RemoteUsers.Select(u => (u.PlayerId, u.Nickname, u.ChannelName)).Single());
            // xUnit's Single with a value counts that value: exactly one connection to "video-2".
            Assert.Single(start.AgoraConnectionManager.GetConnectionInformation(), "video-2");
            // The screen is named after the sender's nickname.
            Assert.Equal("VideoScreen Bo", start.VideoChatScreenController.GetComponentsInChildren<VideoSurface>().Single().name);

            PunDriver.Leave(bo);
            // The frames let the leave reach the video manager, the connection and the screen,
            // which are all cleared.
            Engine.RunFrames(5);
            Assert.Empty(start.RemoteVideoManager.RemoteUsers);
            Assert.DoesNotContain("video-2", start.AgoraConnectionManager.GetConnectionInformation());
            Assert.Empty(start.VideoChatScreenController.GetComponentsInChildren<VideoSurface>());
            Assert.True(Errors.Count <= 1, string.Join("\n", Errors));
        }

        [Fact]
        public void SharedBrowser_OpenLoadTwoPagesAndGoBack_TheOtherPlayerGetsUrlTitleAndHistory()
        {
            ReferenceManager start = InSession();
            SecondPlayer((PhotonMatchMaker)start.MatchMaker);
            var pages = new System.Collections.Generic.List<(string, string)>();
            Action<PhotonView, string, RpcTarget?, Player, object[]> record = (view, name, target, player, args) =>
            {
                // Only syncs to the other players are counted. args[1] is the URL and args[2] is
                // the title.
                if (name == "RPCSendSynchronizeBrowserData" && target == RpcTarget.Others) pages.Add(((string)args[1], (string)args[2]));
            };
            PunDriver.RpcSent += record;
            try
            {
                // Opened as the content library opens its web browser entry: a new viewer in the space.
                var setup = ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateWebBrowserFileInfo());
                var root = ContentSpaceManager.Instance.ActiveContentSpace.IntroduceNewContentViewerWorldPos(setup, Vector3.forward, Quaternion.identity, null, null).SpawnedObject.GetComponent<ViewerRoot>();
                var ui = root.UIRoot.GetComponentInChildren<WebBrowserUI>(true);
                Fields.Get<Button>(ui, "_btnRequestActiveBrowser").onClick.Invoke();
                Assert.True(Engine.RunUntil(() => pages.Count == 1, 600)); // the start page
                Assert.Equal(WebBrowserViewer.WebBrowserRole.ActiveBrowsing, root.GetComponentInChildren<WebBrowserViewer>().GetBrowserRole());
                // With two players this client streams the page on the browser's channel.
                Assert.Contains(UnityEngine.Object.FindObjectOfType<InternetBrowserManager>().GetActiveChannelName(), start.AgoraConnectionManager.GetConnectionInformation());

                // Each page is awaited before the next is entered, so the order of pages is fixed.
                foreach (var url in new[] { "https://a.example/", "https://b.example/" })
                {
                    ui.GetAddressField().text = url;
                    Fields.Get<Button>(ui, "_btnGoTo").onClick.Invoke();
                    Assert.True(Engine.RunUntil(() => pages.Last().Item1 == url, 600));
                }
                // Back is enabled only once there is an earlier page, so the click waits for it.
                Assert.True(Engine.RunUntil(() => Fields.Get<Button>(ui, "_btnGoBack").interactable, 600));
                Fields.Get<Button>(ui, "_btnGoBack").onClick.Invoke();
                // Four syncs: the start page, two pages, and the one reached by going back.
                Assert.True(Engine.RunUntil(() => pages.Count == 4, 600));
            }
            finally
            {
                // RpcSent is static, so the handler is removed even when an assert fails.
                PunDriver.RpcSent -= record;
            }
            // The stand-in page's title is its URL.
            Assert.Equal(new[] { "https://portal.example/welcome/", "https://a.example/", "https://b.example/", "https://a.example/" }, pages.Select(p => p.Item1));
            Assert.All(pages, p => Assert.Equal(p.Item1, p.Item2));
            // Every viewer root after the first logs that FormattedDisplayState is published twice (ViewerRoot.Awake).
            Assert.All(Errors.Skip(1), e => Assert.StartsWith("Double registration of singleton stateholder VeltaRio.FormattedDisplayState", e));
        }

        [Fact]
        public void LaserPointerAndAttentionPing_ReachTheOtherPlayer()
        {
            ReferenceManager start = InSession();
            SecondPlayer((PhotonMatchMaker)start.MatchMaker);
            var spawned = new System.Collections.Generic.List<PhotonView>();
            Action<PhotonView, string, RpcTarget?, Player, object[]> record = (view, name, target, player, args) =>
            {
                // args[1] is the spawned object's view ID. Only spawns sent to All are counted.
                if (name == "RpcRequestSpawnObject" && target == RpcTarget.All) spawned.Add(PhotonView.Find((int)args[1]));
            };
            PunDriver.RpcSent += record;
            var menu = UnityEngine.Object.FindObjectOfType<WristMenuFunctions>(true);
            try
            {
                menu.transform.Find("LaserPointer").GetComponent<Button>().onClick.Invoke();
                Assert.True(Engine.RunUntil(() => spawned.Count == 1, 600));
                menu.transform.Find("AttentionPing").GetComponent<Button>().onClick.Invoke();
                // The counts are awaited one after the other, so spawned[0] is the beam and
                // spawned[1] the ping.
                Assert.True(Engine.RunUntil(() => spawned.Count == 2, 600));
            }
            finally
            {
                PunDriver.RpcSent -= record;
            }
            // Both are room objects of this player; the pose each sends is where it is here.
            static object SentPosition(PhotonView view)
            {
                // A writing stream (true). Its first value is the position the view would send.
                var stream = new PhotonStream(true, null);
                view.GetComponent<WorldTransformLerper>().OnPhotonSerializeView(stream, default);
                return stream.ToArray()[0];
            }
            var (beam, ping) = (spawned[0], spawned[1]);
            Assert.True(beam.IsMine && ping.IsMine);
            UnityEngine.Object.FindObjectOfType<Synergy.Common.ToolsBase.LaserPointerBase>().transform.position = new Vector3(1, 1.2f, 0.5f);
            Camera.main.transform.position = new Vector3(2, 1.7f, 3);
            // Two frames let both objects take up the new positions before they are serialized.
            Engine.RunFrames(2);
            Assert.NotNull(beam.GetComponent<BelvoTo.Synergy.Shared.Tools.LaserPointerVisuals>());
            Assert.Equal(new Vector3(1, 1.2f, 0.5f), SentPosition(beam)); // the beam follows the pointer
            // x and z come from the camera (2, 3), while the height is -1.5, not the head's 1.7.
            Assert.Equal(new Vector3(2, -1.5f, 3), SentPosition(ping)); // the ping follows the user along the floor
            Assert.True(Errors.Count <= 1, string.Join("\n", Errors));
        }

        // ---- rules the jobs rest on ----

        [Fact]
        public void SessionJump_CountsDownAndTheGroupEntersTheNextSpacesSession()
        {
            ReferenceManager start = InSession();
            var sessions = start.SynergyMultiplayer;
            // The room name is split into its parts. It is rebuilt below as sessionId + "_S_" +
            // space id.
            SynergyMultiplayerManager.SplitSessionId(PhotonNetwork.CurrentRoom.Name, out var sessionId, out var type, out _);
            Assert.Equal("S", type);
            var next = SaveSpace(start, "Lab");
            var states = new System.Collections.Generic.List<SynergyMultiplayerManager.JumpStateEnum>();
            // Every change is recorded, so a skipped or repeated jump state fails the sequence
            // check.
            sessions.OnJumpStateChanged += (now, old) => states.Add(now);

            sessions.SetNextSessionSpaceId(PhotonNetwork.CurrentRoom.Name);
            sessions.JumpToNewContentSpace(next);
            Assert.True(Engine.RunUntil(() => states.LastOrDefault() == SynergyMultiplayerManager.JumpStateEnum.Ready, 1200));
            Assert.Equal(new[]
            {
                SynergyMultiplayerManager.JumpStateEnum.Preparing, SynergyMultiplayerManager.JumpStateEnum.CountingDown,
                SynergyMultiplayerManager.JumpStateEnum.ExitingOldRoom, SynergyMultiplayerManager.JumpStateEnum.InBetween,
                SynergyMultiplayerManager.JumpStateEnum.Awaiting, SynergyMultiplayerManager.JumpStateEnum.Entering,
                SynergyMultiplayerManager.JumpStateEnum.Ready,
            }, states);
            Assert.Equal(sessionId + "_S_" + next.id, PhotonNetwork.CurrentRoom.Name);
            // After the jump the countdown is back at 0.
            Assert.Equal(0, SynergyMultiplayerManager.RemainingJumpCountDown);
            // The player's index was freed on leaving and is the lowest free slot again.
            Assert.Equal(0, BelvoTo.Multiplayer.PlayerHandling.PlayerIndexAssigner.GetIdForPlayer(PhotonNetwork.LocalPlayer));
        }

        [Fact]
        public void SessionState_CallsOutsideARoomWaitForTheSync_AndAnotherPlayersViewerStateReachesTheViewer()
        {
            var sent = new System.Collections.Generic.List<string>();
            Action<PhotonView, string, RpcTarget?, Player, object[]> record = (view, name, target, player, args) => sent.Add(name);
            PunDriver.RpcSent += record;
            ReferenceManager start;
            try
            {
                start = InSession(lobby =>
                {
                    lobby.MultiplayerStateManager.OnSynchronized += () => sent.Add("synced");
                    lobby.MultiplayerStateManager.UpdateAgoraConnection(new byte[] { 3 });
                    Engine.RunFrames(2);
                    // Outside a room nothing is sent yet, not even the connection update just
                    // made.
                    Assert.Empty(sent);
                });
            }
            finally
            {
                PunDriver.RpcSent -= record;
            }
            // The update must be sent at all (i >= 0), and before OnSynchronized. If "synced" is
            // missing, IndexOf gives -1 and the check fails.
            Assert.True(sent.IndexOf("RPCSendAgoraConnectionUpdate") is var i && i >= 0 && i < sent.IndexOf("synced"));

            // Player 2 locks the space's environment viewer: its client sends the viewer's new state.
            var root = (ViewerRoot)ContentSpaceManager.Instance.ActiveContentSpace.GetEnvironmentViewers().Single();
            var locked = ViewerState.CreateNew();
            locked.SetActiveState(ViewerState.State.Locked);
            locked.OwnerId = "2";
            // The viewer is addressed by its UniqueID with the serialized state. RpcTarget.All
            // also runs it here.
            start.MultiplayerStateManager.GetComponent<PhotonView>().RPC("RPCUpdateViewerState", RpcTarget.All, root.UniqueID, locked.ToByteArray());
            Engine.RunFrames(1);
            // Both the state and the owner are taken from the received bytes.
            Assert.Equal((ViewerState.State.Locked, "2"), (root.State.ActiveState, root.State.OwnerId));
        }
    }
}
