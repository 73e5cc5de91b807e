/*
 * Recolours an optional single text, a list of texts and a list of images in response to pointer
 * events. Entering applies the highlight colour, pressing applies the pressed colour, and both
 * exit and release restore the default colour. The default is taken from the single text's colour
 * each time the component is enabled. Disabling restores the default, so the next enable captures
 * that colour rather than a highlighted one.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BelvoTo.UnityUtil
{
    public class TextHoverColorChanger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IPointerUpHandler
    {
        [SerializeField]
        private List<TMP_Text> _textList = new List<TMP_Text>();

        [SerializeField]
        private List<Image> _imageColorChange = new List<Image>();

        [Header("Text component")]
        [SerializeField] private TMP_Text _text;

        [Header("Colors")]
        [SerializeField] private Color _highlightColor = Color.white;

        [SerializeField] private Color _pressedColor = Color.white;

        /// <summary>
        /// Replaced in OnEnable by the single text's colour when that text is assigned; otherwise
        /// the serialized value is used.
        /// </summary>
        [SerializeField] private Color _defaultColor = Color.white;

        private void OnEnable()
        {
            if (_text != null)
            {
                _defaultColor = _text.color;
            }
        }

        private void OnDisable()
        {
            // A null event is passed because OnPointerExit never reads its argument; this keeps a
            // disabled object from staying highlighted or pressed.
            OnPointerExit(null);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_text != null)
            {
                _text.color = _highlightColor;
            }
            foreach (TMP_Text txt in _textList)
            {
                txt.color = _highlightColor;
            }

            foreach (Image img in _imageColorChange)
            {
                img.color = _highlightColor;
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_text != null)
            {
                _text.color = _defaultColor;
            }
            foreach (TMP_Text txt in _textList)
            {
                txt.color = _defaultColor;
            }

            foreach (Image img in _imageColorChange)
            {
                img.color = _defaultColor;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_text != null)
            {
                _text.color = _pressedColor;
            }
            foreach (TMP_Text txt in _textList)
            {
                txt.color = _pressedColor;
            }

            foreach (Image img in _imageColorChange)
            {
                img.color = _pressedColor;
            }
        }

        /// <summary>
        /// Release restores the default colour, not the highlight, even while the pointer is still
        /// over the object.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            if (_text != null)
            {
                _text.color = _defaultColor;
            }
            foreach (TMP_Text txt in _textList)
            {
                txt.color = _defaultColor;
            }

            foreach (Image img in _imageColorChange)
            {
                img.color = _defaultColor;
            }
        }
    }
}
