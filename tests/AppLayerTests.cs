// Jobs of the app layer, from the start's scene: test runner, keyboard.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelvoTo.UiKeyboard;
using Synergy.SynergyAppState;
using Synergy.TestRunner;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using VRMeetingRoom;
using Xunit;

namespace App.Tests
{
    public class AppLayerTests : SceneTestBase
    {
        // The test runner's recorder and player: the click lands on the app's field under the mouse.
        [Fact]
        public void A_recorded_sequence_is_saved_as_json_and_played_back_into_the_input_field()
        {
            StartInLobby();
            var runner = Object.FindObjectOfType<TestSequencePlayback>();
            var field = new GameObject("Field", typeof(RectTransform), typeof(Image), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            // The canvas's GraphicRaycaster lets the recorded click find the field under the
            // mouse.
            field.transform.SetParent(new GameObject("Canvas", typeof(Canvas), typeof(GraphicRaycaster)).transform, false);

            runner.StartRecording();
            foreach (var key in new[] { KeyCode.Mouse0, KeyCode.H, KeyCode.I })
            {
                StandInInput.Press(key);
                // Each key gets frames of its own, so the recording holds three inputs, as the
                // count below checks.
                Engine.RunFrames(2);
            }
            runner.StopRecording();
            string path = Path.Combine(TempDir, "tests", "hi.json");
            runner.SaveRecording(path);
            Assert.Equal(3, JsonUtility.FromJson<InputRecording>(File.ReadAllText(path)).inputs.Count);

            bool done = false;
            runner.PlaybackSequence(path, () => done = true, 0f);
            // Playback runs on frames, so it gets up to 1200 of them to type both letters.
            Assert.True(Engine.RunUntil(() => done, 1200));
            Assert.Equal("hi", field.text);
            Assert.Empty(Errors);
        }

        // The cancel button stops a playback: its keys are not typed and it never reports done.
        [Fact]
        public void The_cancel_button_stops_a_playback()
        {
            StartInLobby();
            var runner = Object.FindObjectOfType<TestSequencePlayback>();
            string path = Path.Combine(TempDir, "key.json");
            File.WriteAllText(path, JsonUtility.ToJson(new InputRecording { inputs = { new InputFrame { key = KeyCode.H } } }));
            bool done = false;
            runner.PlaybackSequence(path, () => done = true, 0f);
            // One frame lets the playback start before it is cancelled.
            Engine.Frame();
            Fields.Get<Button>(runner, "_cancelPlaybackBtn").onClick.Invoke();
            float end = Time.time + 3f; // the playback's own waits end within 2.2 s
            Engine.RunUntil(() => Time.time > end, 3000);
            Assert.False(done);
            Assert.DoesNotContain("[Test Runner] Pressing H", Log);
        }

        // With "runtest" on its command line the start runs in auto-test mode: a new user's intro is not started.
        [Fact]
        public void The_start_with_runtest_skips_a_new_users_intro()
        {
            // The host runs as a process of its own, so only its console output can be checked.
            string output = RunHost("--user", "anna@example.test", "--password", "anna-test", "runtest");
            // The intro flow is entered, but the user is never put into the Intro state.
            Assert.Contains("Starting intro flow", output);
            Assert.DoesNotContain("Setting UserFlowState to Intro", output);
            Assert.DoesNotContain("Exception:", output);
        }

        // The headset's keyboard, opened as a field's select opens it; then the scene's keyboard manager with tag autocomplete.
        [Fact]
        public void Typed_keys_reach_the_input_field_and_autocomplete_suggests_unused_tags()
        {
            (Engine.Platform, Engine.DeviceModel) = (RuntimePlatform.Android, "Oculus Quest 3");
            ReferenceManager start = StartInLobby(platform: PlatformState.Type.VR);
            var field = new GameObject("Field", typeof(RectTransform)).AddComponent<TMP_InputField>();
            start.Keyboard.SetKeyboardActive(true, text => field.text = text, null, field);
            Engine.RunFrames(3);
            Type(start.Keyboard.GetChildKeyboard(), "hot");
            Assert.Equal("hot", field.text);

            var tags = new AutoCompleteTagsSorter(new List<string> { "hotdog", "hotel", "photo" });
            // "hotel" is marked as used, so it must drop out of the suggestions.
            tags.UpdateUsedTagList(new List<string> { "hotel" });
            var prefab = Fields.Get<GameObject>(start.Keyboard, "_keyboardPrefab");
            UiKeyboard open = start.KeyboardManager.OpenKeyboard(prefab, null, tags, null, null, null, null, false, null, openWithShiftEnabled: false);
            Engine.RunFrames(3);
            Type(open, "hot");
            Assert.Equal("hot", open.EmbeddedField.text);
            // "photo" is suggested although "hot" is not at its start, so matching is not by
            // prefix alone.
            Assert.Equal(new[] { "hotdog", "photo" }, open.GetComponentsInChildren<AutoCompleteLabel>().Select(l => l.LabelText.text));
            Assert.Empty(Errors);
        }

        /// <summary>
        /// Presses each key through its pointer handlers, so no raycast or pointer position is
        /// involved. First throws if the keyboard has no key for a character.
        /// </summary>
        static void Type(UiKeyboard keyboard, string text)
        {
            foreach (char c in text)
            {
                var key = keyboard.GetComponentsInChildren<UiKeyboardKey>().First(k => k.PrimarySymbol == c);
                ((IPointerDownHandler)key).OnPointerDown(new PointerEventData(EventSystem.current));
                ((IPointerUpHandler)key).OnPointerUp(new PointerEventData(EventSystem.current));
            }
            // One frame after all keys, so the text can reach the field before it is read.
            Engine.Frame();
        }
    }
}
