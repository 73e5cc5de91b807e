// Jobs of the app layer (issue 8): deep links, command line, PIN, tips, test runner, PC navigation, keyboard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.GenericWristMenu;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Synergy.Shared.DeepLink;
using BelvoTo.Synergy.Shared.PinManager;
using BelvoTo.Synergy.Shared.TipsAndTricks;
using BelvoTo.UiKeyboard;
using BelvoTo.UnityHook;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Emulators;
using BelvoTo.XRCore.Teleport;
using Host;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Synergy.Modules.PopupSystem;
using Synergy.Common.Setup;
using Synergy.PC;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using Synergy.TestRunner;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using UnityUtil.Debugging;
using VRMeetingRoom.MRTKIntegration;
using Xunit;

namespace App.Tests
{
    public class AppLayerTests : TestBase
    {
        // The app's state holders, with stand-ins for the handlers other parts give them (login and
        // room managers): each call is recorded by name.
        public class Calls : DispatchProxy
        {
            public Func<string, object[], object> On;
            protected override object Invoke(MethodInfo method, object[] args) => On(method.Name, args);
        }

        static T Handler<T>(Func<string, object[], object> on)
        {
            var handler = DispatchProxy.Create<T, Calls>();
            ((Calls)(object)handler).On = on;
            return handler;
        }

        readonly PlatformState _platform = new PlatformState(PlatformState.Type.PC, PlatformState.SubState.Virtual, false);
        readonly SynergyUserState _user = new SynergyUserState();
        readonly SynergySessionState _session = new SynergySessionState();
        readonly List<string> _joined = new List<string>();
        WebApplication _backend;
        StorageManager _storage;

        static WorkspaceAccess Workspace(string id) => new WorkspaceAccess { OrganizationId = "org-1", WorkspaceId = id, WorkspaceDisplayName = id };

        public AppLayerTests()
        {
            new GameObject("System", typeof(UnitySystem));
            // The deep link's file log keeps the folder of the process's first test (Unity's
            // persistentDataPath never changes); it is pointed at this test's.
            typeof(DebugFileLogger).GetField("_logFilePath", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Path.Combine(Application.persistentDataPath, "log.txt"));
            _platform.Publish();
            _user.UserOrganizationInfo.Set(new UserInfo { UserAccessResponse = new UserAccessResponse
            {
                organizationAccess = new[] { new OrganizationAccess { Workspaces = new[] { Workspace("ws-main"), Workspace("ws-shared") } } }
            } });
            _user.SelectedWorkSpace.Set(Workspace("ws-shared"));
            _user.UserLoginState.Set(SynergyUserState.LoginState.HasAppSettings);
            _user.ConnectionState.Set(SynergyUserState.NetworkState.Connected);
            _user.PhotonState.Set(SynergyUserState.PhotonConnectionState.Connected);
            _user.CallbackHandler = Handler<SynergyUserState.ICallbackHandler>((name, args) =>
            {
                if (name == "UserSelectWorkSpace")
                {
                    _storage?.SetWorkspace(((WorkspaceAccess)args[0]).WorkspaceId);
                    _user.SelectedWorkSpace.Set((WorkspaceAccess)args[0]);
                }
                return null;
            });
            _session.CallbackHandler = Handler<SynergySessionState.ICallbackHandler>((name, args) =>
            {
                if (name == "StartExistingContentSpaceSession")
                {
                    _joined.Add(((BackendFileInfo)args[0]).id);
                    _user.ConnectionState.Set(SynergyUserState.NetworkState.TryingToCreate);
                    _user.UserLoadingBoxState.Set(SynergyUserState.LoadingBoxState.InsideLoadingBox);
                }
                return null;
            });
            _user.Publish();
            _session.Publish();
            PermissionManager.SetPermission(UserPermission.Author);
        }

        public override void Dispose()
        {
            // The state the scene's components published goes with them.
            foreach (var type in new[] { typeof(PlatformState), typeof(SynergyUserState), typeof(SynergySessionState), typeof(DeepLinkStateHolder),
                typeof(PinStateHolder), typeof(SpacePreviewInfoState), typeof(TipState), typeof(VrKeyboardState), typeof(NavigationInputState) })
                SynergyStateManager.GetSingleton(type, true)?.UnPublish();
            base.Dispose();
            // Off the engine's thread: the server's awaits must not wait for a frame.
            if (_backend != null) System.Threading.Tasks.Task.Run(() => _backend.DisposeAsync().AsTask()).Wait();
        }

        // The stand-in backend with the space a link or PIN names, and the client signed in to it.
        StorageManager Backend()
        {
            _backend = BackendServer.Start("http://127.0.0.1:0", Path.Combine(TempDir, "server"));
            _backend.Services.GetRequiredService<BackendState>().Files["space-demo"] = new StoredFile
            {
                Id = "space-demo", Workspace = "ws-main", OriginalFileName = "Demo.json", Extension = ".json",
                CustomMetaData = "{\"Title\":\"Demo\"}", LastModified = DateTime.UtcNow
            };
            string url = _backend.Urls.First();
            _storage = new StorageManager(url, "", new ClientInformation(1, 0, 0, "App"), new SignInTokenGetter(url, "anna@example.test", "anna-test").GetToken);
            _storage.SetWorkspace("ws-main");
            Engine.RealTime = true;
            return _storage;
        }

        // The deep link entry of the scene: the entry point, its command-line manager and the deep link manager.
        DeepLinkManager DeepLinkScene()
        {
            Engine.Frame();
            new GameObject("Camera", typeof(Camera)).tag = "MainCamera";
            UiScene.Create();
            var go = new GameObject("EntryPoint", typeof(CMDLineParamManager), typeof(DeepLinkManager), typeof(DeepLinkEntryPoint));
            go.GetComponent<DeepLinkManager>().Init(Backend());
            return go.GetComponent<DeepLinkManager>();
        }

        static void WaitFor(Func<bool> done) => Assert.True(Engine.RunUntil(done, 1200));

        [Fact]
        public void A_deep_link_selects_its_workspace_and_space_and_starts_joining()
        {
            DeepLinkScene();
            Engine.OpenDeepLink("milarex://open?workspaceid=ws-main&spaceid=space-demo");
            WaitFor(() => _joined.Count == 1);
            Assert.Equal("ws-main", _user.SelectedWorkSpace.Value.WorkspaceId);
            Assert.Equal("space-demo", SynergyStateManager.GetSingleton<DeepLinkStateHolder>().DeepLinkSpaceIdResult.Value);
            Assert.Equal(new[] { "space-demo" }, _joined);
        }

        [Fact]
        public void A_deep_link_without_both_keys_with_a_repeated_key_or_to_a_foreign_workspace_is_refused()
        {
            DeepLinkScene();
            var links = SynergyStateManager.GetSingleton<DeepLinkStateHolder>();
            Engine.OpenDeepLink("milarex://open?spaceid=space-demo");
            Engine.RunFrames(30);
            Engine.OpenDeepLink("milarex://open?workspaceid=ws-main&spaceid=a&spaceid=space-demo");
            Engine.RunFrames(30);
            Assert.Null(links.DeepLinkSpaceIdResult.Value);

            Engine.OpenDeepLink("milarex://open?workspaceid=ws-other&spaceid=space-demo");
            WaitFor(() => UnityEngine.Object.FindObjectsOfType<SynergyPopup>().Any());
            Assert.Contains("do not have access", UnityEngine.Object.FindObjectOfType<SynergyPopup>().transform.Find("Message").GetComponent<TMP_Text>().text);
            Assert.Equal("ws-shared", _user.SelectedWorkSpace.Value.WorkspaceId);
            Assert.Empty(_joined);
        }

        [Fact]
        public void Command_line_arguments_set_auto_test_and_auto_launch_and_offline_mode_turns_auto_launch_off()
        {
            DeepLinkScene();
            // The arguments as SpecialStateEntryPoint finds them on the command line (System.Environment,
            // which a test cannot set), handed to the method that takes them.
            var commandLine = UnityEngine.Object.FindObjectOfType<CMDLineParamManager>();
            commandLine.LaunchCMDLineFlow("runtest smoke", "runtest");
            WaitFor(() => _user.AutoTestMode.Value);

            var autolaunch = new List<SynergyUserState.EAutolaunchState>();
            SynergyStateManager.Subscribe(this, () => autolaunch.Add(_user.AutolaunchState.Value), _user.AutolaunchState);
            commandLine.LaunchCMDLineFlow("milarex://launch?workspaceid=ws-main&spaceid=space-demo", "milarex://");
            WaitFor(() => _joined.Count == 1 && _user.AutolaunchState.Value == SynergyUserState.EAutolaunchState.Disabled);
            Assert.Contains(SynergyUserState.EAutolaunchState.Launching, autolaunch);

            // The offline flag, read and applied as the start (ReferenceManager) does.
            PlayerPrefs.SetInt("milarex_offline_mode_switch", 1);
            var entry = new GameObject("Special", typeof(CMDLineParamManager), typeof(SpecialStateEntryPoint)).GetComponent<SpecialStateEntryPoint>();
            Assert.True(entry.CheckForOfflineMode());
            SpecialStateEntryPoint.SetupOfflineMode(_user);
            Assert.True(_user.OfflineMode.Value);
            _user.AutolaunchState.Set(SynergyUserState.EAutolaunchState.DeterminingLoginFlowType);
            commandLine.LaunchCMDLineFlow("milarex://launch?workspaceid=ws-main&spaceid=space-demo", "milarex://");
            WaitFor(() => _user.AutolaunchState.Value == SynergyUserState.EAutolaunchState.Disabled);
            Assert.Single(_joined);
        }

        [Fact]
        public void A_pin_joins_the_space_it_names_and_a_wrong_pin_is_refused()
        {
            Engine.Frame();
            var storage = Backend();
            var go = new GameObject("Pin", typeof(SpacePreviewInfoFetcher), typeof(PinManager));
            go.GetComponent<SpacePreviewInfoFetcher>().Init(storage);
            go.GetComponent<PinManager>().Init(storage);
            var pins = SynergyStateManager.GetSingleton<PinStateHolder>();

            pins.CallbackHandler.SendPin("999999");
            WaitFor(() => pins.PinResponseStatus.Value == PinResponseStatus.ReceivedInvalidResponse);
            Assert.Equal(SynergyErrorStatus.NotFound, pins.PinResponseError.Value.StatusCode);

            pins.CallbackHandler.SendPin("123456");
            WaitFor(() => pins.PinResponseStatus.Value == PinResponseStatus.ReceivedValidResponse);
            pins.CallbackHandler.JoinSpaceFromPinResponse();
            WaitFor(() => _joined.Count == 1);
            Assert.Equal("space-demo", _joined[0]);
        }

        [Fact]
        public void Tips_for_other_platforms_are_dropped_and_a_valid_one_is_shown()
        {
            _platform.UnPublish();
            new PlatformState(PlatformState.Type.VR, PlatformState.SubState.Virtual, false).Publish();
            Engine.Frame();
            var storage = Backend();
            BackendConnection.TipsAndTricksBaseEndpoint = _backend.Urls.First() + "/tips";
            ContentSpaces();
            var tips = new GameObject("Tips").AddComponent<TipsManager>();
            tips.Init(storage);
            var state = SynergyStateManager.GetSingleton<TipState>();
            // One tip shown and three more preloaded, all of them for this platform (the VR headset).
            var preloaded = Fields.Get<Stack<PreloadedTip>>(tips, "_preloadedTipsStack");
            WaitFor(() => state.Tip.Value != null && state.Image.Value != null && preloaded.Count == 3);
            Assert.All(preloaded.Select(t => t.tipData).Append(state.Tip.Value), t => Assert.Equal("tip-1", t.id));
            Assert.False(tips.IsTipIncludedOnPlatform(state.Tips.Value.tips.Single(t => t.id == "tip-2"), PlatformState.Type.VR));
            Assert.True(tips.IsTipIncludedOnPlatform(state.Tips.Value.tips.Single(t => t.id == "tip-2"), PlatformState.Type.PC));
        }

        [Fact]
        public void A_recorded_sequence_is_saved_as_json_and_played_back_into_the_input_field()
        {
            Engine.Frame();
            new GameObject("MatchMaker", typeof(PhotonMatchMaker));
            new GameObject("EventSystem", typeof(EventSystem));
            var canvas = new GameObject("Canvas", typeof(Canvas), typeof(GraphicRaycaster));
            var field = new GameObject("Field", typeof(RectTransform), typeof(Image), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            field.transform.SetParent(canvas.transform, false);
            var runner = new GameObject("Runner").AddComponent<TestSequencePlayback>();
            Engine.Frame();

            runner.StartRecording();
            foreach (var key in new[] { KeyCode.Mouse0, KeyCode.H, KeyCode.I })
            {
                StandInInput.Press(key);
                Engine.Frame();
            }
            runner.StopRecording();
            string path = Path.Combine(TempDir, "tests", "hi.json");
            runner.SaveRecording(path);
            Assert.Equal(3, JsonUtility.FromJson<InputRecording>(File.ReadAllText(path)).inputs.Count);

            bool done = false;
            runner.PlaybackSequence(path, () => done = true, 0f);
            WaitFor(() => done);
            Assert.Equal("hi", field.text);
        }

        // The scene's content space manager (its spawner and content system beside it, as in the start's scene).
        static ContentSpaceManager ContentSpaces()
        {
            var go = new GameObject("ContentSystem", typeof(ContentViewerSpawner), typeof(ContentSystemManager), typeof(ContentScenarioManager));
            go.SetActive(false);
            var spaces = go.AddComponent<ContentSpaceManager>();
            Fields.Set(spaces, "_contentScenarioManager", go.GetComponent<ContentScenarioManager>());
            go.SetActive(true);
            return spaces;
        }

        [Fact]
        public void Typed_keys_reach_the_input_field_and_autocomplete_suggests_unused_tags()
        {
            Engine.Frame();
            var keyboards = new GameObject("Keyboards").AddComponent<KeyboardManager>();
            var prefab = new GameObject("Keyboard");
            prefab.transform.SetParent(Engine.Prefabs, false);
            var keyboard = prefab.AddComponent<UiKeyboard>();
            var display = new GameObject("Display", typeof(RectTransform)).AddComponent<TMP_InputField>();
            display.transform.SetParent(prefab.transform, false);
            display.textComponent = new GameObject("Text", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            var label = new GameObject("Label", typeof(AutoCompleteLabel), typeof(TextMeshProUGUI));
            label.GetComponent<AutoCompleteLabel>().LabelText = label.GetComponent<TextMeshProUGUI>();
            label.transform.SetParent(Engine.Prefabs, false);
            foreach (var (field, value) in new (string, object)[] { ("inputDisplayField", display), ("_accentedSymbolsPopout", new GameObject("Accents")),
                ("_keyPressAudioSource", prefab.AddComponent<AudioSource>()), ("_autoCompleteLabelPrefab", label), ("_autoCOmpleteLabelParent", prefab.transform), ("_maxAutocompleteLabels", 5) })
                UiScene.Set(keyboard, field, value);
            foreach (var symbol in "hot")
            {
                var key = new GameObject(symbol.ToString(), typeof(RectTransform), typeof(Button), typeof(UiKeyboardKey)).GetComponent<UiKeyboardKey>();
                key.transform.SetParent(prefab.transform, false);
                (key.PrimarySymbol, key.AccentedSymbols) = (symbol, new List<char>());
                UiScene.Set(key, "_uiTextElement", new GameObject("Label", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
            }
            Engine.Frame();

            var typed = new GameObject("Target", typeof(RectTransform)).AddComponent<TMP_InputField>();
            var tags = new AutoCompleteTagsSorter(new List<string> { "hotdog", "hotel", "photo" });
            tags.UpdateUsedTagList(new List<string> { "hotel" });
            var open = keyboards.OpenKeyboard(prefab, new GameObject("Parent").transform, tags, text => typed.text = text, null, null, null, false, null, openWithShiftEnabled: false);
            Engine.RunFrames(3);
            foreach (var key in open.GetComponentsInChildren<UiKeyboardKey>())
            {
                ((IPointerDownHandler)key).OnPointerDown(new PointerEventData(EventSystem.current));
                ((IPointerUpHandler)key).OnPointerUp(new PointerEventData(EventSystem.current));
            }
            Engine.Frame();
            Assert.Equal("hot", typed.text);
            Assert.Equal("hot", open.EmbeddedField.text);
            Assert.Equal(new[] { "hotdog", "photo" }, open.GetComponentsInChildren<AutoCompleteLabel>().Select(l => l.LabelText.text));
        }
    }
}
