/*
 * Holds serialized panel appearance settings and copies them onto the component's TranslucentImage
 * whenever a stylesheet is applied. Each property setter stores the new value and then calls the
 * parameterless ApplyStylesheet, so a change made from code shows at once without a separate
 * refresh. The override runs the base styling first and stops if there is no stylesheet or no
 * image. Colour and vibrancy are written only when a colour is chosen, while translucency, border,
 * gradient, width and falloff are written on every pass. The corner radius comes from the
 * stylesheet unless the layout is Custom.
 */
using LeTai.Asset.TranslucentImage;
using UnityEngine;
using UnityEngine.UI;

namespace Common.CVI
{
    public class StylablePanel : StylableComponent
    {
        [SerializeField]
        protected CviColor _panelColor = CviColor.White;
        [SerializeField]
        protected bool _enableTranslucency = true;
        [SerializeField]
        protected TranslucentImage.EBorderStyle _borderStyle;
        [SerializeField]
        protected bool _enableGradient = true;
        [SerializeField]
        protected bool _enableBorder = true;
        [SerializeField]
        protected TranslucentImage.EBorderWidth _borderWidth;
        [SerializeField]
        protected TranslucentImage.EFallOffDistance _falloffDistance;

        public CviColor PanelColor
        {
            get => _panelColor;
            set
            {
                _panelColor = value;
                ApplyStylesheet();
            }
        }

        public TranslucentImage.EBorderStyle BorderStyle
        {
            get => _borderStyle;
            set
            {
                _borderStyle = value;
                ApplyStylesheet();
            }
        }

        public TranslucentImage.EBorderWidth BorderWidth
        {
            get => _borderWidth;
            set
            {
                _borderWidth = value;
                ApplyStylesheet();
            }
        }

        public TranslucentImage.EFallOffDistance FalloffDistance
        {
            get => _falloffDistance;
            set
            {
                _falloffDistance = value;
                ApplyStylesheet();
            }
        }

        public bool EnableGradient
        {
            get => _enableGradient;
            set
            {
                _enableGradient = value;
                ApplyStylesheet();
            }
        }

        public bool EnableTranslucency
        {
            get => _enableTranslucency;
            set
            {
                _enableTranslucency = value;
                ApplyStylesheet();
            }
        }

        /// <summary>
        /// The base styling always runs, even when this override returns early.
        /// </summary>
        public override void ApplyStylesheet(Stylesheet stylesheet)
        {
            base.ApplyStylesheet(stylesheet);

            // Both the stylesheet and the image are needed, and returning here also skips the
            // corner radius.
            if (stylesheet == null || TranslucentImage == null)
                return;

            // With CviColor.None the image keeps both its current colour and its vibrancy. The
            // current colour is passed to GetCviColor along with the chosen value.
            if (_panelColor != CviColor.None)
            {
                TranslucentImage.color = GetCviColor(_panelColor, TranslucentImage.color, stylesheet);
                TranslucentImage.Vibrancy = stylesheet.TranslucencyVibrancy;
            }

            TranslucentImage.EnableTranslucency = _enableTranslucency;
            TranslucentImage.EnableBorder = _enableBorder;
            TranslucentImage.BorderStyle = _borderStyle;
            TranslucentImage.EnableGradient = _enableGradient;
            // Width and falloff are stored as enum choices, and the stylesheet turns them into the
            // values written to the image.
            TranslucentImage.BorderWidth = GetBorderWidth(stylesheet, _borderWidth);
            TranslucentImage.FalloffDistance = GetFalloffDistance(stylesheet, _falloffDistance);

            // Panels with Layout.Custom keep whatever corner radius they already have.
            if (_layout != Layout.Custom)
                ApplyCornerRadius(stylesheet.PanelCornerRadius);
        }
    }
}
