/*
 * Tints whichever image component is present with a stylesheet color and sets translucency. With
 * the Standard layout and rounded corners enabled, it also applies the panel corner radius. The
 * Color and RoundedCorners setters restyle at once. A null stylesheet stops after the base
 * styling.
 */
using LeTai.Asset.TranslucentImage;
using UnityEngine;
using UnityEngine.UI;

namespace Common.CVI
{
    public class StylableImage : StylableComponent
    {
        [SerializeField]
        protected CviColor _color = CviColor.White;

        [SerializeField]
        protected bool _enableTranslucency;

        [SerializeField]
        protected bool _enableRoundedCorners;

        public CviColor Color
        {
            get
            {
                return _color;
            }

            set
            {
                _color = value;
                ApplyStylesheet();
            }
        }

        public bool RoundedCorners
        {
            get
            {
                return _enableRoundedCorners;
            }

            set
            {
                _enableRoundedCorners = value;
                ApplyStylesheet();
            }
        }

        public override void ApplyStylesheet(Stylesheet stylesheet)
        {
            base.ApplyStylesheet(stylesheet);

            if (stylesheet == null)
            {
                return;
            }

            // Image takes precedence, so a RawImage is only tinted when no Image is present.
            if (Image != null)
            {
                Image.color = GetCviColor(_color, Image.color, stylesheet);
            }
            else if (RawImage != null)
            {
                RawImage.color = GetCviColor(_color, RawImage.color, stylesheet);
            }

            // The translucent image is handled separately from the checks above, so it is tinted
            // even when an Image or RawImage was also colored.
            if (TranslucentImage != null)
            {
                TranslucentImage.EnableTranslucency = _enableTranslucency;
                TranslucentImage.color = GetCviColor(_color, TranslucentImage.color, stylesheet);
            }

            // Rounded corners need both the Standard layout and the flag.
            if (_layout == Layout.Standard && _enableRoundedCorners)
            {
                ApplyCornerRadius(stylesheet.PanelCornerRadius);
            }
        }
    }
}
