/*
 * Colors a dropdown from a stylesheet. A CviColor sets the fill for each interaction state, and
 * the caption and placeholder text colors are either derived from that fill or chosen explicitly.
 * The code also toggles translucency and, for the Standard layout, applies the input-field corner
 * radius. ApplyStylesheet runs the base styling first and returns early on a null stylesheet. The
 * Color setter calls the parameterless ApplyStylesheet so a new color shows at once.
 */
using LeTai.Asset.TranslucentImage;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using BelvoTo.UnityUtil;

namespace Common.CVI
{
    public class StylableDropdown : StylableComponent
    {
        /// <summary>
        /// None skips all color work (fill, caption and placeholder), but translucency and corners
        /// are still applied.
        /// </summary>
        [SerializeField]
        protected CviColor _color = CviColor.White;

        /// <summary>
        /// When true, _textColor is ignored and the caption color is computed from the fill or the
        /// translucency setting.
        /// </summary>
        [SerializeField]
        protected bool _autoDetectTextColor = true;

        [SerializeField]
        protected CviColor _textColor = CviColor.Gray;

        [SerializeField]
        protected bool _autoDetectPlaceholderColor = true;

        [SerializeField]
        protected CviColor _placeholderColor = CviColor.Gray;

        [SerializeField]
        protected bool _enableTranslucency = true;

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

        public override void ApplyStylesheet(Stylesheet stylesheet)
        {
            base.ApplyStylesheet(stylesheet);

            if (stylesheet == null)
            {
                return;
            }

            if (_color != CviColor.None)
            {
                var color = GetCviColor(_color, Dropdown.captionText.color, stylesheet);

                // A red channel above 0.3 counts as a light fill, so the text shifts 0.4 darker;
                // otherwise it shifts 0.4 lighter. Example: a white fill (1,1,1) gives a caption
                // of (0.6,0.6,0.6,1).
                int colorMultiplier = color.r > .3f ? -1 : 1;
                float amount = .4f * colorMultiplier;

                // Alpha scales per state: normal is 95%, highlighted and pressed are 80%, disabled
                // is 50%, and selected stays at full.
                Dropdown.colors = new ColorBlock()
                {
                    normalColor = color.WithAlpha(color.a * 0.95f),
                    highlightedColor = color.WithAlpha(color.a * 0.8f),
                    pressedColor = color.WithAlpha(color.a * 0.8f),
                    selectedColor = color,
                    disabledColor = color.WithAlpha(color.a * 0.5f),
                    colorMultiplier = 1
                };

                if (!_autoDetectTextColor)
                {
                    Dropdown.captionText.color = GetCviColor(_textColor, Dropdown.captionText.color, stylesheet);
                }
                else
                {
                    // A translucent dropdown gets the stylesheet's White caption whatever its fill
                    // is. The fill-derived color is only used when translucency is off.
                    if (_enableTranslucency)
                    {
                        Dropdown.captionText.color = GetCviColor(CviColor.White, UnityEngine.Color.white, stylesheet);
                    }
                    else
                    {
                        Dropdown.captionText.color = new Color(color.r + amount, color.g + amount, color.b + amount, 1);
                    }
                }

                // When the placeholder is null, both branches leave it alone, so an explicit
                // placeholder color needs a placeholder to exist.
                if (!_autoDetectPlaceholderColor && Dropdown.placeholder != null)
                {
                    Dropdown.placeholder.GetComponent<TMP_Text>().color = GetCviColor(_placeholderColor, Dropdown.placeholder.GetComponent<TMP_Text>().color, stylesheet);
                }
                else
                {
                    if (Dropdown.placeholder != null)
                    {
                        // The placeholder is set to the per-channel midpoint of the fill and the
                        // caption with full alpha. It depends on the caption color assigned just
                        // above. Example: fill 1.0 and caption 0.6 give 0.8.
                        Color thisColor = Dropdown.colors.normalColor;
                        Color textColor = Dropdown.captionText.color;

                        Dropdown.placeholder.GetComponent<TMP_Text>().color = new Color(
                            (thisColor.r + textColor.r) / 2,
                            (thisColor.g + textColor.g) / 2,
                            (thisColor.b + textColor.b) / 2,
                            1
                        );
                    }
                }
            }

            if (TranslucentImage != null)
            {
                TranslucentImage.EnableTranslucency = _enableTranslucency;
            }

            if (_layout == Layout.Standard)
            {
                // Dropdowns share the input field corner radius rather than having their own.
                ApplyCornerRadius(stylesheet.InputFieldCornerRadius);
            }
        }
    }
}
