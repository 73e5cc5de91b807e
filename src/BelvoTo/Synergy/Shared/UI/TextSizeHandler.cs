/*
 * Fits a RectTransform's width to a TMP text's preferred width plus padding, never below a
 * minimum, and copies the size into a LayoutElement on the same object if present; it rescales at
 * start and whenever SetText changes the text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.Synergy.Shared.UI
{
    public class TextSizeHandler : MonoBehaviour
    {
        [SerializeField] TMP_Text _textHolder;
        LayoutElement _layoutElement;
        [SerializeField] float _padding;
        [SerializeField] float _minSize;

        protected virtual void Awake()
        {
            if (_textHolder == null)
            {
                // Falls back to a text component on this object when none is assigned.
                _textHolder = GetComponent<TMP_Text>();
            }

            _layoutElement = GetComponent<LayoutElement>();
        }

        protected virtual void Start()
        {
            Scale();
        }

        public void SetText(string newText)
        {
            // Assigned before scaling so preferredWidth measures the new string.
            _textHolder.text = newText;
            Scale();
        }

        void Scale()
        {
            var rectTransform = transform as RectTransform;
            var size = rectTransform.sizeDelta;
            size.x = Mathf.Max(_minSize, _textHolder.preferredWidth + _padding);
            rectTransform.sizeDelta = size;

            if (_layoutElement != null)
            {
                _layoutElement.preferredWidth = size.x;
                _layoutElement.preferredHeight = size.y;
            }
        }
    }
}
