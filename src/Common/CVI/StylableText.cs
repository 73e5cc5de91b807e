/*
 * Applies a stylesheet color key to a text element and, in the standard layout, the stylesheet
 * font.
 */
using TMPro;
using Common.CVI;
using UnityEngine;
using UnityEngine.UI;

namespace Common.CVI
{
    public class StylableText : StylableComponent
    {
        [SerializeField] protected CviColor _textColor = CviColor.White;

        public CviColor TextColor
        {
            get { return _textColor; }

            set 
            { 
                // Reapplies styling at once through the parameterless overload, so the new color
                // appears without waiting for another stylesheet pass.
                _textColor = value;
                ApplyStylesheet();
            }
        }

        public override void ApplyStylesheet(Stylesheet stylesheet)
        {
            base.ApplyStylesheet(stylesheet);

            if (stylesheet == null) return;

            // Custom leaves the text's color as authored.
            if (_textColor != CviColor.Custom && Text != null)
            {
                Text.color = GetCviColor(_textColor, Text.color, stylesheet);
            }

            if (_layout == Layout.Standard && Text != null)
            {
                Text.font = stylesheet.Font;
            }
        }
    }
}
