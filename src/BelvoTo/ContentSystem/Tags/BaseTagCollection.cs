/*
 * Mirrors part of the manager's tag state as a list of derived items. Awake finds the
 * ContentSystemManager if none is assigned and subscribes to its tag added and removed events.
 * Each event is filtered by the _collections flags and turned into an item by the subclass hook. A
 * non-null item is then stored in CurrentContent, and ContentAdded or ContentRemoved fires.
 * OnDestroy unsubscribes, so a destroyed collection stops reacting to tag moves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.UnityEnumFlags;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Tags
{
    public abstract class BaseTagCollection<TCollectionType> : MonoBehaviour
    {
        [SerializeField] private ContentSystemManager _systemManager;
        public event Action<TCollectionType> ContentAdded
        {
            add
            {
                // A new subscriber first receives every item already in CurrentContent, so it sees
                // the same set as one that subscribed from the start.
                foreach(var c in CurrentContent)
                {
                    value(c);
                }

                _contentAdded += value;
            }
            remove
            {
                _contentAdded -= value;
            }
        }
        public event Action<TCollectionType> ContentRemoved; 
        private event Action<TCollectionType> _contentAdded;
        /// <summary>
        /// Flags naming the collections this component mirrors; moves into or out of any other
        /// collection are ignored.
        /// </summary>
        [EnumFlags]
        [SerializeField] private TagCollection _collections;
        public readonly List<TCollectionType> CurrentContent = new List<TCollectionType>();
        protected abstract TCollectionType OnTagAddedToCollection(TagContainer container);
        protected abstract TCollectionType OnTagRemovedFromCollection(TagContainer container);

        protected virtual void Awake()
        {
            if(_systemManager == null)
            {
                _systemManager = Instancing.Find<ContentSystemManager>();
            }
            _systemManager.TagCollection.TagAddedToCollection += AbsTagAddedToCollection;
            _systemManager.TagCollection.TagRemovedFromCollection += AbsTagRemovedFromCollection;
        }

        private void OnDestroy()
        {
            if(_systemManager != null)
            {
                _systemManager.TagCollection.TagAddedToCollection -= AbsTagAddedToCollection;
                _systemManager.TagCollection.TagRemovedFromCollection -= AbsTagRemovedFromCollection;
            }
        }

        private void AbsTagRemovedFromCollection(TagCollection collection, TagContainer container)
        {
            // A tag moving between two collections raises a removal for its old one and an
            // addition for its new one; each half is checked against the flags separately.
            if (!_collections.HasFlag(collection))
                return;
            TCollectionType remove = OnTagRemovedFromCollection(container);
            // A null item means the subclass had nothing for this container, so the list and
            // listeners are left untouched.
            if (remove == null)
                return;
            CurrentContent.Remove(remove);
            ContentRemoved?.Invoke(remove);
        }

        private void AbsTagAddedToCollection(TagCollection collection, TagContainer container)
        {
            if (!_collections.HasFlag(collection))
                return;
            TCollectionType add = OnTagAddedToCollection(container);
            if (add == null)
                return;
            CurrentContent.Add(add);
            _contentAdded?.Invoke(add);
        }
    }
}
