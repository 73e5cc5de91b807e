// Issue 14's jobs: the session's avatars, voice, video chat and shared browser, run from the start's scene
// (lobby, a space's session joined as the UI joins it); PunDriver plays the other player.
using System;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer.PhotonImplementation;
using Photon.Pun;
using Photon.Realtime;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.StandIn;
using VRMeetingRoom;
using Xunit;
using Synergy.Common.Multiplayer.Avatars;
using TMPro;
using UnityEngine.UI;
using VRMeetingRoom.Avatar;
using Xunit.Abstractions;

namespace App.Tests
{
    public class MultiplayerSessionTests : SceneTestBase
    {
        readonly ITestOutputHelper _out;
        public MultiplayerSessionTests(ITestOutputHelper o) => _out = o;

        // From the lobby: a space saved and its session started, as the lobby's space list does.
        ReferenceManager InSession()
        {
            ReferenceManager start = StartInLobby();
            BackendFileInfo space = null;
            start.ContentSystemManager.ContentSaver.SaveContentSpace(new ContentSpaceSetup { Title = "Hall", IsQuickAR = true }, null, f => space = f, null, null, e => throw new Exception(e.ToString()));
            Assert.True(Engine.RunUntil(() => space != null, 600));
            SynergyStateManager.GetSingleton<SynergySessionState>(true).CallbackHandler.StartExistingContentSpaceSession(space, "Review", "");
            Assert.True(Engine.RunUntil(() => ContentSpaceManager.Instance.State.LoadState.Value >= ContentSpaceManagerState.SpaceLoadState.Loaded, 1200));
            Engine.RunFrames(10);
            return start;
        }

        // The other player's client: enters the room and announces its networked player as this client's does.
        static Player SecondPlayer(PhotonMatchMaker matchMaker, string name = "Bo")
        {
            var player = PunDriver.Join(2, name);
            Engine.RunFrames(1);
            var settings = Synergy.SynergyAppState.Avatars.AvatarSettings.SerializeToByteArray(Synergy.Common.Multiplayer.CurrentPlayerSettings.Instance.AvatarSettings);
            matchMaker.GetComponent<Synergy.Common.Multiplayer.Avatars.AvatarSettingsSynchronizer>().photonView.RPC("NewAvatarSetting", RpcTarget.All, 2, settings);
            int components = matchMaker.GetComponentsInChildren<IMatchMakerComponent>().Length;
            matchMaker.photonView.RPC("NewPlayerJoined", RpcTarget.All, Enumerable.Range(2001, components + 1).ToArray(), player);
            // Its first pose: head at 1.7 m, the hands by it.
            Vector3 head = new Vector3(0, 1.7f, 1), hand = new Vector3(0, 1.3f, 1);
            matchMaker.GetNetworkedPlayer("2").OnPhotonSerializeView(new PhotonStream(false, new object[] { true, 0, head, Quaternion.identity, 1f, hand, Quaternion.identity, 1f, hand, Quaternion.identity, 1f }), default);
            Engine.RunFrames(5);
            return player;
        }

        [Fact]
        public void SecondPlayer_AvatarShowsNameTitleAndVoiceIndicator()
        {
            var matchMaker = (PhotonMatchMaker)InSession().MatchMaker;
            SecondPlayer(matchMaker);
            var controller = matchMaker.GetNetworkedPlayer("2").GetComponentInChildren<SynergyAvatarController>(true);
            Assert.True(Engine.RunUntil(() => controller.Avatar != null, 600));
            var avatar = controller.Avatar;
            Assert.Equal("Bo", Fields.Get<TextMeshProUGUI>(avatar, "_nameField").text);
            Assert.Equal("", Fields.Get<TextMeshProUGUI>(avatar, "_titleField").text); // no title is sent
            var indicator = avatar.IconParent.GetComponentInChildren<UserVoiceIndicator2D>(true);
            var icon = Fields.Get<Image>(indicator, "_voiceSprite");
            Assert.True(Engine.RunUntil(() => icon.sprite != null, 600));
            Assert.Equal("muteAudio", icon.sprite.name); // Bo's mic is not on
            Assert.Empty(Errors.Skip(1));
        }
    }
}
