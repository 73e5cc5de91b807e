/*
 * Builds a pooled, ordered list of TagButtons for the tags in the chosen collections. Added tags
 * reuse a queued button or instantiate the prefab under _parent, and each new instance forwards
 * its Selected event to ContentSelected. _actives is kept sorted by each button's
 * DesiredChildIndex, and the matching transforms get sibling indices to match. Removed tags are
 * found through TryRelease, and their buttons return to the pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.ContentSystem.Tags
{
    public class TagButtonCollection : BaseTagCollection<TagButton>
    {
        [SerializeField] private TagButton _prefab;
        [SerializeField] private RectTransform _parent;
        [SerializeField] private TagCollection _onClickMoveToCollection;
        public event Action<TagButton> ContentSelected;
        public event Action<TagButton> OnContentInserted;
        private readonly List<TagButton> _actives = new List<TagButton>();
        private readonly Queue<TagButton> _pool = new Queue<TagButton>();

        protected override void Awake()
        {
            base.Awake();
            if(_parent == null)
            {
                _parent = GetComponent<RectTransform>();
            }
        }
        public string[] GetActiveTags()
        {
            var tags = new string[_actives.Count];

            for (int i = 0; i < tags.Length; i++)
            {
                tags[i] = _actives[i].Tag;
            }

            return tags;
        }

        protected override TagButton OnTagAddedToCollection(TagContainer container)
        {
            // Pooled buttons already carry the Selected subscription from CreateInstance, so only
            // newly made ones are hooked up.
            var instance = _pool.Count > 0 ? _pool.Dequeue() : CreateInstance();
            instance.Setup(container, _onClickMoveToCollection);
            int insertionIndex = Insert(instance);
            // Only buttons from the insertion point on change position. Example: actives with tag
            // indices 0, 2 and 5 plus a new 3 insert at 2, and the buttons now at list positions 2
            // and 3 get sibling indices 2 and 3.
            for (int i = insertionIndex; i < _actives.Count; i++)
            {
                _actives[i].transform.SetSiblingIndex(i);
            }
            OnContentInserted?.Invoke(instance);
            return instance;
        }

        private TagButton CreateInstance()
        {
            TagButton instance = Instantiate(_prefab, _parent);
            instance.Selected += OnContentSelected;
            return instance;
        }

        private void OnContentSelected(TagButton contentItem)
        {
            ContentSelected?.Invoke(contentItem);
        }

        /// <summary>
        /// Places the button before the first one with a larger tag index, keeping ascending order;
        /// equal indices keep arrival order.
        /// </summary>
        private int Insert(TagButton instance)
        {
            for (int i = 0; i < _actives.Count; i++)
            {
                TagButton element = _actives[i];
                if (instance.DesiredChildIndex < element.DesiredChildIndex)
                {
                    _actives.Insert(i, instance);
                    return i;
                }
            }
            _actives.Add(instance);
            return _actives.Count;
        }

        protected override TagButton OnTagRemovedFromCollection(TagContainer container)
        {
            for (int i = 0; i < _actives.Count; i++)
            {
                TagButton element = _actives[i];
                if (element.TryRelease(container))
                {
                    _actives.RemoveAt(i);
                    _pool.Enqueue(element);
                    // Moving the released button to the end keeps hidden pooled buttons behind the
                    // active ones, whose sibling indices start at 0.
                    element.transform.SetAsLastSibling();
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// Drops every ContentSelected subscriber at once.
        /// </summary>
        public void ClearCallback()
        {
            ContentSelected = null;
        }
    }
}
