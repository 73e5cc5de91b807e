// Jobs of the start: the scene of host/Scene.cs run as the host runs it, against the
// stand-in backend.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PlayerHandling;
using Microsoft.AspNetCore.Builder;
using Photon.Pun;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;
using VRMeetingRoom;
using Xunit;

namespace App.Tests
{
    public class StartTests : SceneTestBase
    {
        [Fact]
        public void Start_LogsInReadsSettingsAndReachesTheLobby()
        {
            ReferenceManager start = StartInLobby();

            // The scene's initialisation logged its completion message.
            Assert.Contains("ReferenceManager InitSceneComponents complete", Log);
            Assert.Equal(PlatformState.Type.PC, SynergyStateManager.GetSingleton<PlatformState>(true).PlatformType.Value);
            Assert.Equal(SynergyUserState.LoginState.HasAppSettings, UserState.UserLoginState.Value);
            // The selected workspace comes from the backend's settings.
            Assert.Equal("ws-main", UserState.SelectedWorkSpace.Value.WorkspaceId);
            // Photon's game version is taken from the app settings that the sign-in delivered.
            Assert.Equal(UserState.AppSettings.Value.photonGameVersion, PhotonNetwork.GameVersion);
            Assert.Equal(ConnectionState.Connected, start.MatchMaker.State);
            Assert.Equal(SynergyUserState.NetworkState.Connected, UserState.ConnectionState.Value);
            Engine.RunFrames(30);
            Assert.Empty(Errors);
        }

        [Fact]
        public void Start_WithWrongPassword_StaysAtTheLoginPanel()
        {
            Start(password: "wrong");

            // The wrong password yields WrongUsernameOrPassword. The 30 frames after it show that
            // the login does not move on and that no Photon connection is made.
            Assert.True(Engine.RunUntil(() => UserState.LatestLoginError.Value == SynergyUserState.LoginError.WrongUsernameOrPassword, 600));
            Engine.RunFrames(30);
            Assert.Equal(SynergyUserState.LoginState.LoggedOutWithoutRefreshToken, UserState.UserLoginState.Value);
            Assert.False(PhotonNetwork.IsConnected);
        }

        [Fact]
        public void FromTheLobby_TheUserSwitchesToOfflineMode()
        {
            StartInLobby();
            UserState.CallbackHandler.UserSetFlowState(SynergyUserState.FlowState.ChangeToOfflineMode);
            // Success shows up only as the log line from the offline connect.
            Assert.True(Engine.RunUntil(() => Log.Contains("ConnectWithOfflineMode True"), 300));
        }

        // The auto-launch flag is read from the process's own command line: the host is run with a link.
        [Fact]
        public void OfflineStart_WithAnAutoLaunchLink_SkipsItWithAPopup()
        {
            string data = Path.Combine(TempDir, "host");
            Directory.CreateDirectory(Path.Combine(data, "PersistentData"));
            // The preferences file sets the offline switch to 1, so the host starts offline before
            // the link is handled.
            File.WriteAllText(Path.Combine(data, "PersistentData", "PlayerPrefs.json"), "{\"milarex_offline_mode_switch\":1}");
            // Runs the host assembly in its own process for 30 frames, with this data folder and
            // backend; the link is the last argument.
            var run = Process.Start(new ProcessStartInfo("dotnet", new[] { typeof(Host.Program).Assembly.Location, "--frames", "30", "--data", data,
                "--backend", BackendUrl, "milarex://launch?spaceId=space-demo" }) { RedirectStandardOutput = true, RedirectStandardError = true });
            // Stderr is read asynchronously while stdout is read to the end, so a full stderr pipe
            // cannot block the child while the test waits on stdout.
            var errors = run.StandardError.ReadToEndAsync();
            string output = run.StandardOutput.ReadToEnd() + errors.Result;

            Assert.Contains("Cannot perform auto launch while in offline mode", output);
            Assert.Contains("SetupPopup Auto launch is not supported in offline mode", output);
            Assert.Contains("ConnectWithOfflineMode True", output);
            // Any exception text in either stream fails the test.
            Assert.DoesNotContain("Exception:", output);
        }

        [Fact]
        public void FromTheLobby_OpenASpaceJoinItsSessionAndSpawnTheHands()
        {
            ReferenceManager start = StartInLobby();
            // The hands are spawned at the start, before any space is opened.
            Assert.True(start.HandSpawn.Initialized);
            Assert.NotNull(start.HandSpawn.avatar);
            BackendFileInfo space = null;
            start.ContentSystemManager.ContentSaver.SaveContentSpace(new ContentSpaceSetup { Title = "Hall", IsQuickAR = true }, null, f => space = f, null, null, e => throw new Exception(e.ToString()));
            Assert.True(Engine.RunUntil(() => space != null, 600));

            var session = SynergyStateManager.GetSingleton<SynergySessionState>(true);
            session.CallbackHandler.StartExistingContentSpaceSession(space, "Review", "");
            // A load state of Loaded or any later value counts.
            Assert.True(Engine.RunUntil(() => ContentSpaceManager.Instance.State.LoadState.Value >= ContentSpaceManagerState.SpaceLoadState.Loaded, 1200));

            Assert.True(session.UserInSessionState.Value);
            Assert.Equal(space.id, ContentSpaceManager.Instance.LoadedSpaceFile.id);
            Assert.Equal("Hall", ContentSpaceManager.Instance.ActiveContentSpace.Title);
            // The spawned networked player belongs to this client.
            Assert.True(Object.FindObjectOfType<NetworkedPlayer>().PhotonPlayer.IsLocal);
            Engine.RunFrames(30);
            // The backend's quick-AR environment stands in the space.
            Assert.Single(ContentSpaceManager.Instance.ActiveContentSpace.GetEnvironmentViewers());
            // Loaded hidden, the environment's collider coroutine cannot start; Unity logs it and ModelViewer counts the load finished.
            Assert.StartsWith("Coroutine couldn't be started", Assert.Single(Errors));
        }

        /// <summary>
        /// When systemMemory is false, budgetOrReserve is a fixed budget; when it is true, it is a
        /// reserve subtracted from system memory. Linux PC expects 8 GiB minus used, Android VR
        /// expects total available minus used minus 200 MiB, and iOS expects total available minus
        /// used.
        /// </summary>
        [Theory]
        [InlineData(RuntimePlatform.LinuxPlayer, PlatformState.Type.PC, 8L * 1024 * 1024 * 1024, false)]
        [InlineData(RuntimePlatform.Android, PlatformState.Type.VR, 200L * 1024 * 1024, true)]
        [InlineData(RuntimePlatform.IPhonePlayer, PlatformState.Type.iOS, 0L, true)]
        public void MemoryBudget_FollowsThePlatform(RuntimePlatform platform, PlatformState.Type type, long budgetOrReserve, bool systemMemory)
        {
            Engine.Platform = platform;
            Start(platform: type);
            Engine.RunFrames(2);

            // Counts what the manager can still hand out plus what it has already pre-allocated.
            long available = MemoryManager.AvailableForAllocation() + MemoryManager.PreAllocated;
            long used = GC.GetTotalMemory(false);
            long expected = systemMemory ? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - used - budgetOrReserve : budgetOrReserve - used;
            // Allows ±64 MiB. For example, on PC with 100 MiB used, 8092 MiB is expected and
            // anything from 8028 to 8156 MiB passes.
            Assert.InRange(available, expected - 64L * 1024 * 1024, expected + 64L * 1024 * 1024);
        }
    }
}
