/*
 * A toggle whose colours follow one of several named themes, chosen separately for its on and off
 * states. Start caches isOn, and Update compares it every frame, re-applying styling when it
 * changes. ApplyStylesheet picks the theme for the current state and maps it to a SelectableColor
 * from the stylesheet. Transparent themes get their alphas raised to a small floor. The colours
 * then go to the toggle, the label and the Selectable, unless the theme is Custom. The optional
 * background panel receives the normal-state colour and a border style that matches the theme, and
 * only the Standard layout takes the stylesheet's button corner radius.
 */
using TMPro;
using LeTai.Asset.TranslucentImage;
using BelvoTo.UnityUtil;
using UnityEngine;
using UnityEngine.UI;

namespace Common.CVI
{
    public class StylableToggle : StylableComponent
    {
        /// <summary>
        /// Custom leaves the authored colours alone. The two transparent themes share the same
        /// stylesheet colours and differ only in the background panel's border.
        /// </summary>
        public enum ColorTheme
        {
            Custom,
            Standard,
            CallToAction,
            Destructive,
            Gray,
            White,
            TransparentWithBlueBorder,
            TransparentWithRedBorder
        }

        [SerializeField]
        protected StylablePanel _backgroundPanel;

        [SerializeField]
        protected ColorTheme _offColor = ColorTheme.Standard;

        [SerializeField]
        protected ColorTheme _onColor = ColorTheme.Standard;

        [SerializeField]
        private TMP_Text _label;

        [SerializeField]
        private Graphic _onGraphic;

        [SerializeField]
        private Graphic _offGraphic;

        /// <summary>
        /// The last isOn value seen, kept so Update can detect a state change without a
        /// value-changed listener.
        /// </summary>
        private bool _toggleIsOn;

        public ColorTheme OffColor
        {
            get => _offColor;
            set
            {
                _offColor = value;
                ApplyStylesheet();
            }
        }

        public ColorTheme OnColor
        {
            get => _onColor;
            set
            {
                _onColor = value;
                ApplyStylesheet();
            }
        }

        protected override void Start()
        {
            base.Start();
            // Seeding the cache before the first apply stops Update from re-applying on the very
            // next frame.
            _toggleIsOn = Toggle.isOn;
            ApplyStylesheet();
        }

        protected override void Update()
        {
            base.Update();
            if (Toggle.isOn != _toggleIsOn)
            {
                _toggleIsOn = Toggle.isOn;
                ApplyStylesheet();
            }
        }

        public override void ApplyStylesheet(Stylesheet stylesheet)
        {
            base.ApplyStylesheet(stylesheet);

            if (stylesheet == null)
                return;

            var colorTheme = Toggle.isOn ? _onColor : _offColor;

            // The on-graphic becomes the Toggle's own graphic, which the Toggle shows or hides by
            // state. The off-graphic is shown only while the toggle is off.
            if (_onGraphic != null)
                Toggle.graphic = _onGraphic;

            if (_offGraphic != null)
                _offGraphic.gameObject.SetActive(!Toggle.isOn);

            // Custom, and any value not listed, gets a fresh SelectableColor.
            var selectableColor = colorTheme switch
            {
                ColorTheme.Standard => stylesheet.StandardButtonColor,
                ColorTheme.CallToAction => stylesheet.CallToActionButtonColor,
                ColorTheme.Destructive => stylesheet.DestructiveButtonColor,
                ColorTheme.Gray => stylesheet.GrayButtonColor,
                ColorTheme.White => stylesheet.WhiteButtonColor,
                ColorTheme.TransparentWithBlueBorder => stylesheet.TransparentButtonColor,
                ColorTheme.TransparentWithRedBorder => stylesheet.TransparentButtonColor,
                _ => new SelectableColor()
            };

            // TranslucentImage.noAlpha does not seem to work, so we need to set alpha to small, but non-0 values to avoid getting
            // all the image's Texture2D replaced by it's Texture2D.blackTexture which is not easily undone.

            if (colorTheme == ColorTheme.TransparentWithBlueBorder || colorTheme == ColorTheme.TransparentWithRedBorder)
            {
                // Each alpha is raised to at least 0.01: an alpha of 0 becomes 0.01, while 0.3
                // stays 0.3. The multiplier and fade duration are copied so that only the alphas
                // change.
                selectableColor.ColorBlock = new()
                {
                    normalColor = selectableColor.ColorBlock.normalColor.WithAlpha(Mathf.Max(0.01f, selectableColor.ColorBlock.normalColor.a)),
                    highlightedColor = selectableColor.ColorBlock.highlightedColor.WithAlpha(Mathf.Max(0.01f, selectableColor.ColorBlock.highlightedColor.a)),
                    pressedColor = selectableColor.ColorBlock.pressedColor.WithAlpha(Mathf.Max(0.01f, selectableColor.ColorBlock.pressedColor.a)),
                    selectedColor = selectableColor.ColorBlock.selectedColor.WithAlpha(Mathf.Max(0.01f, selectableColor.ColorBlock.selectedColor.a)),
                    disabledColor = selectableColor.ColorBlock.disabledColor.WithAlpha(Mathf.Max(0.01f, selectableColor.ColorBlock.disabledColor.a)),
                    colorMultiplier = selectableColor.ColorBlock.colorMultiplier,
                    fadeDuration = selectableColor.ColorBlock.fadeDuration,
                };
            }

            // Custom skips these writes, so the ColorBlock and label colour set in the inspector
            // stay as they are.
            if (colorTheme != ColorTheme.Custom)
            {
                Toggle.colors = selectableColor.ColorBlock;
                if (_label != null)
                    _label.color = selectableColor.TextColor;
                Selectable.colors = selectableColor.ColorBlock;
            }

            // Background panel

            if (TranslucentImage != null)
                TranslucentImage.EnableTranslucency = false;

            if (_backgroundPanel != null)
            {
                // Each of these panel setters re-runs the panel's styling immediately, so the
                // panel is restyled several times in this block.
                _backgroundPanel.PanelColor = CviColor.Custom;
                _backgroundPanel.EnableGradient = false;
                // The colour is written straight onto the panel's image and matches the toggle's
                // normal-state colour for the current theme.
                _backgroundPanel.GetComponent<TranslucentImage>().color = selectableColor.ColorBlock.normalColor;
                // Transparent themes show a blue or red border, and every other theme uses
                // StrongFresnel.
                _backgroundPanel.BorderStyle = colorTheme switch
                {
                    ColorTheme.TransparentWithBlueBorder => TranslucentImage.EBorderStyle.BlueBorder,
                    ColorTheme.TransparentWithRedBorder => TranslucentImage.EBorderStyle.RedBorder,
                    _ => TranslucentImage.EBorderStyle.StrongFresnel
                };
            }

            // Corners

            if (_layout == Layout.Standard)
                ApplyCornerRadius(stylesheet.ButtonCornerRadius);
        }
    }
}
