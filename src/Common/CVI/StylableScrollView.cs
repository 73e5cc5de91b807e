/*
 * Colors a scroll view's scrollbar from a serialized theme and, in the standard layout, applies
 * the stylesheet's corner radius and scrollbar width. ApplyStylesheet first looks up the
 * scrollbar. It then caches the scrollbar's Image and RectTransform in fields, so later calls
 * reuse them. The Custom theme leaves all colors as authored.
 */
using Common.CVI;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.UnityUtil;

namespace Common.CVI
{
    public class StylableScrollView : StylableComponent
    {
        [SerializeField] protected ColorTheme _color = ColorTheme.Dark;

        private Scrollbar _scrollbar;
        private Image _scrollbarBackgroundImage;
        private RectTransform _scrollbarRectTransform;

        public override void ApplyStylesheet(Stylesheet stylesheet)
        {
            base.ApplyStylesheet(stylesheet);

            if (stylesheet == null) return;

            _scrollbar = GetReference(_scrollbar);
            if (_color != ColorTheme.Custom)
            {
                if (_scrollbar != null)
                {
                    // All handle states share one color: Bright uses LightGrayColor scaled by 1
                    // and Dark uses it scaled by 0.75. The track Image below uses 0.8 and 0.9.
                    _scrollbar.colors = _color switch { ColorTheme.Bright => ColorBlockFromSingleColor(stylesheet.LightGrayColor.Scale(1f)), ColorTheme.Dark => ColorBlockFromSingleColor(stylesheet.LightGrayColor.Scale(0.75f)), _ => ColorBlockFromSingleColor(stylesheet.WhiteColor), };
                }

                // The lookup runs only while the field is null, so a scrollbar without an Image
                // repeats it on every call.
                if (_scrollbar != null && _scrollbarBackgroundImage == null)
                {
                    _scrollbarBackgroundImage = _scrollbar.GetComponent<Image>();
                }

                if (_scrollbarBackgroundImage != null)
                {
                    _scrollbarBackgroundImage.color = _color switch { ColorTheme.Bright => stylesheet.LightGrayColor.Scale(0.8f), ColorTheme.Dark => stylesheet.LightGrayColor.Scale(0.9f), _ => stylesheet.WhiteColor, };
                }
            }

            if (_layout == Layout.Standard)
            {
                ApplyCornerRadius(stylesheet.ButtonCornerRadius);

                if (_scrollbar != null && _scrollbarRectTransform == null)
                {
                    _scrollbarRectTransform = _scrollbar.GetComponent<RectTransform>();
                }

                // Only the width changes, and the current height is kept.
                if (_scrollbarRectTransform != null)
                    _scrollbarRectTransform.sizeDelta = new Vector2(stylesheet.ScrollbarWidth, _scrollbarRectTransform.sizeDelta.y);
            }
        }

        /// <summary>
        /// Every state gets the same color with a multiplier of 1, so hovering or pressing causes
        /// no visible change.
        /// </summary>
        private ColorBlock ColorBlockFromSingleColor(Color color)
        {
            return new ColorBlock()
            {
                normalColor = color,
                highlightedColor = color,
                disabledColor = color,
                pressedColor = color,
                selectedColor = color,
                colorMultiplier = 1
            };
        }

        public enum ColorTheme
        {
            /// <summary>
            /// Custom skips every color change in ApplyStylesheet.
            /// </summary>
            Custom,
            Bright,
            Dark
        }
    }
}
