/*
 * Keeps, for one provider, the displays of the entries that fall inside the scrolled range.
 * UpdateVisibility works out the visible set from Entries and releases the displays of entries
 * that left it. For each newly visible entry it takes a pooled or new display, has the provider
 * fill it and starts its thumbnail through the shared ThumbnailLoader. Released displays are
 * deactivated into a pool; FreeUnused destroys that pool, and Cleanup releases every display
 * first.
 */
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.InternalBackend;
using BrowserFrameState = Synergy.SynergyAppState.BrowserFrameState;

namespace BelvoTo.ContentSystem.GenericBrowser
{
    /// <summary>
    /// The entries of one provider in the browser frame: which of them match the search, and a
    /// display for each one inside the visible range. Displays leaving the range are kept for
    /// reuse until FreeUnused.
    /// </summary>
    public class LayoutSet
    {
        public IEntryProvider Provider;
        public List<BaseDataEntry> RawEntries = new List<BaseDataEntry>();
        /// <summary>
        /// UpdateVisibility reads only this list, not RawEntries; each entry's Position and Size
        /// place its display.
        /// </summary>
        public List<BaseDataEntry> Entries = new List<BaseDataEntry>();
        /// <summary>
        /// Instantiated only when the pool is empty; its root must carry a BaseEntryUI, since
        /// GetComponent reads it there.
        /// </summary>
        public RectTransform DisplayItemPrefab;
        /// <summary>
        /// While false, UpdateVisibility finds nothing visible and so releases every display.
        /// </summary>
        public bool MarkedVisible;

        private readonly ThumbnailLoader _thumbnailLoader;
        /// <summary>
        /// Holds at most one display per entry; its keys are exactly the entries shown right now.
        /// </summary>
        private readonly Dictionary<BaseDataEntry, BaseEntryUI> _displays = new Dictionary<BaseDataEntry, BaseEntryUI>();
        /// <summary>
        /// The file each display holds a loader reference on, so releasing the display gives back
        /// exactly that reference once.
        /// </summary>
        private readonly Dictionary<BaseEntryUI, BackendFileInfo> _thumbnailFiles = new Dictionary<BaseEntryUI, BackendFileInfo>();
        private readonly List<BaseEntryUI> _unusedDisplays = new List<BaseEntryUI>();
        private string[] _searchWords = new string[0];

        public LayoutSet(ThumbnailLoader thumbnailLoader)
        {
            _thumbnailLoader = thumbnailLoader;
        }

        public void MarkAllInvisble()
        {
            MarkedVisible = false;
        }

        public void SetLatestSearchWords(string[] searchWords)
        {
            _searchWords = searchWords;
        }

        /// <summary>
        /// Layout Y runs downward from 0: an entry covers Position.y - Size.y up to Position.y.
        /// Entries overlapping minY..maxY get a display under parent; all others give theirs up.
        /// </summary>
        public void UpdateVisibility(float minY, float maxY, RectTransform parent, BrowserFrameState state)
        {
            // Example: with minY 100 and maxY 500, an entry at Position.y 120 with Size.y 50 spans
            // 70..120 and is visible (120 > 100, 70 < 500); one at y 100 is not, as both bounds
            // are strict.
            var visible = new HashSet<BaseDataEntry>();
            // A null parent also leaves the set empty, so displays are only taken under a real
            // parent.
            if (MarkedVisible && parent != null)
            {
                foreach (var entry in Entries)
                {
                    if (entry.Position.y > minY && entry.Position.y - entry.Size.y < maxY)
                    {
                        visible.Add(entry);
                    }
                }
            }

            // Works on a copy because ReleaseDisplay removes keys; releasing first refills the
            // pool, so the loop below can reuse those displays.
            foreach (var entry in new List<BaseDataEntry>(_displays.Keys))
            {
                if (!visible.Contains(entry))
                {
                    ReleaseDisplay(entry);
                }
            }

            foreach (var entry in visible)
            {
                if (!_displays.TryGetValue(entry, out var display))
                {
                    display = TakeDisplay(parent);
                    _displays.Add(entry, display);
                    // The provider fills the display and reports the placeholder to show at once
                    // and the file, if any, whose thumbnail should be loaded.
                    Provider.MakeReadyForDisplay(entry, display, _searchWords, out var placeholder, out var thumbnailFile, state);
                    display.SetSprite(placeholder);
                    if (thumbnailFile != null)
                    {
                        display.ShowLoadingThumbnail();
                        _thumbnailFiles[display] = thumbnailFile;
                        _thumbnailLoader.Load(thumbnailFile, sprite =>
                        {
                            // The sprite can arrive after the entry scrolled away and its display
                            // went to another entry, so it is applied only while this display is
                            // still mapped to this entry; a null sprite keeps the placeholder.
                            if (display != null && _displays.TryGetValue(entry, out var current) && current == display && sprite != null)
                            {
                                display.SetThumbnail(sprite);
                            }
                        });
                    }
                }
                else
                {
                    // An entry that already has a display is only refreshed, so new search words
                    // or state reach it without refilling.
                    Provider.UpdateDisplay(entry, display, _searchWords, state);
                }

                // Position and size are reapplied on every pass, so layout changes move displays
                // that were already shown.
                var rect = (RectTransform)display.transform;
                rect.anchoredPosition = entry.Position;
                rect.sizeDelta = entry.Size;
            }
        }

        /// <summary>
        /// Destroys the displays no entry uses.
        /// </summary>
        public void FreeUnused()
        {
            foreach (var display in _unusedDisplays)
            {
                // Unity's null check is also true for a display whose object was already
                // destroyed.
                if (display != null)
                {
                    Object.Destroy(display.gameObject);
                }
            }

            _unusedDisplays.Clear();
        }

        /// <summary>
        /// Destroys every display, shown or not.
        /// </summary>
        public void Cleanup()
        {
            foreach (var entry in new List<BaseDataEntry>(_displays.Keys))
            {
                ReleaseDisplay(entry);
            }

            // Releasing only pools displays; this destroys them.
            FreeUnused();
        }

        private BaseEntryUI TakeDisplay(RectTransform parent)
        {
            BaseEntryUI display;
            if (_unusedDisplays.Count > 0)
            {
                // Taking from the end avoids shifting the list on removal.
                display = _unusedDisplays[_unusedDisplays.Count - 1];
                _unusedDisplays.RemoveAt(_unusedDisplays.Count - 1);
                display.transform.SetParent(parent, false);
            }
            else
            {
                display = Object.Instantiate(DisplayItemPrefab, parent).GetComponent<BaseEntryUI>();
            }

            // Pooled displays were deactivated by ReleaseDisplay and must be switched back on.
            display.gameObject.SetActive(true);
            return display;
        }

        private void ReleaseDisplay(BaseDataEntry entry)
        {
            // The entry must have a display, or the indexer throws; both callers pass only keys of
            // _displays.
            var display = _displays[entry];
            _displays.Remove(entry);
            // The loader reference is given back even when the display itself has been destroyed.
            if (_thumbnailFiles.TryGetValue(display, out var file))
            {
                _thumbnailLoader.Release(file);
                _thumbnailFiles.Remove(display);
            }

            // A destroyed display is not pooled, so TakeDisplay never hands it out again.
            if (display != null)
            {
                display.gameObject.SetActive(false);
                _unusedDisplays.Add(display);
            }
        }
    }
}
