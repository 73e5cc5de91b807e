/*
 * Gives a text a chosen font style and stylesheet color while this object is enabled, then
 * restores the text's earlier color and style when it is disabled.
 */
using Common.CVI;
using TMPro;
using UnityEngine;

namespace Common.CVI
{
    public class StyleTextOnOpen : MonoBehaviour
    {
        [SerializeField] private TMP_Text _textToStyle;
        [SerializeField] private FontStyles _style;
        [SerializeField] private StylableComponent.CviColor _textColor;

        Color _originalColor;
        FontStyles _originalFontStyle;
        bool _started;

        /// <summary>
        /// Unity calls OnEnable before Start on first activation. The _started flag therefore keeps
        /// SetText and OnDisable idle until the original look has been captured here.
        /// </summary>
        private void Start()
        {
            _originalColor = _textToStyle.color;
            _originalFontStyle = _textToStyle.fontStyle;
            _started = true;
            SetText();
        }

        private void OnEnable()
        {
            SetText();
        }

        private void SetText()
        {
            if (_started)
            {
                _textToStyle.color = StylableComponent.GetCviColor(_textColor);
                _textToStyle.fontStyle = _style;
            }
        }

        private void OnDisable()
        {
            if (_started)
            {
                // Restores the values captured in Start, which overwrites any changes made to the
                // text while it was enabled.
                _textToStyle.color = _originalColor;
                _textToStyle.fontStyle = _originalFontStyle;
            }
        }
    }
}
