// The scene's UI systems as the scene and its prefabs hold them: the stylesheets (also in Resources,
// where StylableComponent looks before the manager has chosen) and the popup manager with its popups.
using System.Collections.Generic;
using System.Reflection;
using Common.CVI;
using Synergy.Modules.PopupSystem;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Builds the scene's stylesheet manager and popup manager in code, with the prefab hierarchies
    /// their serialized fields expect.
    /// </summary>
    public static class UiScene
    {
        /// <summary>
        /// The EventSystem is made first so the popups' buttons can receive input. The stylesheets
        /// are built before the popups, whose buttons carry StylableButton.
        /// </summary>
        public static PopupManager Create()
        {
            if (EventSystem.current == null) new GameObject("EventSystem", typeof(EventSystem));

            var styles = new GameObject("Stylesheets");
            // Components added to an inactive object do not run Awake until it is activated. The
            // manager therefore first wakes with all three stylesheets already set.
            styles.SetActive(false);
            var stylesheets = styles.AddComponent<StylesheetManager>();
            stylesheets.Vr = Stylesheet(StylesheetTarget.VR);
            stylesheets.Screenspace = Stylesheet(StylesheetTarget.Screenspace);
            stylesheets.iPhone = Stylesheet(StylesheetTarget.iPhone);
            styles.SetActive(true);

            var popups = new GameObject("Popups");
            // Kept inactive for the same reason, so PopupManager wakes only after every prefab
            // field is filled.
            popups.SetActive(false);
            var manager = popups.AddComponent<PopupManager>();
            Set(manager, "_popupCanvasPrefab", Prefab("PopupCanvas", typeof(PopupCanvas)).gameObject);
            Set(manager, "_blockingBackground", Prefab("BlockingBackground", typeof(Image)).gameObject);
            // The two fade fields share the Fade type and the two progress fields share the
            // Progress type. Each field still gets its own prefab object, so two "FadePopup" and
            // two "ProgressPopup" objects exist.
            foreach (var (field, type) in new[] { ("_fadePopupPrefab", SynergyPopup.SynergyPopupType.Fade),
                ("_fadePopupButtonsPrefab", SynergyPopup.SynergyPopupType.Fade), ("_requestPopupPrefab", SynergyPopup.SynergyPopupType.Request),
                ("_inputPopupPrefab", SynergyPopup.SynergyPopupType.Input), ("_progressPopupPrefab", SynergyPopup.SynergyPopupType.Progress),
                ("_progressPopupFloatingPrefab", SynergyPopup.SynergyPopupType.Progress), ("_graphicsPopupPrefab", SynergyPopup.SynergyPopupType.Graphics) })
                Set(manager, field, Popup(type));
            popups.SetActive(true);
            return manager;
        }

        // A stylesheet asset: every button colour set, as a serialized asset has them.
        static Stylesheet Stylesheet(StylesheetTarget target)
        {
            var sheet = ScriptableObject.CreateInstance<Stylesheet>();
            sheet.Target = target;
            // Only public fields of type SelectableColor get the default ColorBlock. Other fields
            // keep their CreateInstance defaults.
            foreach (var f in typeof(Stylesheet).GetFields())
                if (f.FieldType == typeof(SelectableColor))
                    f.SetValue(sheet, new SelectableColor { ColorBlock = ColorBlock.defaultColorBlock });
            // Registered under "Stylesheets/" plus the target's name, for example
            // "Stylesheets/Screenspace".
            Engine.RegisterResource("Stylesheets/" + target, sheet);
            return sheet;
        }

        // One popup layout for every type: header, message, graphic, input field, spinner and three buttons.
        static SynergyPopup Popup(SynergyPopup.SynergyPopupType type)
        {
            var popup = (SynergyPopup)Prefab(type + "Popup", typeof(SynergyPopup));
            var input = (TMP_InputField)Child(popup, "Input", typeof(TMP_InputField));
            // The input field's text child is wired in so the field has a text component to draw
            // into.
            input.textComponent = (TMP_Text)Child(input, "Text", typeof(TextMeshProUGUI));
            var buttons = new List<Button>();
            for (int i = 0; i < 3; i++)
            {
                // StylableButton goes on the same object as the Button, and Child returns the
                // Button because it is listed first.
                var button = (Button)Child(popup, "Button" + i, typeof(Button), typeof(StylableButton));
                Child(button, "Label", typeof(TextMeshProUGUI));
                buttons.Add(button);
            }
            Set(popup, "_popupType", type);
            Set(popup, "_backdrop", Child(popup, "Backdrop", typeof(RectTransform)).gameObject);
            Set(popup, "_header", Child(popup, "Header", typeof(TextMeshProUGUI)));
            Set(popup, "_message", Child(popup, "Message", typeof(TextMeshProUGUI)));
            Set(popup, "_graphic", Child(popup, "Graphic", typeof(Image)));
            Set(popup, "_spinner", Child(popup, "Spinner", typeof(RectTransform)));
            Set(popup, "_inputField", input);
            // The list keeps the order Button0, Button1, Button2.
            Set(popup, "_popupBtns", buttons);
            return popup;
        }

        static Component Prefab(string name, System.Type type)
        {
            // Parented first: a prefab's components never wake.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(Engine.Prefabs, false);
            return go.AddComponent(type);
        }

        /// <summary>
        /// At least one type must be passed: the component of the first type is returned.
        /// </summary>
        static Component Child(Component parent, string name, params System.Type[] types)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            foreach (var t in types) go.AddComponent(t);
            return go.GetComponent(types[0]);
        }

        // Sets a scene-set ([SerializeField] private) field, as the scene's serialized data does.
        public static void Set(object target, string field, object value)
        {
            // The base types are walked because Type.GetField with NonPublic does not return
            // private fields declared on a base class.
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) { f.SetValue(target, value); return; }
            }
            // A misspelled field name fails here, when the scene is built, instead of leaving the
            // field unset.
            throw new System.MissingFieldException(target.GetType().Name, field);
        }
    }
}
