using UnityEngine;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.GenericBrowser
{
    /// <summary>
    /// This data type is the base class for all entries provided to the browser frame.
    /// </summary>
    public abstract class BaseDataEntry
    {
        /// <summary>
        /// False keeps an entry out of the found and matched counts that choose the empty-content
        /// message. The entry is still laid out.
        /// </summary>
        public virtual bool CountsAsContent => true;

        public virtual void Init(Vector2 size)
        {
            Size = size;
        }

        /// <summary>
        /// Null means the entry has no stable identity.
        /// </summary>
        public virtual string GetUniqueId() { return null; }

        public Vector2 Size = Vector2.one;
        public Vector2 Position = Vector2.zero;

        /// <summary>
        /// A null SearchString matches every search.
        /// </summary>
        public string SearchString;

        public virtual bool StartOnNewLine() { return false; }
        public virtual bool EndOnNewLine() { return false; }

        /// <summary>
        /// When set, this replaces the frame's vertical spacing after the row this entry ends.
        /// </summary>
        public float? CustomSpacingAfter;
    }
}
