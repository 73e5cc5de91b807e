using BelvoTo.Multiplayer.PlayerHandling;
using Photon.Pun;
using Synergy.Common.Multiplayer.Avatars;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    public class MultiplayerTests : TestBase
    {
        // A room of the local client alone, as the matchmaker would open it.
        static void JoinRoom()
        {
            PhotonNetwork.OfflineMode = true;
            Engine.RunFrames(1);
            PhotonNetwork.CreateRoom("room");
            Assert.True(Engine.RunUntil(() => PhotonNetwork.InRoom, 5));
        }

        [Fact]
        public void Avatar_settings_reach_every_avatar_copy_with_the_sender_id()
        {
            JoinRoom();
            var avatar = new GameObject("Avatar", typeof(PhotonView));
            avatar.GetComponent<PhotonView>().ViewID = 1001;
            var sync = avatar.AddComponent<AvatarSettingsSynchronizer>();
            (int id, byte[] settings) received = default;
            sync.OnAvatarSettingsReceived += (id, settings) => received = (id, settings);

            sync.SendAvatarSettingsMessage(new byte[] { 7, 8 });

            Assert.Equal(1, received.id);
            Assert.Equal(new byte[] { 7, 8 }, received.settings);
        }

        [Fact]
        public void Player_index_is_the_lowest_free_slot_and_kept_on_a_second_request()
        {
            JoinRoom();
            var player = PhotonNetwork.LocalPlayer;
            Assert.Equal(-1, PlayerIndexAssigner.GetIdForPlayer(player));

            PlayerIndexAssigner.AssignPlayerIndex(player);
            PlayerIndexAssigner.AssignPlayerIndex(player);
            Assert.Equal(0, PlayerIndexAssigner.GetIdForPlayer(player));
            Assert.Equal(-1, PlayerIndexAssigner.GetIdForPlayer(null));
        }
    }
}
