// Jobs of the app layer (issue 8): test runner, PC navigation, keyboard.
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
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.UiKeyboard;
using BelvoTo.UnityHook;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Emulators;
using BelvoTo.XRCore.Teleport;
using Host;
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

        public AppLayerTests()
        {
            new GameObject("System", typeof(UnitySystem));
            _platform.Publish();
            _user.UserLoginState.Set(SynergyUserState.LoginState.HasAppSettings);
            _user.ConnectionState.Set(SynergyUserState.NetworkState.Connected);
            _user.PhotonState.Set(SynergyUserState.PhotonConnectionState.Connected);
            _user.CallbackHandler = Handler<SynergyUserState.ICallbackHandler>((name, args) => null);
            _session.CallbackHandler = Handler<SynergySessionState.ICallbackHandler>((name, args) => null);
            _user.Publish();
            _session.Publish();
            PermissionManager.SetPermission(UserPermission.Author);
        }

        public override void Dispose()
        {
            // The state the scene's components published goes with them.
            foreach (var type in new[] { typeof(PlatformState), typeof(SynergyUserState), typeof(SynergySessionState), typeof(VrKeyboardState), typeof(NavigationInputState) })
                SynergyStateManager.GetSingleton(type, true)?.UnPublish();
            base.Dispose();
        }

        static void WaitFor(Func<bool> done) => Assert.True(Engine.RunUntil(done, 1200));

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
