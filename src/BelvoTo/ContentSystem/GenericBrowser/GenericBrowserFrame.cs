/*
 * Lays out entries from a list of providers as rows of tiles inside a scrolling content rect, and
 * shows a status message when content is loading, missing, empty or filtered away by the search. A
 * caller rebuilds the list by calling BeginLayout, then AddProvider for each provider in display
 * order, then EndLayout; a provider added again keeps its LayoutSet across rebuilds. Relayout
 * recomputes every entry position from the filtered entries, sizes the content rect and restores a
 * saved scroll position, while LateUpdate asks each LayoutSet every frame to update against the
 * visible band. Sort, search and scroll live in a published BrowserFrameState whose callbacks this
 * class implements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.InternalBackend;
using Synergy;
using BrowserFrameState = Synergy.SynergyAppState.BrowserFrameState;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.GenericBrowser
{
    /// <summary>
    /// This MonoBehaviour lays out the entries of one or more entry providers
    /// in a scrollable grid and filters them by the current search string.
    /// </summary>
    public class GenericBrowserFrame : MonoBehaviour, BrowserFrameState.ICallbackHandler
    {
        [Header("References")]
        [SerializeField]
        private ScrollRect _scrollRect;
        [SerializeField]
        private RectTransform _outerRect;
        [SerializeField]
        private RectTransform _innerRect;

        [Header("Values")]
        [SerializeField]
        private float _extraPreloadHeight = 400;
        [SerializeField]
        private float _sidebarWidth = 800;
        [SerializeField]
        private float _defaultPadding = 20;
        /// <summary>
        /// Layout reads x as the left margin, w as the offset of the first row from the top and z
        /// as the space below the last row; ToggleSidebar writes y.
        /// </summary>
        [SerializeField]
        public Vector4 _padding = Vector4.zero;
        [SerializeField]
        public Vector2 _spacing = Vector2.zero;

        [Header("Empty content")]
        [SerializeField]
        private TMP_Text _emptyContentMessage;

        [SerializeField]
        public GameObject _unreadyProgressIndicator;

        [SerializeField]
        public string NoProviderMessage = "Please select content type in the top left corner";

        [SerializeField]
        public string NoContentMessage = "No content of this type found";

        [SerializeField]
        public string TooTightSearchMessage = "No matches for current search";

        [SerializeField]
        public Button _invisibleCloseBtn;

        public event Action OnUiClosed;

        /// <summary>
        /// Releases every LayoutSet and the thumbnail loader and forgets all providers, so the next
        /// AddProvider creates fresh sets. OnDestroy calls this too.
        /// </summary>
        public void Cleanup()
        {
            foreach (var set in _layoutsDictionary.Values)
            {
                set.Cleanup();
            }
            _layoutsDictionary.Clear();
            _layouts.Clear();

            _thumbnailLoader?.Cleanup();

            _emptyContentMessage?.gameObject.SetActive(false);
        }

        /// <summary>
        /// Unity calls this when the rect's size changes. It returns early while inactive, before a
        /// real content provider has been added, or when no reference canvas is set; clearing
        /// _didMiddleAlign makes RunAlignment recompute the aligned items for the new width.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (!gameObject.activeInHierarchy || !_realContentProviderFound || _canvasRect == null)
            {
                return;
            }

            _latestCanvasWidth = _canvasRect.sizeDelta.x;
            _didMiddleAlign = false;

            Relayout();
        }

        #region InitAndState

        [Header("Item Alignment (Only if middle align list)")]
        [SerializeField]
        private Canvas _referenceCanvas;
        private RectTransform _canvasRect;
        [SerializeField]
        private List<RectTransform> _leftAlignItems;
        [SerializeField]
        private List<RectTransform> _rightAlignItems;

        private float _latestCanvasWidth;
        private const int MinMiddleAlignCount = 6;
        private bool _didMiddleAlign = false;

        private bool _initialized = false;
        private StorageManager _storageManager;
        private SpaceListState _spaceListState;
        private PlatformState _platformState;

        public BrowserFrameState State;

        /// <summary>
        /// Only resolves the shared SpaceListState and PlatformState and hooks the close button;
        /// the frame's own state is created in Init. SpaceListState arrives through a callback once
        /// available, and CloseUI uses it.
        /// </summary>
        private async void Awake()
        {
            SynergyStateManager.WaitForSingleton<SpaceListState>(this, () =>
            {
                _spaceListState = SynergyStateManager.GetSingleton<SpaceListState>();
            });

            if (_invisibleCloseBtn != null)
            {
                _invisibleCloseBtn.onClick.AddListener(CloseUI);
            }

            // Because Awake is async void, it returns at this await and the field is filled in
            // later, possibly after other Unity callbacks have run.
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);

        }

        /// <summary>
        /// Clearing _realContentProviderFound stops resize events from relayouting until a provider
        /// is added again; the space list is then reported as not available before listeners are
        /// notified.
        /// </summary>
        public void CloseUI()
        {
            _realContentProviderFound = false;
            _spaceListState.SpaceAvailable.Set(Availability.NotAvailable);
            _invisibleCloseBtn.gameObject.SetActive(false);

            OnUiClosed?.Invoke();
        }

        void OnDestroy()
        {
            Cleanup();
            SynergyStateManager.ClearAllSubscriptions(this);
            State?.UnPublish();
        }

        /// <summary>
        /// BeginLayout calls this while _initialized is false. It publishes a new BrowserFrameState
        /// with this as its callback handler and subscribes OnSearchStringChanged, so later search
        /// changes trigger a relayout. ContentSpaceManager must exist here because the thumbnail
        /// loader is built from its storage manager.
        /// </summary>
        public void Init()
        {
            if (_referenceCanvas != null)
            {
                _canvasRect = _referenceCanvas.GetComponent<RectTransform>();
            }

            State = new BrowserFrameState();
            State.CallbackHandler = this;
            State.Publish();

            _emptyContentMessage?.gameObject.SetActive(false);

            _storageManager = ContentSpaceManager.Instance.StorageManager;
            _thumbnailLoader = new ThumbnailLoader(_storageManager);

            SynergyStateManager.Subscribe(this, OnSearchStringChanged, State.SearchString);
            _initialized = true;
        }

        /// <summary>
        /// Both Sets run inside one CallbackAsOne block so they are applied together.
        /// </summary>
        void BrowserFrameState.ICallbackHandler.SetSortMode(ThumbnailSortMode sortMode, bool smallestFirst)
        {
            SynergyStateManager.CallbackAsOne(() =>
            {
                State.SortMode.Set(sortMode);
                State.SortSmallestFirst.Set(smallestFirst);
            });
        }

        /// <summary>
        /// Choosing the mode already active only resets the direction to smallestFirstByDefault; a
        /// different mode sets both. With Title active, choosing Title again with true sets
        /// SortSmallestFirst to true and leaves the mode unchanged.
        /// </summary>
        void BrowserFrameState.ICallbackHandler.SetOrToggleSortMode(ThumbnailSortMode mode, bool smallestFirstByDefault)
        {
            if (mode == State.SortMode)
            {
                State.SortSmallestFirst.Set(smallestFirstByDefault);
            }
            else
            {
                ((BrowserFrameState.ICallbackHandler)this).SetSortMode(mode, smallestFirstByDefault);
            }
        }

        /// <summary>
        /// Restores a saved setting. _gotNormalizedPosition makes the next Relayout with all
        /// providers ready apply the saved scroll, because a normalized position only means
        /// something once the content height is known.
        /// </summary>
        void BrowserFrameState.ICallbackHandler.SetState(ThumbnailBrowserSetting contentState)
        {
            SynergyStateManager.CallbackAsOne(() =>
            {
                State.SearchString.Set(contentState.SearchString);
                State.SortMode.Set(contentState.SortMode);
                State.SortSmallestFirst.Set(contentState.SortSmallestFirst);
                State.NormalizedScroll.Set(contentState.NormalizedScroll);
                _gotNormalizedPosition = true;
            });
        }

        /// <summary>
        /// Copies the current state into the caller's object, the inverse of SetState.
        /// </summary>
        void BrowserFrameState.ICallbackHandler.GetState(ThumbnailBrowserSetting contentState)
        {
            contentState.SearchString = State.SearchString;
            contentState.SortMode = State.SortMode;
            contentState.SortSmallestFirst = State.SortSmallestFirst;
            contentState.NormalizedScroll = State.NormalizedScroll.Value;
        }

        /// <summary>
        /// Opening shrinks the scroll view from the right by _sidebarWidth and stores that width in
        /// _padding.y; closing restores full width and _defaultPadding. Only the opening branch
        /// calls Relayout here.
        /// </summary>
        void BrowserFrameState.ICallbackHandler.ToggleSidebar(bool sideBar)
        {
            var scrollRectTransform = _scrollRect.GetComponent<RectTransform>();
            if (sideBar)
            {
                scrollRectTransform.offsetMax = new Vector2(-_sidebarWidth, scrollRectTransform.offsetMax.y);
                _padding.y = _sidebarWidth;

                Relayout();
            }
            else
            {
                scrollRectTransform.offsetMax = new Vector2(0, scrollRectTransform.offsetMax.y);
                _padding.y = _defaultPadding;
            }
        }

        #endregion

        #region ProviderHandling

        /// <summary>
        /// _layouts holds this rebuild's sets in display order and is cleared by every BeginLayout;
        /// _layoutsDictionary keeps one set per provider until Cleanup.
        /// </summary>
        private List<LayoutSet> _layouts = new List<LayoutSet>();
        private Dictionary<IEntryProvider, LayoutSet> _layoutsDictionary = new Dictionary<IEntryProvider, LayoutSet>();
        private bool _doingLayout = false;
        private bool _unreadyProviderFound = false;
        private bool _realContentProviderFound = false;

        /// <summary>
        /// Cursor state shared by Relayout and Layout. Rows grow downwards from y = -_padding.w, so
        /// _latestRowY becomes more negative with each row, while _latestColX advances across the
        /// current row.
        /// </summary>
        private float _outerWidth;
        private float _rightBorder;
        private float _outerHeight;
        private float _innerHeight;

        private float _currentRowHeight = 0;
        private float _latestRowY = 0;
        private float _latestColX = 0;
        private int _currentColCount = 0;
        private float _layoutTrueWidth = 0;
        private float _layoutXPos = 0;

        private ThumbnailLoader _thumbnailLoader;

        /// <summary>
        /// _errorFetch keeps the first error reported in a rebuild; _foundCount counts content
        /// entries before search filtering and _matchedCount those that pass it, both reset by
        /// Relayout.
        /// </summary>
        private string _errorFetch;
        private int _foundCount = 0;
        private int _matchedCount = 0;

        /// <summary>
        /// Returns false and changes nothing if a rebuild is already open. Otherwise it clears this
        /// rebuild's list and flags and calls MarkAllInvisble on every known set, so sets whose
        /// providers are not added again are handled as dropped in EndLayout.
        /// </summary>
        public bool BeginLayout()
        {
            if (!_initialized)
            {
                Init();
            }

            if (_doingLayout)
            {
                Debug.LogWarning("Already doing layout. BeginLayout called twice?");
                return false;
            }

            _doingLayout = true;
            _unreadyProviderFound = false;
            _realContentProviderFound = false;
            _layouts.Clear();

            //We can use set to mark all invisible as it does not reset references

            foreach (LayoutSet pair in _layoutsDictionary.Values)
            {
                pair.MarkAllInvisble();
            }

            _errorFetch = null;

            return true;
        }

        private void LateUpdate()
        {
            UpdateVisibility();
        }

        bool _gotNormalizedPosition = false;

        /// <summary>
        /// Turns the content's scroll offset into a visible band in content coordinates. With
        /// anchoredPosition.y = 300 and an outer height of 600, the band is -900 to -300, and with
        /// _extraPreloadHeight = 400 each set gets -1300 to 100. Scroll is written to State only
        /// while every provider is ready, so a half-built list cannot overwrite a saved position.
        /// </summary>
        private void UpdateVisibility()
        {
            if (_layouts.Count == 0)
            {
                return;
            }
            if (!_unreadyProviderFound)
            {
                State.NormalizedScroll.Set(_scrollRect.verticalNormalizedPosition);
            }

            float absY = _innerRect.anchoredPosition.y;
            float visibleMaxY = -absY;
            float visibleMinY = -_outerHeight - absY;

            for (int i = 0; i < _layouts.Count; i++)
            {
                var layout = _layouts[i];

                // A set that depends on the next is hidden when a following set exists and has no
                // matching entries, as in Relayout, which then gives it no position.
                if (layout.Provider.DependsOnNext())
                {
                    if (i < _layouts.Count - 1)
                    {
                        if (_layouts[i + 1].Entries.Count == 0) //Can hide if next has nothing
                        {
                            layout.MarkAllInvisble();
                        }
                    }
                }

                var pushUp = _extraPreloadHeight;
                var pushDown = _extraPreloadHeight;

                layout.UpdateVisibility(visibleMinY - pushUp, visibleMaxY + pushDown, _innerRect, State);
                layout.FreeUnused();
            }

            _thumbnailLoader.ClearUnused();
        }

        /// <summary>
        /// Closes the rebuild opened by BeginLayout and lays everything out. Sets not marked
        /// visible, those whose providers were not added this time, then get a zero band and no
        /// rect.
        /// </summary>
        public void EndLayout()
        {
            if (!_doingLayout)
            {
                Debug.LogError("Not doing layout!");
                return;
            }

            _doingLayout = false;

            Relayout();

            foreach (var pair in _layoutsDictionary)
            {
                if (pair.Value.MarkedVisible)
                {
                    continue;
                }
                else
                {
                    pair.Value.UpdateVisibility(0, 0, null, State);
                }
            }
        }

        /// <summary>
        /// Recomputes the whole grid on each call. Every set is filtered before any is laid out
        /// because a dependent set needs to know whether the next set kept entries, and sets are
        /// placed in order so rows continue across set boundaries. Afterwards it sizes the content
        /// rect, updates the status message, applies a pending scroll position, refreshes
        /// visibility and runs alignment.
        /// </summary>
        private void Relayout()
        {
            _foundCount = 0;
            _matchedCount = 0;

            _layoutTrueWidth = 0;
            _layoutXPos = 0;

            //We can use set to mark all invisble as it does not reset references
            foreach (var pair in _layoutsDictionary.Values)
            {
                pair.MarkAllInvisble();
            }

            _outerWidth = _outerRect.rect.width;
            _rightBorder = _outerWidth - _defaultPadding;
            _outerHeight = _outerRect.rect.height;

            // Starting value only; the real height is computed after layout.
            _innerHeight = _padding.z + _padding.w;
            _latestRowY = -_padding.w;
            _latestColX = _padding.x;

            _currentRowHeight = 0;
            _currentColCount = 0;

            // Layout resets _layoutXPos for each set, so the smallest value over all sets is kept.
            float cumulativeMinX = float.PositiveInfinity;

            foreach (var layout in _layouts)
            {
                PrepareVisibleEntries(layout);
            }

            for (int i = 0; i < _layouts.Count; i++)
            {
                var layout = _layouts[i];
                if (layout.Provider.DependsOnNext())
                {
                    //We do not want to layout if not last and next is empty
                    if (i < _layouts.Count - 1 && _layouts[i + 1].Entries.Count > 0)
                    {
                        Layout(layout);
                    }
                }
                else
                {
                    Layout(layout);
                }

                layout.MarkedVisible = true;
                if (_layoutXPos < cumulativeMinX)
                {
                    cumulativeMinX = _layoutXPos;
                }
            }

            _layoutXPos = cumulativeMinX;

            // Height is the distance down to the bottom of the last row plus bottom padding: with
            // _padding.w = 20, _padding.z = 20 and one row of 200 tall tiles, _latestRowY is -20
            // and the height is 240.
            _innerHeight = -(_latestRowY - _currentRowHeight - _padding.z);

            // Never smaller than the viewport, so the content always covers the visible area.
            if (_innerHeight < _outerHeight)
            {
                _innerHeight = _outerHeight;
            }

            _innerRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _innerHeight);

            UpdateNotFoundMessage();

            if (!_unreadyProviderFound && _gotNormalizedPosition && _layouts.Count > 0)
            {
                _gotNormalizedPosition = false;
                _scrollRect.verticalNormalizedPosition = State.NormalizedScroll.Value;
            }

            UpdateVisibility();

            RunAlignment();
        }

        /// <summary>
        /// Picks one status in priority order: fetch error, progress indicator while a provider is
        /// unready, no real provider, no content, no search matches, else hidden. The indicator is
        /// switched off first so only the unready case shows it, and with no message text assigned
        /// it stays off.
        /// </summary>
        private void UpdateNotFoundMessage()
        {
            if (_unreadyProgressIndicator != null)
                _unreadyProgressIndicator.SetActive(false);

            if (_emptyContentMessage != null)
            {
                if (_errorFetch != null)
                {
                    _emptyContentMessage.text = _errorFetch;
                    _emptyContentMessage.gameObject.SetActive(true);
                }
                else if (_unreadyProviderFound)
                {
                    if (_unreadyProgressIndicator != null)
                        _unreadyProgressIndicator.SetActive(true);

                    _emptyContentMessage.gameObject.SetActive(false);
                }
                else if (!_realContentProviderFound)
                {
                    _emptyContentMessage.text = NoProviderMessage;
                    _emptyContentMessage.gameObject.SetActive(true);
                }
                else if (_foundCount == 0)
                {
                    _emptyContentMessage.text = NoContentMessage;
                    _emptyContentMessage.gameObject.SetActive(true);
                }
                else if (_matchedCount == 0)
                {
                    _emptyContentMessage.text = TooTightSearchMessage;
                    _emptyContentMessage.gameObject.SetActive(true);
                }
                else
                {
                    _emptyContentMessage.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Only valid between BeginLayout and EndLayout, and call order sets display order. An
        /// unready provider marks the whole rebuild unready and skips the real-content check for
        /// that provider. The current sort is passed on before entries are fetched.
        /// </summary>
        public void AddProvider(IEntryProvider provider)
        {
            if (provider == null)
            {
                Debug.LogError("Null provider");
                return;
            }
            if (!_doingLayout)
            {
                Debug.LogError("Cannot add provider outside layout mode");
                return;
            }

            LayoutSet set;
            if (!_layoutsDictionary.TryGetValue(provider, out set))
            {
                set = new LayoutSet(_thumbnailLoader);
                set.Provider = provider;
                _layoutsDictionary.Add(provider, set);
            }

            if (!provider.ContentIsReady())
            {
                _unreadyProviderFound = true;
            }
            else if (provider.IsRealContentProvider())
            {
                _realContentProviderFound = true;
            }

            provider.SetSort(State.SortMode, State.SortSmallestFirst);

            // _errorFetch goes by reference; GenericEntryProvider writes to it only when no
            // earlier provider reported an error, so the first error wins.
            var entries = provider.GetEntries(ref _errorFetch);

            set.MarkedVisible = true;

            set.RawEntries = entries;
            set.DisplayItemPrefab = provider.GetPrefab();

            _layouts.Add(set);
        }

        /// <summary>
        /// Rebuilds Entries from RawEntries in their original order, keeping those that match every
        /// search word. Entries with CountsAsContent false are filtered the same way but never
        /// counted, so on their own they leave the empty-content messages showing.
        /// </summary>
        private void PrepareVisibleEntries(LayoutSet layoutSet)
        {
            layoutSet.Entries.Clear();

            layoutSet.SetLatestSearchWords(_searchWords);

            foreach (var entry in layoutSet.RawEntries)
            {
                if (entry.CountsAsContent) { _foundCount++; }

                if (SearchMatch(entry.SearchString))
                {
                    layoutSet.Entries.Add(entry);

                    if (entry.CountsAsContent) { _matchedCount++; }
                }
            }
        }

        /// <summary>
        /// Places each entry of one set at the running cursor, wrapping when it would pass
        /// _rightBorder or asks for a new line; the first entry of a row never wraps. A row is as
        /// tall as its tallest entry, and the gap below it is the last entry's CustomSpacingAfter
        /// or _spacing.y. With _padding.x = 20, _spacing.x = 10, _rightBorder = 780 and 200 wide
        /// tiles, tiles go at x = 20, 230 and 440, and the fourth would end at 850, so it wraps to
        /// x = 20.
        /// </summary>
        private void Layout(LayoutSet layoutSet)
        {
            _layoutXPos = 0;

            BaseDataEntry lastEntry = null;

            foreach (var entry in layoutSet.Entries)
            {
                var size = entry.Size;

                if (_currentColCount == 0) //First on row
                {
                    _currentRowHeight = entry.Size.y;
                }
                else //Check if should go to next row
                {
                    if (_latestColX + size.x > _rightBorder ||
                        entry.StartOnNewLine()) //Go to next row
                    {
                        _latestRowY -= _currentRowHeight + (lastEntry?.CustomSpacingAfter ?? _spacing.y);
                        _currentColCount = 0;
                        _latestColX = _padding.x;

                        _currentRowHeight = size.y;
                    }
                    else //Continue this row
                    {
                        _currentRowHeight = Mathf.Max(_currentRowHeight, size.y);
                    }
                }

                var pos = new Vector2(_latestColX, _latestRowY);
                entry.Position = pos;

                _latestColX += size.x + _spacing.x;
                _currentColCount++;

                if (entry.EndOnNewLine())
                {
                    _latestRowY -= _currentRowHeight + (entry.CustomSpacingAfter ?? _spacing.y);
                    _latestColX = _padding.x;
                    _currentColCount = 0;
                    _currentRowHeight = 0;
                }

                // Tracks the widest cursor reached; for 650, _layoutXPos becomes -325 + 20 = -305
                // with _padding.x = 20.
                if (_latestColX > _layoutTrueWidth)
                {
                    _layoutTrueWidth = _latestColX;
                    _layoutXPos = (-_layoutTrueWidth / 2) + _padding.x;
                }

                lastEntry = entry;
            }
        }

        void BrowserFrameState.ICallbackHandler.SetSearchString(string searchPattern)
        {
            State.SearchString.Set(searchPattern);
        }

        /// <summary>
        /// Entries without a search string always match; otherwise every word must occur as a
        /// case-sensitive ordinal substring, so an empty word list matches everything.
        /// </summary>
        private bool SearchMatch(string searchString)
        {
            if (searchString == null)
            {
                return true;
            }

            foreach (var word in _searchWords)
            {
                if (!searchString.Contains(word))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs on every search string change, including those made by SetState.
        /// </summary>
        private void OnSearchStringChanged()
        {
            var newString = State.SearchString.Value;
            _searchWords = SearchUtility.GetActualSearchWords(newString);
            Relayout();
        }

        private string[] _searchWords = new string[] { };

        /// <summary>
        /// Skipped when nothing matches. While _didMiddleAlign is false it takes the usable width
        /// as the layout width, puts each left item at half the scroll view width minus the
        /// content's horizontal offset, and mirrors the first left item for each right item. For a
        /// 1600 wide view with content at x = 0, left items go to 800 and right items to -800.
        /// </summary>
        private void RunAlignment()
        {
            if (_matchedCount == 0)
                return;

            bool useMiddle = false;

            if (!_didMiddleAlign)
            {
                useMiddle = true;

                _layoutTrueWidth = _rightBorder;
                _layoutXPos = (-_layoutTrueWidth / 2) + _padding.x;
            }

            if (useMiddle)
            {
                float tileSpace;
                var scrollRectTransform = _scrollRect.GetComponent<RectTransform>();
                var rect = scrollRectTransform.rect;
                tileSpace = rect.width;

                foreach (var item in _leftAlignItems)
                {
                    item.anchoredPosition = new Vector2(tileSpace / 2
                        - Mathf.Abs(_innerRect.anchoredPosition.x),
                        item.anchoredPosition.y);
                }

                foreach (var item in _rightAlignItems)
                {
                    item.anchoredPosition = new Vector2(-_leftAlignItems[0].anchoredPosition.x, item.anchoredPosition.y);
                }
            }
        }

        #endregion
    }
}
