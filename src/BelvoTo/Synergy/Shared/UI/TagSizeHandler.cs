/*
 * Keeps a tag's width fitted to its button text: width is the text's preferred width plus padding,
 * never below the minimum, and is copied with the current height into an optional LayoutElement,
 * after which the nearest LayoutAutoSizeHandler on this object or an ancestor is told to resize.
 * Scaling runs at start, on every value change the tag button raises, and on inspector edits;
 * enabling or disabling only notifies the parent handler.
 */
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.ContentSystem.Tags;

namespace BelvoTo.Synergy.Shared.UI
{
    public class TagSizeHandler : MonoBehaviour
    {
        [SerializeField]
        TagButton _tagButton;

        [SerializeField]
        LayoutElement _layoutElement;

        [SerializeField]
        float _padding;

        [SerializeField]
        float _minSize;

        protected virtual void Awake()
        {
            if (_tagButton == null)
            {
                return;
            }

            // Paired with the unsubscribe in OnDestroy so the button does not keep calling a
            // destroyed component.
            _tagButton.OnValueChaged += TagButton_OnValueChaged;
        }

        protected virtual void Start()
        {
            Scale();
        }

        protected virtual void OnEnable()
        {
            TryCallParentSizeHandler();
        }

        protected virtual void OnDisable()
        {
            TryCallParentSizeHandler();
        }

        protected virtual void OnDestroy()
        {
            if (_tagButton != null)
            {
                _tagButton.OnValueChaged -= TagButton_OnValueChaged;
            }
        }

        protected virtual void OnValidate()
        {
            if (_tagButton == null)
            {
                return;
            }

            Scale();
        }

        private void TagButton_OnValueChaged(string newText)
        {
            Scale();
        }

        private void Scale()
        {
            var rectTransform = transform as RectTransform;
            var size = rectTransform.sizeDelta;
            // E.g. text width 40, padding 10, minimum 60 gives 60; text width 80 gives 90. Height
            // is kept.
            size.x = Mathf.Max(_minSize, _tagButton.text.preferredWidth + _padding);
            rectTransform.sizeDelta = size;

            if (_layoutElement != null)
            {
                _layoutElement.preferredWidth = size.x;
                _layoutElement.preferredHeight = size.y;
            }

            TryCallParentSizeHandler();
        }

        void TryCallParentSizeHandler()
        {
            LayoutAutoSizeHandler layoutAutoSizeHandler = gameObject.GetComponentInParent<LayoutAutoSizeHandler>();
            if (layoutAutoSizeHandler != null)
            {
                layoutAutoSizeHandler.Resize();
            }
        }
    }
}
