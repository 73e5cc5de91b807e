/*
 * Styles a button from a stylesheet. The base styling runs first; then the colour theme picks one
 * of four colour sets, which sets the selectable's colour block and the label colour. The corner
 * radius is applied only for the standard layout. Setting the theme through the property stores it
 * and then calls ApplyStylesheet.
 */
using UnityEngine;

namespace Common.CVI
{
    /// <summary>
    /// Button restyled from its colour theme, which picks one of the stylesheet's button colours.
    /// </summary>
    public class StylableButton : StylableComponent
    {
        public enum ColorTheme
        {
            Bright,
            Dark,
            Gray,
            Red
        }

        [SerializeField]
        protected ColorTheme _colorTheme = ColorTheme.Bright;

        public ColorTheme ButtonColorTheme
        {
            get => _colorTheme;
            set
            {
                // Stored before ApplyStylesheet runs, so any styling that reads _colorTheme during
                // that call sees the new value.
                _colorTheme = value;
                ApplyStylesheet();
            }
        }

        public override void ApplyStylesheet(Stylesheet stylesheet)
        {
            base.ApplyStylesheet(stylesheet);

            // The base styling still runs with a null stylesheet; only the colour and corner steps
            // are skipped.
            if (stylesheet == null)
                return;

            // Dark marks the main action of a group of buttons.
            var selectableColor = _colorTheme switch
            {
                ColorTheme.Dark => stylesheet.CallToActionButtonColor,
                ColorTheme.Gray => stylesheet.GrayButtonColor,
                ColorTheme.Red => stylesheet.DestructiveButtonColor,
                _ => stylesheet.WhiteButtonColor
            };

            // Bright, like any value not listed in the switch, uses the white button colours.
            if (Selectable != null)
                Selectable.colors = selectableColor.ColorBlock;

            if (Text != null)
                Text.color = selectableColor.TextColor;

            if (_layout == Layout.Standard)
                ApplyCornerRadius(stylesheet.ButtonCornerRadius);
        }
    }
}
