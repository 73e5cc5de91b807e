/*
 * Tests the popup manager and the stylesheet manager in a UI scene built by UiScene.Create, with a
 * PlatformState published for the whole life of each test. The constructor publishes the state,
 * Dispose unpublishes it, and OnPlatform swaps it for one of another type before the scene is
 * built. Scene runs one frame, adds a camera tagged MainCamera, then builds the scene and returns
 * its PopupManager. Shown and Buttons read the newest popup and its buttons. The tests press
 * buttons by invoking onClick and then run frames until the returned tasks complete or the popups
 * are destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using Common.CVI;
using Host;
using Synergy.Modules.PopupSystem;
using Synergy.SynergyAppState;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace App.Tests
{
    // Popups (020) and styles (017) in the scene the start builds (host UiScene).
    public class AppUiTests : TestBase
    {
        /// <summary>
        /// The default state for these tests is a PC platform with the Virtual substate; OnPlatform
        /// can replace it.
        /// </summary>
        PlatformState _platform = new PlatformState(PlatformState.Type.PC, PlatformState.SubState.Virtual, false);

        // The app always has its platform state; the stylesheet manager waits for it.
        public AppUiTests() => _platform.Publish();

        /// <summary>
        /// The state is unpublished before the base cleanup, so the next test does not find this
        /// platform state still published.
        /// </summary>
        public override void Dispose()
        {
            _platform.UnPublish();
            base.Dispose();
        }

        /// <summary>
        /// The old state is unpublished before the new one is published, so the two are never
        /// published together.
        /// </summary>
        void OnPlatform(PlatformState.Type type)
        {
            _platform.UnPublish();
            _platform = new PlatformState(type, PlatformState.SubState.Virtual, false);
            _platform.Publish();
        }

        // A first frame makes the test thread the main thread (async continuations come back to it).
        static PopupManager Scene()
        {
            Engine.Frame();
            // The camera is tagged MainCamera before UiScene.Create runs, so it already exists
            // while the scene is built.
            new GameObject("Camera", typeof(Camera)).tag = "MainCamera";
            return UiScene.Create();
        }

        /// <summary>
        /// Takes the last SynergyPopup under the popup canvas, which is the most recently called
        /// one, given the sibling order checked in the queue test.
        /// </summary>
        static SynergyPopup Shown(PopupManager manager) => manager._instantiatedPopupCanvas.GetComponentsInChildren<SynergyPopup>().Last();
        static List<Button> Buttons(SynergyPopup popup) => popup.GetComponentsInChildren<Button>().ToList();

        [Fact]
        public void A_fade_popup_shows_and_closes_after_its_time()
        {
            var manager = Scene();
            // ActiveTime is 1 second; the popup must still exist after 50 frames and be gone
            // within the next 60 frames.
            var popup = manager.CallFadePopup(new PopupSettings { Message = "Saved", ActiveTime = 1f });
            Engine.RunFrames(50);
            // Unity's overloaded comparison makes a destroyed popup equal null, which is how this
            // and the later waits see that it has closed.
            Assert.True(popup != null);
            Assert.Equal("Saved", popup.transform.Find("Message").GetComponent<TMP_Text>().text);
            Assert.Empty(Buttons(popup));
            Assert.True(Engine.RunUntil(() => popup == null, 60));
        }

        [Fact]
        public void A_request_popup_returns_the_index_of_the_pressed_button()
        {
            var manager = Scene();
            var result = manager.CallRequestPopupAsync(new RequestPopupSettings
            {
                Header = "Delete?",
                Buttons = new List<PopupButton> { new PopupButton("Cancel"), new PopupButton("Delete") }
            }, "delete");
            var popup = Shown(manager);
            var buttons = Buttons(popup);
            Assert.Equal(new[] { "Cancel", "Delete" }, buttons.Select(b => b.GetComponentInChildren<TMP_Text>().text));
            // All default (bright) buttons: the last one is drawn dark as the main action.
            Assert.Equal(StylableButton.ColorTheme.Dark, buttons[1].GetComponent<StylableButton>().ButtonColorTheme);
            // The buttons are indexed from zero, so pressing "Delete", the second button, must
            // complete the task with 1.
            buttons[1].onClick.Invoke();
            Assert.True(Engine.RunUntil(() => result.IsCompleted && popup == null, 5));
            Assert.Equal(1, result.Result);
        }

        [Fact]
        public void An_input_popup_returns_the_typed_text_or_null_on_cancel()
        {
            var manager = Scene();
            var buttons = new List<PopupButton> { new PopupButton("Cancel"), new PopupButton("Ok") };
            var typed = manager.CallInputPopupAsync("Name", "", PopupManager.MessageType.edit, buttons);
            var popup = Shown(manager);
            // One frame runs before typing so that the popup's input field is set up to receive
            // text.
            Engine.Frame();
            UIInput.Type(popup.GetComponentInChildren<TMP_InputField>(), "Room 1");
            // Index 1 is "Ok", which completes the first task with the typed text.
            Buttons(popup)[1].onClick.Invoke();
            Engine.Frame();
            // This popup has "Room 2" as its default text, yet Cancel (index 0) must give null
            // rather than that default.
            var cancelled = manager.CallInputPopupAsync("Name", "Room 2", PopupManager.MessageType.edit, buttons);
            Buttons(Shown(manager))[0].onClick.Invoke();
            Assert.True(Engine.RunUntil(() => typed.IsCompleted && cancelled.IsCompleted, 5));
            Assert.Equal("Room 1", typed.Result);
            Assert.Null(cancelled.Result);
        }

        [Fact]
        public void Popups_queue_in_the_order_they_were_called()
        {
            var manager = Scene();
            var first = manager.CallFadePopup(new PopupSettings { Message = "1", ActiveTime = 1f });
            var second = manager.CallFadePopup(new PopupSettings { Message = "2", ActiveTime = 2f });
            // Both popups share one parent, and the popup called first gets the lower sibling
            // index.
            Assert.Same(first.transform.parent, second.transform.parent);
            Assert.True(first.transform.GetSiblingIndex() < second.transform.GetSiblingIndex());
            Assert.True(Engine.RunUntil(() => first == null, 90));
            Assert.True(second != null);
            // Once the first popup is destroyed, the second moves up to sibling index 0.
            Assert.Equal(0, second.transform.GetSiblingIndex());
        }

        [Fact]
        public void The_stylesheet_follows_the_platform_and_a_button_takes_its_themes_colours()
        {
            // VR is published before the scene is built, so the stylesheet manager finds VR when
            // it starts.
            OnPlatform(PlatformState.Type.VR);
            Scene();
            // The current stylesheet is set a few frames after startup, so the test polls for up
            // to 5 frames.
            Assert.True(Engine.RunUntil(() => StylesheetManager.Instance.Current != null, 5));
            var sheet = StylesheetManager.Instance.Current;
            Assert.Same(StylesheetManager.Instance.Vr, sheet);

            var colours = ColorBlock.defaultColorBlock;
            colours.normalColor = sheet.BlueColor;
            sheet.CallToActionButtonColor = new SelectableColor { ColorBlock = colours, TextColor = sheet.WhiteColor };
            var go = new GameObject("Save", typeof(RectTransform), typeof(Button), typeof(StylableButton));
            var label = new GameObject("Label", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            label.transform.SetParent(go.transform, false);
            // Switching the theme to Dark applies the sheet's CallToActionButtonColor right away,
            // with a blue normal colour and white label text.
            go.GetComponent<StylableButton>().ButtonColorTheme = StylableButton.ColorTheme.Dark;
            Assert.Equal(sheet.BlueColor, go.GetComponent<Button>().colors.normalColor);
            Assert.Equal(sheet.WhiteColor, label.color);
        }

        [Fact]
        public void A_platform_without_its_own_stylesheet_gets_the_screenspace_one()
        {
            OnPlatform(PlatformState.Type.VR);
            Engine.Frame();
            new GameObject("Camera", typeof(Camera)).tag = "MainCamera";
            var go = new GameObject("Stylesheets");
            // The object stays inactive while the component is added, because Unity defers Awake
            // and OnEnable on an inactive object; Screenspace is therefore set before the manager
            // first runs.
            go.SetActive(false);
            var manager = go.AddComponent<StylesheetManager>();
            manager.Screenspace = ScriptableObject.CreateInstance<Stylesheet>();
            go.SetActive(true);
            Assert.True(Engine.RunUntil(() => manager.Current != null, 5));
            // No VR sheet is assigned here, so the manager falls back to its Screenspace sheet.
            Assert.Same(manager.Screenspace, manager.Current);
        }
    }
}
