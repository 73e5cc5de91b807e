using UnityEngine;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.GenericBrowser
{
    /// <summary>
    /// DataType entry to base your DataType classes on if the entry will be a file.
    /// File in this context can both be a model, document, image, etc.
    /// </summary>
    public abstract class GenericFileEntry : BaseDataEntry
    {
        public BackendFileInfo FileInfo;

        public GenericFileEntry() { }

        /// <summary>
        /// Size and FileInfo are set before BuildSearchString, so overrides can read them.
        /// </summary>
        public virtual void Init(BackendFileInfo fileInfo, Vector2 size)
        {
            base.Init(size);
            FileInfo = fileInfo;

            BuildSearchString();
        }

        public override string GetUniqueId()
        {
            // A null FileInfo gives a null id, which means there is no unique identity.
            return FileInfo?.id;
        }

        protected abstract void BuildSearchString();
    }
}
