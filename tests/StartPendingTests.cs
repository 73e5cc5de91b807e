// Jobs of the start (issue 9): kept out of the test build (App.Tests.csproj) until the start's
// classes and the parts they name are in App.
using System;
using System.Collections.Generic;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using Microsoft.AspNetCore.Builder;
using Photon.Pun;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.StandIn;
using VRMeetingRoom;
using Xunit;

namespace App.Tests
{
    public class StartPendingTests : TestBase
    {
        private readonly WebApplication _backend = BackendServer.Start("http://127.0.0.1:0");
        private readonly List<string> _log = new List<string>();
        private readonly List<string> _exceptions = new List<string>();

        public StartPendingTests()
        {
            Application.logMessageReceived += OnLog;
        }

        public override void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            base.Dispose();
            _backend.StopAsync().Wait();
        }

        private void OnLog(string text, string stackTrace, LogType type)
        {
            _log.Add(text);
            if (type == LogType.Exception)
            {
                _exceptions.Add(text + "\n" + stackTrace);
            }
        }

        private ReferenceManager Start(string user = "anna@example.test")
        {
            ReferenceManager start = Host.Scene.Build(_backend.Urls.First(), PlatformState.Type.PC, user, "anna-test", "ws-main");
            Engine.RealTime = true;
            return start;
        }

        private static SynergyUserState UserState => SynergyStateManager.GetSingleton<SynergyUserState>(true);

        [Fact]
        public void Start_LogsInReadsSettingsAndReachesTheLobby()
        {
            ReferenceManager start = Start();

            Assert.True(Engine.RunUntil(() => start.MatchMaker.State == ConnectionState.Connected, 600));

            Assert.Contains("ReferenceManager InitSceneComponents complete", _log);
            Assert.NotNull(SynergyStateManager.GetSingleton<PlatformState>(true));
            Assert.Equal(SynergyUserState.LoginState.HasAppSettings, UserState.UserLoginState.Value);
            Assert.Equal("ws-main", UserState.SelectedWorkSpace.Value.WorkspaceId);
            Assert.False(string.IsNullOrEmpty(UserState.AppSettings.Value.photonGameVersion));
            Assert.Equal(UserState.AppSettings.Value.photonGameVersion, PhotonNetwork.GameVersion);
            Assert.True(PhotonNetwork.InLobby);
            Assert.Empty(_exceptions);
        }

        [Fact]
        public void Start_WithWrongPassword_StaysAtTheLoginPanel()
        {
            Host.Scene.Build(_backend.Urls.First(), PlatformState.Type.PC, "anna@example.test", "wrong", null);
            Engine.RealTime = true;

            Assert.True(Engine.RunUntil(() => UserState?.LatestLoginError.Value == SynergyUserState.LoginError.WrongUsernameOrPassword, 300));
            Assert.Equal(SynergyUserState.LoginState.LoggedOutWithoutRefreshToken, UserState.UserLoginState.Value);
        }

        [Fact]
        public void OfflineStart_GoesOfflineAndSkipsAutoLaunchWithItsPopup()
        {
            PlayerPrefs.SetInt("milarex_offline_mode_switch", 1);
            Engine.SetCommandLine(new[] { "milarex://launch?spaceId=space-demo" });

            Start();
            Engine.RunFrames(5);

            Assert.True(UserState.OfflineMode.Value);
            Assert.Equal(SynergyUserState.EAutolaunchState.Disabled, UserState.AutolaunchState.Value);
            Assert.Contains(_log, l => l.Contains("Cannot perform auto launch while in offline mode"));
        }

        [Fact]
        public void FromTheLobby_OpenASpaceJoinItsSessionAndSpawnTheHands()
        {
            ReferenceManager start = Start();
            Assert.True(Engine.RunUntil(() => start.MatchMaker.State == ConnectionState.Connected, 600));

            BackendFileInfo space = null;
            ContentSpaceManager.Instance.CreateContentSpace("Test space", null);
            ContentSpaceManager.Instance.SaveContentSpaceAsNew("Test space", saved => space = saved);
            Assert.True(Engine.RunUntil(() => space != null, 600));

            var session = SynergyStateManager.GetSingleton<SynergySessionState>(true);
            session.CallbackHandler.StartExistingContentSpaceSession(space, "Review", "");
            Assert.True(Engine.RunUntil(() => session.UserInSessionState.Value, 600));

            Assert.True(PhotonNetwork.InRoom);
            Assert.True(start.HandSpawn.Initialized);
            Assert.NotNull(start.HandSpawn.avatar);
            Assert.Empty(_exceptions);
        }

        [Theory]
        [InlineData(RuntimePlatform.LinuxPlayer, 8L * 1024 * 1024 * 1024, false)]
        [InlineData(RuntimePlatform.Android, 200L * 1024 * 1024, true)]
        [InlineData(RuntimePlatform.IPhonePlayer, 0L, true)]
        public void MemoryBudget_FollowsThePlatform(RuntimePlatform platform, long budgetOrReserve, bool systemMemory)
        {
            Engine.Platform = platform;
            Start(null);
            Engine.RunFrames(2);

            long used = GC.GetTotalMemory(false);
            long expected = systemMemory
                ? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - used - budgetOrReserve
                : budgetOrReserve - used;
            Assert.InRange(MemoryManager.AvailableForAllocation(), expected - 64L * 1024 * 1024, expected + 64L * 1024 * 1024);
        }
    }
}
