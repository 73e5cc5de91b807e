// The on-screen keyboard of the headset scene (Unity's part: scenes and prefabs are not in the sources): the
// keyboard manager with the parent of detached keyboards, and, as the VR platform's setup object, the VR
// keyboard with its keyboard prefab (also the shared browser's): the display field, the letter keys, space,
// backspace and OK, the accent popout and the autocomplete labels.
using System.Collections.Generic;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.UiKeyboard;
using Synergy.Common.Setup;
using Synergy.SynergyAppState;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRMeetingRoom.UI.Keyboard;

namespace Host
{
    public static partial class Scene
    {
        /// <summary>
        /// Builds the keyboard objects only in the VR scene, and needs scene.Root to already hold a
        /// child named "Platform" with a PlatformSpecificSetup and the viewer root's
        /// _webBrowserViewerPrefab to be set already, since both are read here.
        /// </summary>
        static partial void KeyboardParts(ScenePart scene)
        {
            // On any other platform no keyboard manager, setup object or keyboard is added.
            if (scene.Platform != PlatformState.Type.VR)
            {
                return;
            }
            var manager = Add(scene.Root, "Keyboards", typeof(KeyboardManager)).GetComponent<KeyboardManager>();
            Set(manager, "_detachedKeyboardParent", Add(manager.transform, "DetachedKeyboards"));
            var setup = Add(scene.Root, "VRSetup");
            // The VR setup object becomes the only entry of the platform setup's _setupObjects,
            // replacing whatever array that field held.
            Set(scene.Root.Find("Platform").GetComponent<PlatformSpecificSetup>(), "_setupObjects", new[] { setup });
            var vrKeyboard = Add(setup.transform, "VRKeyboard", typeof(VRKeyboard)).GetComponent<VRKeyboard>();
            // One keyboard prefab serves all three VR keyboard fields and the browser viewer, so a
            // change to it reaches every one of them.
            var prefab = KeyboardPrefab();
            Set(vrKeyboard, "_VRKeyboardOffset", Add(vrKeyboard.transform, "Offset").transform);
            foreach (var field in new[] { "_keyboardPrefab", "_noInputFieldKeyboard", "_tagCollectionKeyboard" })
            {
                Set(vrKeyboard, field, prefab);
            }
            Set(vrKeyboard, "_keyboardManager", manager);
            // The shared browser's viewer opens the same keyboard when a page's field takes focus.
            var viewerRoot = scene.ViewerRoot.GetComponent<ViewerRoot>();
            // The browser viewer prefab is read off the viewer root by reflection and given the
            // same keyboard prefab.
            Set(Field(viewerRoot, "_webBrowserViewerPrefab").GetValue(viewerRoot), "_keyboardPrefab", prefab);
        }

        static GameObject KeyboardPrefab()
        {
            // The AudioSource on the keyboard's own object becomes its key-press sound source
            // below.
            var keyboard = Prefab("UiKeyboard", typeof(RectTransform), typeof(UiKeyboard), typeof(AudioSource)).GetComponent<UiKeyboard>();
            var display = Add(keyboard.transform, "Display", typeof(RectTransform), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            // The display field draws its text into this child, so typed text has somewhere to
            // show.
            display.textComponent = Add(display.transform, "Text", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            Set(keyboard, "inputDisplayField", display);
            Set(keyboard, "_keyPressAudioSource", keyboard.GetComponent<AudioSource>());
            Set(keyboard, "_accentedSymbolsPopout", Add(keyboard.transform, "Accents"));
            var label = Prefab("AutoCompleteLabel", typeof(AutoCompleteLabel), typeof(TextMeshProUGUI)).GetComponent<AutoCompleteLabel>();
            label.LabelText = label.GetComponent<TextMeshProUGUI>();
            Set(keyboard, "_autoCompleteLabelPrefab", label.gameObject);
            Set(keyboard, "_autoCOmpleteLabelParent", Add(keyboard.transform, "AutoComplete").transform);
            // At most 5 autocomplete labels are made under the AutoComplete parent.
            Set(keyboard, "_maxAutocompleteLabels", 5);
            // One key per lowercase letter, 26 in all, each named after its letter; for 'q' the
            // primary symbol is 'q' and the ModOne symbol is 'Q'.
            foreach (char symbol in "abcdefghijklmnopqrstuvwxyz")
            {
                var key = Key(keyboard.transform, symbol.ToString());
                (key.PrimarySymbol, key.ModOneSymbol) = (symbol, char.ToUpperInvariant(symbol));
            }
            // Special keys are named after their enum value (for example "space") and marked
            // special so they act by kind rather than by symbol.
            foreach (var special in new[] { SpecialKeys.space, SpecialKeys.backspace, SpecialKeys.ok })
            {
                var key = Key(keyboard.transform, special.ToString());
                (key.isSpecialKey, key.specialKey) = (true, special);
            }
            return keyboard.gameObject;
        }

        static UiKeyboardKey Key(Transform keyboard, string name)
        {
            // Each key's accent lists start empty rather than null, so keys with no accents still
            // have lists to read.
            var key = Add(keyboard, name, typeof(RectTransform), typeof(Button), typeof(UiKeyboardKey)).GetComponent<UiKeyboardKey>();
            (key.AccentedSymbols, key.ModTwoAccentedSymbols) = (new List<char>(), new List<char>());
            Set(key, "_uiTextElement", Add(key.transform, "Label", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
            return key;
        }
    }
}
