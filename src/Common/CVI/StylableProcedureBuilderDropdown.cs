/*
 * Restyles a dropdown from a stylesheet by deriving all selectable-state tints from one base
 * color, setting the stylesheet font and a fixed size on every child text, turning child
 * translucent images into plain rounded panels, and giving them a black soft shadow. When the
 * stylesheet or Dropdown is missing, only the base call runs.
 */
using LeTai.TrueShadow;
using Common.CVI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.UnityUtil;

namespace Common.CVI
{
    public class StylableProcedureBuilderDropdown : StylableComponent
    {
        [SerializeField] private float _cornerRadius = 10;
        [SerializeField] private bool _addShadow = true;

        private const CviColor _backgroundColor = CviColor.Silver;
        private const CviColor _textColor = CviColor.DarkGray;
        private const float _fontSize = 48f;

        public override void ApplyStylesheet(Stylesheet stylesheet)
        {
            base.ApplyStylesheet(stylesheet);

            if (stylesheet == null)
                return;

            if (Dropdown == null)
                return;

            // The caption's current color, or gray when there is no caption, is passed beside the
            // Silver key. Each state scales this color's alpha, so with alpha 1 the normal state
            // is 0.4, highlighted and pressed are 0.8, disabled is 0.5 and selected stays 1.
            Color dropDownColor = GetCviColor(CviColor.Silver, Dropdown.captionText?.color ?? Color.gray, stylesheet);
            Dropdown.colors = new ColorBlock()
            {
                normalColor = dropDownColor.WithAlpha(dropDownColor.a * 0.4f),
                highlightedColor = dropDownColor.WithAlpha(dropDownColor.a * 0.8f),
                pressedColor = dropDownColor.WithAlpha(dropDownColor.a * 0.8f),
                selectedColor = dropDownColor,
                disabledColor = dropDownColor.WithAlpha(dropDownColor.a * 0.5f),
                colorMultiplier = 1f
            };

            // Passing true also collects texts on inactive children, so they match once they are
            // shown.
            var textList = GetComponentsInChildren<TMP_Text>(true);
            foreach(var text in textList)
            {
                text.font = stylesheet.Font;
                text.fontSize = _fontSize;
            }

            if (Dropdown.captionText != null)
                Dropdown.captionText.color = GetCviColor(CviColor.DarkGray, Dropdown.captionText?.color ?? Color.gray, stylesheet);

            var translucentImages = GetComponentsInChildren<LeTai.Asset.TranslucentImage.TranslucentImage>(true);
            foreach (var translucentImage in translucentImages)
            {
                translucentImage.EnableTranslucency = false;
                translucentImage.EnableBorder = false;
                translucentImage.CornerRadius = _cornerRadius;

                // The component's own TranslucentImage keeps its color, and every other image
                // takes the normal state color.
                if (translucentImage != TranslucentImage)
                    translucentImage.color = Dropdown.colors.normalColor;
            }

            foreach (var translucentImage in translucentImages)
            {
                TrueShadow shadow = translucentImage.gameObject.GetComponent<TrueShadow>();
                if (shadow == null)
                {
                    // Existing shadows are restyled even when _addShadow is false. Only a missing
                    // one stops the loop, and this return leaves the whole method, so the images
                    // after it are not visited.
                    if (!_addShadow)
                        return;

                    shadow = translucentImage.gameObject.AddComponent<TrueShadow>();
                }

                // These fixed values replace whatever an existing shadow had: black at 60%
                // opacity, size 16, with no offset or spread.
                shadow.Color = new Color(0f, 0f, 0f, 0.6f);
                shadow.OffsetDistance = 0f;
                shadow.Size = 16f;
                shadow.Spread = 0f;
            }
        }
    }
}
