/*
 * A Unity ScriptableObject asset that holds the look for one target platform: color sets per
 * button style, a font, named colors, callout colors, and sizes for layout, panels, buttons, input
 * fields, translucency and scroll bars. Assets are made through the editor's create menu under
 * CVI/Stylesheet. StylesheetManager's fallback search filters on the Target field. The field
 * initializers only supply starting values for newly created assets; values saved in an asset
 * replace them. A separate serializable Margin class holds four per-side floats.
 */
using LeTai.Asset.TranslucentImage;
using Synergy;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Common.CVI
{
    /// <summary>
    /// Names the platform a stylesheet is meant for; GetStylesheet's fallback search looks for
    /// Screenspace entries first.
    /// </summary>
    public enum StylesheetTarget
    {
        Screenspace,
        VR,
        iPhone
    }

    /// <summary>
    /// The order value only positions this entry among the editor's create-menu items.
    /// </summary>
    [CreateAssetMenu(fileName = "New Stylesheet", menuName = "CVI/Stylesheet", order = 100)]
    public class Stylesheet : ScriptableObject
    {
        // General
        [Header("General")]
        public StylesheetTarget Target;

        // Buttons
        [Header("Button")]
        public SelectableColor StandardButtonColor;
        /// <summary>
        /// Each style has its own ColorBlock for the selectable's states and its own text color, so
        /// changing one style leaves the others untouched.
        /// </summary>
        public SelectableColor CallToActionButtonColor;
        public SelectableColor DestructiveButtonColor;
        public SelectableColor GrayButtonColor;
        public SelectableColor WhiteButtonColor;
        public SelectableColor TransparentButtonColor;
        public SelectableColor GrayWithBlueHighlightButtonColor;
        public SelectableColor WhiteWithBlueHighlightButtonColor;
        public SelectableColor TransparentWithBlueHighlightButtonColor;
        public SelectableColor BlackWithBlueHighlightButtonColor;
        public SelectableColor DarkGrayWithBlueHighlightButtonColor;
        public SelectableColor LightGrayButtonColor;

        // Text
        [Header("Text")]
        public TMPro.TMP_FontAsset Font;

        // Colors
        [Header("Colors")]
        public Color WhiteColor = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Colors are RGBA with each component from 0 to 1, and alpha 1 is fully opaque.
        /// </summary>
        public Color BlackColor = new Color(0f, 0f, 0f, 1f);
        public Color SilverColor = new Color(0.9f, 0.9f, 0.9f, 1f);
        public Color LightGrayColor = new Color(0.8f, 0.8f, 0.8f, 1f);
        public Color GrayColor = new Color(0.584f, 0.584f, 0.584f, 1f);
        public Color DarkGrayColor = new Color(0.38f, 0.376f, 0.376f, 1f);
        public Color BlueColor = new Color(0.039f, 0.118f, 0.98f, 1f);
        public Color RedColor = new Color(0.94f, 0.30f, 0.18f, 1f);
        public Color LighterGrayColor = new Color(0.9f, 0.9f, 0.9f, 1f);
        public Color CorrectGreen = new Color(0.05098039f, 0.7490196f, 0f, 1f);
        public Color WrongRed = new Color(1f, 0.3176471f, 0.1098039f, 1f);
        public Color SubtleSelect = new Color(0.882353f, 0.8901961f, 0.9803922f, 1f);

        // Callouts
        [Header("Callout Colors")]
        public Color WarningColor = new Color(0.87f, 0.79f, 0.13f, 1f);
        public Color ErrorColor = new Color(0.94f, 0.30f, 0.18f, 1f);

        // Layout
        [Header("Layout")]
        public float Margin = 60;
        public float Padding = 30;

        // Panel
        [Header("Panel")]
        public float PanelCornerRadius = 30;
        public float PanelBorderWidthStandard = 2.5f;
        public float PanelBorderWidthThin = 1;
        public float PanelBorderWidthThick = 5;
        public float PanelFalloffDistanceStandard = 1;
        public float PanelFalloffDistanceThin = 0.2f;

        // Button
        public float ButtonCornerRadius = 30;

        // Input fields
        [Header("Input Field")]
        public float InputFieldCornerRadius = 30;

        // Translucency
        [Header("Translucency")]
        public float TranslucencyBlur = 20;
        /// <summary>
        /// StylesheetManager.Awake copies TranslucencyBlur into the main camera's blur strength
        /// once, when the stylesheet loads; vibrancy is not applied there.
        /// </summary>
        public float TranslucencyVibrancy = 0.24f;

        // Scrollview
        [Header("Scroll View")]
        public float ScrollbarWidth = 10f;
    }

    /// <summary>
    /// Four independent per-side values, serializable so they can appear as a nested field in the
    /// inspector.
    /// </summary>
    [System.Serializable]
    public class Margin
    {
        public float Left;
        public float Right;
        public float Top;
        public float Bottom;
    }
}
