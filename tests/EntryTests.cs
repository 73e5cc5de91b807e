// Jobs of the entry point: deep links, the command-line launch, PINs, offline mode and
// analytics, from the start's scene against the stand-in backend.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Synergy.Shared.DeepLink;
using BelvoTo.Synergy.Shared.PinManager;
using BelvoTo.Synergy.Shared.TipsAndTricks;
using Microsoft.Extensions.DependencyInjection;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace App.Tests
{
    public class EntryTests : SceneTestBase
    {
        public override void Dispose()
        {
            Host.Program.Workspace = null;
            BelvoTo.InternalBackend.Analytics.AnalyticsManager.Offline = false; // as a new process has it
            base.Dispose();
        }

        static bool SpaceLoaded(string id) => ContentSpaceManager.Instance.State.LoadState.Value >= ContentSpaceManagerState.SpaceLoadState.Loaded
            && ContentSpaceManager.Instance.LoadedSpaceFile?.id == id;

        [Fact]
        public void A_deep_link_opens_its_space_and_one_without_workspaceid_is_refused()
        {
            StartInLobby();
            Engine.OpenDeepLink("milarex://open?spaceid=space-demo");
            Engine.RunFrames(60);
            Assert.Equal(ContentSpaceManagerState.SpaceLoadState.Unloaded, ContentSpaceManager.Instance.State.LoadState.Value);

            Engine.OpenDeepLink("milarex://open?workspaceid=ws-shared&spaceid=space-demo");
            Assert.True(Engine.RunUntil(() => SpaceLoaded("space-demo"), 1200));
            Assert.Equal("Demo", ContentSpaceManager.Instance.ActiveContentSpace.Title);
        }

        [Fact]
        public void A_pin_from_the_backend_opens_its_space_and_a_wrong_pin_is_refused()
        {
            Host.Program.Workspace = "ws-shared"; // the PIN's workspace, picked at the login
            StartInLobby();
            var pins = SynergyStateManager.GetSingleton<PinStateHolder>();
            pins.CallbackHandler.SendPin("999999");
            Assert.True(Engine.RunUntil(() => pins.PinResponseStatus.Value == PinResponseStatus.ReceivedInvalidResponse, 600));

            pins.CallbackHandler.SendPin("123456");
            Assert.True(Engine.RunUntil(() => pins.PinResponseStatus.Value == PinResponseStatus.ReceivedValidResponse, 600));
            pins.CallbackHandler.JoinSpaceFromPinResponse();
            Assert.True(Engine.RunUntil(() => SpaceLoaded("space-demo"), 1200));
        }

        // Online the user opens two spaces and goes offline; the next start, with the backend gone, shows a tip
        // and lists and opens both spaces from what was kept.
        [Fact]
        public void Spaces_opened_online_are_listed_and_opened_offline_after_a_restart()
        {
            var start = StartInLobby();
            var session = SynergyStateManager.GetSingleton<SynergySessionState>(true);
            // Hall stands in the backend's environment (an index naming a model).
            var environment = start.ContentSystemManager.StorageManager.GetNewestFileInfoAsync("quick-ar-environment", OperationPriority.High);
            Assert.True(Engine.RunUntil(() => environment.IsCompleted, 600));
            var viewer = ContentViewerSetup.WrapBackendFileInfo(environment.Result.Item1);
            viewer.EnvironmentViewer = true;
            // Yard is a quick-AR space: it loads the environment the version answer names.
            foreach (var setup in new[] { new ContentSpaceSetup { Title = "Hall", EnvironmentViewers = { viewer } }, new ContentSpaceSetup { Title = "Yard", IsQuickAR = true } })
            {
                BackendFileInfo space = null;
                start.ContentSystemManager.ContentSaver.SaveContentSpace(setup, null, f => space = f, null, null, e => throw new System.Exception(e.ToString()));
                Assert.True(Engine.RunUntil(() => space != null, 600));
                session.CallbackHandler.StartExistingContentSpaceSession(space, setup.Title, "");
                Assert.True(Engine.RunUntil(() => SpaceLoaded(space.id), 1200));
                session.CallbackHandler.LeaveCurrentSpace();
                Assert.True(Engine.RunUntil(() => UserState.ConnectionState.Value == SynergyUserState.NetworkState.Connected
                    && ContentSpaceManager.Instance.State.LoadState.Value == ContentSpaceManagerState.SpaceLoadState.Unloaded, 1200));
            }
            var onlineTips = SynergyStateManager.GetSingleton<TipState>().Tips.Value.tips.Select(t => t.id).ToList();
            SpecialStateEntryPoint.Instance.EnterOfflineMode();
            Engine.RunFrames(10);

            // The restart: a new process's engine on the same folders, the backend stopped.
            System.Threading.Tasks.Task.Run(() => Backend.StopAsync()).Wait(); // off the engine thread, as in Dispose
            Engine.Reset();
            Engine.SetPaths(Path.Combine(TempDir, "Data"), Path.Combine(TempDir, "PersistentData"), Path.Combine(TempDir, "StreamingAssets"), Path.Combine(TempDir, "Cache"));
            UnPublishAll();
            BelvoTo.InternalBackend.Analytics.AnalyticsManager.DidCheckVersion = false; // a new process has checked no version
            Log.Clear();
            start = Start();
            Assert.True(Engine.RunUntil(() => start.MatchMaker.OfflineMode && UserState.ConnectionState.Value == SynergyUserState.NetworkState.Connected, 600));
            var tips = SynergyStateManager.GetSingleton<TipState>();
            Assert.True(Engine.RunUntil(() => tips.Tip.Value != null && tips.Image.Value != null, 600)); // a tip kept online
            Assert.Contains(tips.Tip.Value.id, onlineTips);
            List<BackendFileInfo> listed = null;
            ContentSpaceManager.Instance.ListAllContentSpaces(l => listed = l);
            Assert.True(Engine.RunUntil(() => listed != null, 600));
            Assert.Equal(new[] { "Hall", "Yard" }, listed.Select(f => f.MetaData.Title).OrderBy(t => t));
            foreach (var space in listed)
            {
                SynergyStateManager.GetSingleton<SynergySessionState>(true).CallbackHandler.StartExistingContentSpaceSession(space, "", "");
                Assert.True(Engine.RunUntil(() => SpaceLoaded(space.id), 1200));
                Assert.Single(ContentSpaceManager.Instance.ActiveContentSpace.GetComponentsInChildren<BelvoTo.ContentSystem.Viewers.ModelViewer>()); // the environment
                SynergyStateManager.GetSingleton<SynergySessionState>(true).CallbackHandler.LeaveCurrentSpace();
                Assert.True(Engine.RunUntil(() => Photon.Pun.PhotonNetwork.InLobby
                    && ContentSpaceManager.Instance.State.LoadState.Value == ContentSpaceManagerState.SpaceLoadState.Unloaded, 1200));
            }
            Assert.DoesNotContain(Log, l => l.StartsWith("Request URI"));

            // Offline no version check allows deleting analytics: a press that could not be sent (after 3 s idle) is
            // dropped all the same.
            new ButtonPressAnalyticsEvent("press-test", "offline-press");
            Engine.RunFrames(360);
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "AnalyticsEvents")), f => File.ReadAllText(f).Contains("offline-press"));
        }

        // Once the version check is accepted, a batch that was sent is deleted: the next batch holds only newer presses.
        [Fact]
        public void Sent_analytics_are_not_sent_again()
        {
            StartInLobby();
            var batches = Backend.Services.GetRequiredService<BackendState>().AnalyticsLogs;
            new ButtonPressAnalyticsEvent("press-test", "first");
            new ButtonPressAnalyticsEvent("press-test", "second");
            Assert.True(Engine.RunUntil(() => batches.Any(b => b.Contains("second")), 900));
            new ButtonPressAnalyticsEvent("press-test", "third");
            Assert.True(Engine.RunUntil(() => batches.Any(b => b.Contains("third")), 900));
            string last = batches.Single(b => b.Contains("third"));
            Assert.DoesNotContain("first", last);
            Assert.DoesNotContain("second", last);
        }

        [Fact]
        public void Tips_for_other_platforms_are_dropped_and_a_valid_one_is_shown()
        {
            Start(platform: PlatformState.Type.VR);
            Engine.Frame();
            var tips = Object.FindObjectOfType<TipsManager>();
            var state = SynergyStateManager.GetSingleton<TipState>();
            // One tip shown and three more preloaded, all of them for this platform (the VR headset).
            var preloaded = Fields.Get<Stack<PreloadedTip>>(tips, "_preloadedTipsStack");
            Assert.True(Engine.RunUntil(() => state.Tip.Value != null && state.Image.Value != null && preloaded.Count == 3, 1200));
            Assert.All(preloaded.Select(t => t.tipData).Append(state.Tip.Value), t => Assert.Equal("tip-1", t.id));
            Assert.False(tips.IsTipIncludedOnPlatform(state.Tips.Value.tips.Single(t => t.id == "tip-2"), PlatformState.Type.VR));
            Assert.True(tips.IsTipIncludedOnPlatform(state.Tips.Value.tips.Single(t => t.id == "tip-2"), PlatformState.Type.PC));
        }

        // The auto-launch link is read from the process's own command line: the README's start is run with it.
        [Fact]
        public void The_start_with_an_auto_launch_link_logs_in_and_opens_its_space()
        {
            string output = RunHost("--user", "anna@example.test", "--password", "anna-test", "milarex://launch?workspaceid=ws-shared&spaceid=space-demo");
            Assert.Contains("[DEEPLINK] Started space join flow", output);
            Assert.Contains("Content space loaded: Demo", output);
            Assert.DoesNotContain("Exception:", output);
        }
    }
}
