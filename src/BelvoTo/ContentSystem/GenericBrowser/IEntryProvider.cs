/*
 * Declares what LayoutSet needs from a source of browser entries: the entry list, the display
 * prefab and two display hooks. LayoutSet calls MakeReadyForDisplay once when an entry gets a
 * fresh or reused display, and UpdateDisplay on each later visibility pass while that display
 * stays.
 */
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.InternalBackend;
using BrowserFrameState = Synergy.SynergyAppState.BrowserFrameState;
using ThumbnailSortMode = Synergy.SynergyAppState.ThumbnailSortMode;

namespace BelvoTo.ContentSystem.GenericBrowser
{
    /// <summary>
    /// A source of entries for the browser frame, and how to display them.
    /// </summary>
    public interface IEntryProvider
    {
        List<BaseDataEntry> GetEntries(ref string errorFetch);

        RectTransform GetPrefab();

        void MakeReadyForDisplay(BaseDataEntry entry, BaseEntryUI display, string[] searchWords, out Sprite placeholderThumbnail, out BackendFileInfo thumbnailHoldingFile, BrowserFrameState state);

        void UpdateDisplay(BaseDataEntry entry, BaseEntryUI display, string[] searchWords, BrowserFrameState state);

        bool ContentIsReady();

        bool IsRealContentProvider();

        void SetSort(ThumbnailSortMode sortMode, bool sortSmallestFirst);

        bool DependsOnNext();
    }
}
