/*
 * Shows one tag as a clickable UI button and holds the container it currently stands for. Setup
 * binds a container and the collection a click should move it to. A click then calls SetTagState
 * on the container and raises Selected. TryRelease unbinds the button only when given its own
 * container, so an owning pool can match removals to buttons.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.ContentSystem.Tags
{
    public class TagButton : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text;
        TagCollection _target = TagCollection.Available;
        [SerializeField] private Button _button;
        public event Action<string> OnValueChaged;
        /// <summary>
        /// Falls back to -1 when no container is bound, which sorts an unbound button before any
        /// bound one.
        /// </summary>
        public int DesiredChildIndex => Container?.TagIndex ?? -1;
        public string Tag => Container?.Tag;
        public TextMeshProUGUI text => _text;
        public TagContainer Container
        {
            get;
            private set;
        }
        public event Action<TagButton> Selected;
        void Awake()
        {
            if(_text == null)
            {
                _text = GetComponentInChildren<TextMeshProUGUI>();
            }
            if(_button == null)
            {
                _button = GetComponent<Button>();
            }
            _button.onClick.AddListener(OnClick);
        }

        public void Setup(TagContainer container, TagCollection onClickMoveToCollection)
        {
            _target = onClickMoveToCollection;
            Container = container;
            SetText(container.Tag);
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Moving the container makes the tag manager raise its removed and added events, which may
        /// release or create buttons before Selected fires.
        /// </summary>
        private void OnClick()
        {
            Container.SetTagState(_target);
            Selected?.Invoke(this);
        }

        public void SetText(string text)
        {
            _text.text = text;
            OnValueChaged?.Invoke(text);
        }

        /// <summary>
        /// Reference comparison; on a match the button is hidden, emptied and reset to target
        /// Available so it can be pooled and set up again.
        /// </summary>
        public bool TryRelease(TagContainer containerMatch)
        {
            bool isMatch = containerMatch == Container;
            if (isMatch)
            {
                gameObject.SetActive(false);
                SetText(string.Empty);
                _target = TagCollection.Available;
                Container = null;
            }
            return isMatch;
        }

        public void InvokeClick()
        {
            OnClick();
        }
    }
}
