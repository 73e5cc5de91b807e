/*
 * Adapts typed providers to the untyped IEntryProvider interface the browser frame uses.
 * Subclasses supply entries and display logic in terms of their own DataType and DisplayType, and
 * the public methods cast base-typed arguments with 'as' before forwarding. GetEntries copies into
 * one reused list, so a caller holding an earlier result sees it change on the next call. Sort
 * settings are stored here for subclasses to apply when producing entries.
 */
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;
using BrowserFrameState = Synergy.SynergyAppState.BrowserFrameState;
using ThumbnailSortMode = Synergy.SynergyAppState.ThumbnailSortMode;

namespace BelvoTo.ContentSystem.GenericBrowser
{
    /// <summary>
    /// This class implements automatic casting for the underlying DataType and DisplayType.
    /// </summary>
    /// <typeparam name="DataType">Data type which must be a BaseDataEntry</typeparam>
    /// <typeparam name="DisplayType">MonoBehaviour to display for a given DataType entry</typeparam>
    public abstract class GenericEntryProvider<DataType, DisplayType> : IEntryProvider
        where DataType : BaseDataEntry
        where DisplayType : MonoBehaviour
    {
        private List<BaseDataEntry> _baseTypeEntryCache = new List<BaseDataEntry>();

        protected ThumbnailSortMode _sortMode = ThumbnailSortMode.Title;
        protected bool _sortSmallestFirst = true;

        /// <summary>
        /// The subclass's error is written to the shared reference only while it is still null, so
        /// the first provider's error wins. GetTypedEntries must return a list, because AddRange
        /// throws on null.
        /// </summary>
        public List<BaseDataEntry> GetEntries(ref string _errorFetch)
        {
            string error = null;
            var typedEntries = GetTypedEntries(ref error);

            if (_errorFetch == null)
            {
                _errorFetch = error;
            }
            _baseTypeEntryCache.Clear();
            _baseTypeEntryCache.AddRange(typedEntries);

            return _baseTypeEntryCache;
        }

        public abstract RectTransform GetPrefab();

        protected abstract void MakeEntryReadyForDisplay(DataType entry, DisplayType display, string[] searchWords, out Sprite placeholderThumbnail, out BackendFileInfo thumbnailHoldingFile, BrowserFrameState state);

        protected abstract void UpdateEntryDisplay(DataType dataType, DisplayType displayType, string[] searchWords, BrowserFrameState state);

        /// <summary>
        /// Because of the 'as' casts, an argument of another type reaches the subclass as null
        /// instead of raising an exception.
        /// </summary>
        public void MakeReadyForDisplay(BaseDataEntry entry, BaseEntryUI display, string[] searchWords, out Sprite placeholderThumbnail, out BackendFileInfo thumbnailHoldingFile, BrowserFrameState state)
        {
            MakeEntryReadyForDisplay(entry as DataType, display as DisplayType, searchWords, out placeholderThumbnail, out thumbnailHoldingFile, state);
        }

        public void UpdateDisplay(BaseDataEntry entry, BaseEntryUI display, string[] searchWords, BrowserFrameState state)
        {
            UpdateEntryDisplay(entry as DataType, display as DisplayType, searchWords, state);
        }

        protected abstract List<DataType> GetTypedEntries(ref string errorMessage);

        public abstract bool ContentIsReady();

        public abstract bool IsRealContentProvider();

        /// <summary>
        /// Only records the values; nothing here re-sorts entries.
        /// </summary>
        public void SetSort(ThumbnailSortMode sortMode, bool sortSmallestFirst)
        {
            if (sortMode != _sortMode || _sortSmallestFirst != sortSmallestFirst)
            {
                _sortMode = sortMode;
                _sortSmallestFirst = sortSmallestFirst;
            }
        }

        /// <summary>
        /// Returning true makes the frame lay out this provider only when a following provider has
        /// matching entries.
        /// </summary>
        public virtual bool DependsOnNext()
        {
            return false;
        }
    }
}
