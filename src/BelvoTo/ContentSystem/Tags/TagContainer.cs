/*
 * Represents one tag with its position in the fetched order and the collection it currently
 * belongs to. Every change of Collection calls the handler supplied by TagCollectionManager before
 * the new value is stored, so listeners still see the old collection while the event runs. Setting
 * the collection it already has does nothing.
 */
using UnityEngine;

namespace BelvoTo.ContentSystem.Tags
{
    public class TagContainer
    {
        protected internal TagCollection _collection = TagCollection.Available;
        public TagCollection Collection
        {
            get { return _collection; }
            private set
            {
                if (_collection == value)
                    return;
                _tagStateChanged(this, _collection, value);
                _collection = value;
            }
        }
        public readonly string Tag;
        readonly TagCollectionManager.TagStateMovedHandler _tagStateChanged;
        public readonly int TagIndex;
        private TagContainer()
        {

        }
        protected internal TagContainer(string tag, TagCollectionManager.TagStateMovedHandler onTagStateChanged, int index)
        {
            _collection = TagCollection.Available;
            TagIndex = index;
            Tag = tag;
            _tagStateChanged = onTagStateChanged;
            // The field is already Available, so this assignment raises no callback at
            // construction.
            Collection = TagCollection.Available;
        }
        public void SetTagState(TagCollection to)
        {
            Collection = to;
        }
        protected internal void Clear()
        {
            Collection = TagCollection.Removed;
        }
    }
}
