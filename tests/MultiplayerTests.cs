// Rules the session rests on, from the start's scene in the lobby: a missing room's error and the
// debounced save of the player's settings.
using BelvoTo.Multiplayer;
using Photon.Realtime;
using Synergy.Common.Multiplayer;
using UnityEngine;
using UnityEngine.StandIn;
using VRMeetingRoom;
using Xunit;

namespace App.Tests
{
    public class MultiplayerTests : SceneTestBase
    {
        [Fact]
        public void JoiningAMissingRoom_ReportsItAndStaysInTheLobby()
        {
            ReferenceManager start = StartInLobby();
            short joinError = 0;
            // 0 means no failure yet, because Photon error codes are nonzero.
            start.MatchMaker.EventJoinRoomFailed += (code, message) => joinError = code;

            start.MatchMaker.JoinRoom("Nowhere");
            Assert.True(Engine.RunUntil(() => joinError != 0, 60));
            Assert.Equal(ErrorCode.GameDoesNotExist, joinError);
            // After the failed join, the client returns to Connected rather than being left
            // disconnected.
            Assert.True(Engine.RunUntil(() => start.MatchMaker.State == ConnectionState.Connected, 60));
        }

        [Fact]
        public void PlayerSettings_SeveralQuickChanges_SaveTheCustomDataOnce()
        {
            StartInLobby();
            int saves = 0;
            // Only this exact log line is counted as a save.
            Application.LogCallback count = (text, trace, type) => { if (text == "UserDataSettings: Saving.") saves++; };
            Application.logMessageReceived += count;
            try
            {
                var settings = CurrentPlayerSettings.Instance;
                settings.SetOptOutAnalytics(true);
                settings.SetOptOutAnalytics(false);
                // Three changes in a row. Only the last one, true, should be saved.
                settings.SetOptOutAnalytics(true);
                var users = ((BackendState)Backend.Services.GetService(typeof(BackendState))).Seed["users"];
                // The check is null-safe because customData may be empty before the first save.
                Assert.True(Engine.RunUntil(() => ((string)users[0]["customData"])?.Contains("\"OptedOutOfUnityAnalytics\":true") == true, 600));
                // The extra frames give a second, late save the time to be logged and counted.
                Engine.RunFrames(30);
            }
            finally
            {
                Application.logMessageReceived -= count;
            }
            // One save for all three changes.
            Assert.Equal(1, saves);
        }
    }
}
