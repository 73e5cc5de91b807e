/*
 * Drives the room-attached UI of a shared web browser. It wires the navigation, address, bookmark
 * and role-request buttons, shows one state panel per browser role, and each frame lays out a
 * received video surface and a loading spinner. Setup must run first: it registers the click
 * listeners and subscribes to the viewer root's bounds-visibility changes, whose handler reads the
 * role-to-panel dictionary that ChangeWebBrowserUIState builds on its first call. Page navigation
 * goes straight to the webview handed in through ParseWebviewReference. Bookmark changes and
 * control requests are only raised as events for other code to handle.
 */
using Agora.Rtc;
using Synergy.Common.Multiplayer.UI;
using Synergy.SynergyAppState.Browser;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using System.Web;
using Vuplex.WebView;

namespace BelvoTo.Common.Multiplayer
{
    /// <summary>
    /// Everything in this class is specific to the part of the UI, which is parented to a room and not player
    /// </summary>
    public class WebBrowserUI:MonoBehaviour, IContentUI
    {
        [Header("Debug")]
        [SerializeField]
        private TMP_Text _debugText;
        
        /// <summary>
        /// Agora surface that shows the incoming stream. Start caches its RectTransform, LateUpdate
        /// rescales it while the role is Viewer, and GetReceivingVideoSurface hands it out.
        /// </summary>
        [Header("Video Stream Surface")]
        [SerializeField] 
        private VideoSurface _recievingVideoSurface;
        
        /// <summary>
        /// One animator serves both spinner animations, which are started by the two trigger names
        /// below. OffsetLoadingSpinner moves it each frame to sit left of the visible title.
        /// </summary>
        [Header("Loading Spinner")]
        [SerializeField]
        private Animator _loadingSpinnerAnimatorActive;
        
        [SerializeField] 
        private string _animReachingTrigger = "Reaching";

        [SerializeField] 
        private string _animLoadingTrigger = "Loading";
        
        /// <summary>
        /// Extra gap, in local units, kept between the spinner and the left edge of the centred
        /// title. For a title 200 wide the spinner x becomes -200/2 - 45 = -145.
        /// </summary>
        [SerializeField]
        private float _animationSpinnerOffset = 45;

        /// <summary>
        /// One panel per role, looked up through _uiStateDict. Unassigned and Inactive share
        /// _inactiveState.
        /// </summary>
        [Header("States")]
        [SerializeField]
        private WebBrowserStateUI _activeState;

        [SerializeField]
        private WebBrowserStateUI _activeBrowsing;
        
        [SerializeField]
        private WebBrowserStateUI _viewerState;

        [SerializeField]
        private WebBrowserStateUI _inactiveState;
        
        [SerializeField]
        private WebBrowserStateUI _terminatedState;
        
        [Header("Navigation")]
        [SerializeField]
        private Button _btnGoBack;

        [SerializeField]
        private Button _btnGoForward;

        [SerializeField]
        private Button _btnRefresh;
        
        [SerializeField]
        private Image _secureConnectionIcon;

        /// <summary>
        /// The only editable address field. Enter in it reaches page loading through the
        /// OnTextSubmit listener added in Setup and through the OnSubmit listener added on role
        /// changes.
        /// </summary>
        [SerializeField]
        private TMP_InputField _activeBrowsingAdressField;
        
        /// <summary>
        /// Read-only copy of the address, kept equal to the editable field by SetUrl.
        /// </summary>
        [SerializeField]
        private TMP_Text _activeNotBrowsingAdressField;
        
        /// <summary>
        /// Despite its name, this shows who is using the browser (see SetActiveUserName), not the
        /// URL.
        /// </summary>
        [SerializeField]
        private TMP_Text _viewerAddressField;

        [SerializeField]
        private Button _btnClearUrl;

        [SerializeField]
        private Button _btnGoTo;

        /// <summary>
        /// _btnBookmark and _btnIsBookmarked form a pair. SetBookmarkBtnState keeps exactly one of
        /// the two visible.
        /// </summary>
        [SerializeField]
        private Button _btnBookmark;
        
        [SerializeField]
        private Button _btnIsBookmarked;

        [SerializeField]
        private Button _btnOpenBookmarks;
        
        /// <summary>
        /// Its active state decides which title text OffsetLoadingSpinner measures.
        /// </summary>
        [SerializeField]
        private GameObject _titleBarGo;
        
        [SerializeField]
        private GameObject _titleBarActiveGo;
        
        [SerializeField]
        private TMP_Text _titleText;
        
        [SerializeField]
        private TMP_Text _titleTextActiveBrowsing;
        
        [SerializeField]
        private TMP_InputField _titleTextViewer;

        [SerializeField]
        private Button _closeBookmarksBtn;
        
        [Header("Bookmarks")]
        [SerializeField] 
        private BookmarkButton _bookmarkBtnPrefab;

        [SerializeField] 
        private GameObject _bookmarkListParent;
        
        /// <summary>
        /// Container for the instantiated bookmark buttons. It is emptied before each rebuild.
        /// </summary>
        [SerializeField] 
        private RectTransform _bookmarkList;
        
        // State Changing Buttons
        [Header("State Changing Buttons")]
        [SerializeField]
        private Button _btnRequestActiveBrowser;
        
        /// <summary>
        /// Every request button in this group, in any state panel, raises the same
        /// RequestActiveBrowserEvent.
        /// </summary>
        [SerializeField]
        private Button _btnRequestActiveBrowserFromViewer;
        
        [SerializeField]
        private Button _btnReleaseActiveBrowser;
        
        [SerializeField]
        private Button _btnTakeControl;
        
        [SerializeField]
        private Button _btnRequestActiveBrowserUrlActiveState;
        
        [SerializeField]
        private Button _btnRequestActiveBrowserUrlInactiveState;
        
        [SerializeField]
        private Button _btnRequestActiveBrowserUrlViewerState;
        
        [SerializeField]
        private Button _btnRequestActiveBrowserTitleViewerState;
        
        /// <summary>
        /// Image shown in the inactive panel. It holds the default texture after Setup and the
        /// generated thumbnail after leaving an active or viewer role.
        /// </summary>
        [Header("Thumbnail")]
        [SerializeField] 
        private Image _inactiveThumbnailGameObject;

        [SerializeField] 
        private Texture2D _defaultInactiveThumbnail;

        /// <summary>
        /// Starts as Unassigned, which maps to the inactive panel, and changes only in
        /// ChangeWebBrowserUIState.
        /// </summary>
        private WebBrowserViewer.WebBrowserRole _role = WebBrowserViewer.WebBrowserRole.Unassigned;

        private ViewerRoot _viewerRoot;
        private ContentEditMenu _contentMenu;
        private RectTransform _receivingSurfaceTransform;
        private RectTransform _uiRoot;
        /// <summary>
        /// Reused each frame so no new vector is built. Only x and z are overwritten, so y stays 1.
        /// </summary>
        private Vector3 _newVideoSurfaceScale = Vector3.one;

        /// <summary>
        /// Supplied from outside through SetGeneratedInactiveThumbnail. Shown when the UI leaves an
        /// Active, ActiveBrowsing or Viewer role.
        /// </summary>
        private Texture2D _generatedInactiveThumbnail;

        private string _defaultUnlockViewerBtnTooltip = "";
        private const string _customUnlockViewerBtnTooltip = "Viewer cannot be unlocked while browsing.";

        private BaseWebViewPrefab _webView;
        private Dictionary<WebBrowserViewer.WebBrowserRole, WebBrowserStateUI> _uiStateDict;

        /// <summary>
        /// Raised both by a list button's delete action and by the filled bookmark button.
        /// </summary>
        public event Action<Bookmark> BookmarkDeletedEvent;
        
        public event Action<string, string> BookmarkAddedEvent;
        public event Action RequestActiveBrowserEvent;

        public event Action TakeControlOfActiveBrowserEvent;
        public event Action ReleaseControlOfActiveBrowserEvent;
        
        /// <summary>
        /// Falls back to the surface's own RectTransform if nothing was cached before Start.
        /// </summary>
        private void Start()
        {
            if (_receivingSurfaceTransform == null)
            {
                _receivingSurfaceTransform = _recievingVideoSurface.GetComponent<RectTransform>();
            }
        }
        
        /// <summary>
        /// Runs after every Update of the frame, so layout uses the UI root size and title text as
        /// they stand for this frame.
        /// </summary>
        private void LateUpdate()
        {
            ScaleReceivingSurfaceWithUiRoot();
            OffsetLoadingSpinner();
        }

        /// <summary>
        /// Unsubscribes so the viewer root no longer calls into this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (_viewerRoot != null)
            {
                _viewerRoot.BoundsVisibilityChanged -= OnBoundsVisibilityChanged;
            }
        }

        /// <summary>
        /// Must be called before the UI is used: it registers the button listeners and takes the UI
        /// root from the viewer. If rootViewer is not a ViewerRoot, _uiRoot stays null and surface
        /// scaling is skipped.
        /// </summary>
        public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer contentViewer)
        {
            // we listen to nav button clicks and let the webbroswer instance do all the magic
            _btnGoBack.onClick.AddListener(OnBtnGoBack);
            _btnGoForward.onClick.AddListener(OnBtnGoForward);
            _btnRefresh.onClick.AddListener(OnBtnGoRefresh);
            _btnClearUrl.onClick.AddListener(OnBtnClearUrl);
            _btnGoTo.onClick.AddListener(OnBtnGoTo);
            _btnBookmark.onClick.AddListener(OnBtnBookmark);
            _btnIsBookmarked.onClick.AddListener(OnBtnIsBookmarked);
            _btnOpenBookmarks.onClick.AddListener(OnBtnOpenBookmark);
            _activeBrowsingAdressField.onSubmit.AddListener(OnTextSubmit);
            _closeBookmarksBtn.onClick.AddListener(OnBtnOpenBookmark);
            _btnRequestActiveBrowser.onClick.AddListener(OnBtnRequestActiveBrowser);
            _btnRequestActiveBrowserUrlActiveState.onClick.AddListener(BtnRequestActiveBrowserUrlActiveState);
            _btnRequestActiveBrowserUrlInactiveState.onClick.AddListener(BtnRequestActiveBrowserUrlInactiveState);
            _btnRequestActiveBrowserUrlViewerState.onClick.AddListener(BtnRequestActiveBrowserUrlViewerState);
            _btnRequestActiveBrowserTitleViewerState.onClick.AddListener(OnBtnRequestActiveBrowserTitle);
            _btnRequestActiveBrowserFromViewer.onClick.AddListener(OnBtnRequestActiveBrowser);
            _btnTakeControl.onClick.AddListener(OnBtnTakeControl);
            _btnReleaseActiveBrowser.onClick.AddListener(OnBtnReleaseControl);

            _viewerRoot = rootViewer as ViewerRoot;
            if (_viewerRoot != null)
            {
                _uiRoot = _viewerRoot.UIRoot;
                _contentMenu = _viewerRoot.UIRoot.GetComponentInChildren<ContentEditMenu>();
                _viewerRoot.BoundsVisibilityChanged += OnBoundsVisibilityChanged;
            }

            // Asks touch platforms for a search-style keyboard, since the field takes both URLs
            // and search terms.
            _activeBrowsingAdressField.keyboardType = TouchScreenKeyboardType.Search;
            
            SetBrowserThumbnailOnStart();
        }

        /// <summary>
        /// Shows the default thumbnail and resets the rotation, which SetThumbnailForInactiveState
        /// may later flip.
        /// </summary>
        private void SetBrowserThumbnailOnStart()
        {
            var sprite = Sprite.Create(_defaultInactiveThumbnail, 
                new Rect(0, 0, _defaultInactiveThumbnail.width, _defaultInactiveThumbnail.height), 
                new Vector2(_defaultInactiveThumbnail.width / 2f, _defaultInactiveThumbnail.height / 2f));
            _inactiveThumbnailGameObject.transform.localRotation = Quaternion.identity;
            _inactiveThumbnailGameObject.sprite = sprite;
        }

        /// <summary>
        /// Forwards hover visibility to the panel of the current role.
        /// </summary>
        private void OnBoundsVisibilityChanged(bool visible)
        {
            _uiStateDict[_role].ChangeUiStateOnHover(visible);
        }

        /// <summary>
        /// Every enum value used by this class gets an entry, so lookups by _role find a panel.
        /// </summary>
        private void PopulateUIStateDict()
        {
            _uiStateDict = new Dictionary<WebBrowserViewer.WebBrowserRole, WebBrowserStateUI>();
            _uiStateDict.Add(WebBrowserViewer.WebBrowserRole.Active, _activeState);
            _uiStateDict.Add(WebBrowserViewer.WebBrowserRole.Viewer, _viewerState);
            _uiStateDict.Add(WebBrowserViewer.WebBrowserRole.Inactive, _inactiveState);
            _uiStateDict.Add(WebBrowserViewer.WebBrowserRole.Unassigned, _inactiveState);
            _uiStateDict.Add(WebBrowserViewer.WebBrowserRole.ActiveBrowsing, _activeBrowsing);
            _uiStateDict.Add(WebBrowserViewer.WebBrowserRole.Terminated, _terminatedState);
        }
        
        /// <summary>
        /// OffsetLoadingSpinner reads _titleText, so an empty title here centres the spinner.
        /// </summary>
        public void SetTitle(string title)
        {
            _titleText.text = title;
            _titleTextActiveBrowsing.text = title;
            _titleTextViewer.text = title;
        }

        public TMP_InputField GetAddressField()
        {
            return _activeBrowsingAdressField;
        }

        public void SetSecureConnectionIconState(bool state)
        {
            _secureConnectionIcon.gameObject.SetActive(state);
        }

        public void SetUrl(string url)
        {
            _activeBrowsingAdressField.text = url;
            _activeNotBrowsingAdressField.text = url;
        }

        public void SetActiveUserName(string name)
        {
            _viewerAddressField.text = $"In use by '{name}'";
        }

        public void ParseWebviewReference(BaseWebViewPrefab webView)
        {
            _webView = webView;
        }

        public VideoSurface GetReceivingVideoSurface()
        {
            return _recievingVideoSurface;
        }

        public Texture2D GetGeneratedInactiveThumbnail()
        {
            return _generatedInactiveThumbnail;
        }
        public void SetGeneratedInactiveThumbnail(Texture2D generatedThumbnail)
        {
            _generatedInactiveThumbnail = generatedThumbnail;
        }

        /// <summary>
        /// Order matters. The thumbnail is chosen from the role being left, and that role's panel
        /// is hidden, before _role is replaced and the new panel shown. For example, going from
        /// Active to Inactive shows the generated thumbnail flipped on both axes, hides the Active
        /// panel and shows the Inactive one.
        /// </summary>
        public void ChangeWebBrowserUIState(WebBrowserViewer.WebBrowserRole role)
        {
            if (_uiStateDict == null)
            {
                PopulateUIStateDict();
            }
            
            CloseBookmarkList(role);
            SetAddressFieldEvents();
            SetThumbnailForInactiveState(_role);
            _uiStateDict[_role].SetInactiveOnDisable();
            
            _role = role;
            _uiStateDict[_role].SetActiveOnStart();
            SelectUrlInputField();
        }

        /// <summary>
        /// Keeps the bookmark list open only when the new role is ActiveBrowsing.
        /// </summary>
        private void CloseBookmarkList(WebBrowserViewer.WebBrowserRole role)
        {
            if (_bookmarkListParent.activeSelf)
            {
                if (role != WebBrowserViewer.WebBrowserRole.ActiveBrowsing)
                {
                    // close the bookmarklist if a role change happens - the bookmark list is only shown on browsing active mode
                    _bookmarkListParent.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Removing before adding keeps a single OnSubmit listener however many role changes occur.
        /// </summary>
        private void SetAddressFieldEvents()
        {
            _activeBrowsingAdressField.onSubmit.RemoveListener(OnSubmit);
            _activeBrowsingAdressField.onSubmit.AddListener(OnSubmit);
        }
        
        private void OnSubmit(string text)
        {
            ChangePage(_activeBrowsingAdressField.text);
        }

        /// <summary>
        /// Called with the role being left, and acts only for Active, ActiveBrowsing or Viewer with
        /// a generated texture present. The 180° Y turn mirrors the image. Active roles also get a
        /// 180° Z turn, which flips it upside down as well.
        /// </summary>
        private void SetThumbnailForInactiveState(WebBrowserViewer.WebBrowserRole role)
        {
            if (role != WebBrowserViewer.WebBrowserRole.Active && 
                role != WebBrowserViewer.WebBrowserRole.ActiveBrowsing &&
                role != WebBrowserViewer.WebBrowserRole.Viewer)
            {
                return;
            }
            
            if (_generatedInactiveThumbnail != null)
            {
                var sprite = Sprite.Create(_generatedInactiveThumbnail, 
                    new Rect(0, 0, _generatedInactiveThumbnail.width, _generatedInactiveThumbnail.height), 
                    new Vector2(_generatedInactiveThumbnail.width / 2f, _generatedInactiveThumbnail.height / 2f));
                var imageTransform = _inactiveThumbnailGameObject.transform;
                imageTransform.localRotation = role == WebBrowserViewer.WebBrowserRole.Active || role == WebBrowserViewer.WebBrowserRole.ActiveBrowsing
                    ? Quaternion.Euler(0, 180, 180) 
                    : Quaternion.Euler(0, 180, 0);
                _inactiveThumbnailGameObject.sprite = sprite;
            }
        }

        /// <summary>
        /// Focuses the address field only when entering ActiveBrowsing, ready for typing.
        /// </summary>
        private void SelectUrlInputField()
        {
            if (_role == WebBrowserViewer.WebBrowserRole.ActiveBrowsing)
            {
                _activeBrowsingAdressField.ActivateInputField();
            }
        }

        /// <summary>
        /// Rebuilds the whole list from the given bookmarks, in their order.
        /// </summary>
        public void BuildBookmarkListFromPlayerPrefs(List<Bookmark> bookmarks)
        {
            ClearBookmarkList();

            foreach (var bookmark in bookmarks)
            {
                AddNewBookmarkBtnToList(bookmark.Title, bookmark.Url);
            }
        }
        
        /// <summary>
        /// Destroy takes effect at the end of the frame. Only active children are found, as
        /// GetComponentsInChildren is called without includeInactive.
        /// </summary>
        private void ClearBookmarkList()
        {
            foreach (var btn in _bookmarkList.GetComponentsInChildren<BookmarkButton>())
            {
                Destroy(btn.gameObject);
            }
        }
        
        /// <summary>
        /// Selecting the button loads its URL. Its delete action raises BookmarkDeletedEvent with
        /// that button's bookmark.
        /// </summary>
        private void AddNewBookmarkBtnToList(string pageTitle, string url)
        {
            var bookmarkBtn = InstantiateBookmarkButton(_bookmarkList);
            
            bookmarkBtn.SetupButton(pageTitle, url, OnBookmarkButtonSelected, delegate(BookmarkButton btn) {
                BookmarkDeletedEvent?.Invoke(btn.Bookmark);
            });
        }

        private BookmarkButton InstantiateBookmarkButton(RectTransform parent)
        {
            return Instantiate(_bookmarkBtnPrefab, parent);
        }

        /// <summary>
        /// Does nothing until a webview exists. Otherwise it closes the list before loading the
        /// chosen URL.
        /// </summary>
        private void OnBookmarkButtonSelected(BookmarkButton button)
        {
            if (_webView != null && _webView.WebView != null)
            {
                _bookmarkListParent.SetActive(false);
                _webView.WebView.LoadUrl(button.Url);
                var customAnalyticsEvent = new CustomAnalyticsEvent("WebBrowserBookmarkClicked", new Dictionary<string, object>());
            }
        }

        /// <summary>
        /// Only in Viewer role: makes the stream surface follow the UI root size. The surface is
        /// scaled in x and z, so the root's height drives z. For example, a sizeDelta of 1920×1080
        /// gives a scale of (192, 1, 108).
        /// </summary>
        private void ScaleReceivingSurfaceWithUiRoot()
        {
            if (_role != WebBrowserViewer.WebBrowserRole.Viewer)
            {
                return;
            }

            if (_receivingSurfaceTransform == null || _uiRoot == null)
            {
                return;
            }

            _newVideoSurfaceScale.x = _uiRoot.sizeDelta.x / 10;
            _newVideoSurfaceScale.z = _uiRoot.sizeDelta.y / 10;
            
            _receivingSurfaceTransform.localScale = _newVideoSurfaceScale;
        }

        /// <summary>
        /// An empty title centres the spinner horizontally. Otherwise it is moved left by half the
        /// width of whichever title is shown, plus the offset. The current y is kept.
        /// </summary>
        private void OffsetLoadingSpinner()
        {
            if (_titleText.text == "")
            {
                _loadingSpinnerAnimatorActive.transform.localPosition = new Vector3(0f, 
                    _loadingSpinnerAnimatorActive.transform.localPosition.y, 0f);
                return;
            }
            
            var size = _titleBarGo.activeSelf
                ? (-_titleText.textBounds.size.x / 2 - _animationSpinnerOffset)
                : (-_titleTextActiveBrowsing.textBounds.size.x / 2 - _animationSpinnerOffset);
            _loadingSpinnerAnimatorActive.transform.localPosition = new Vector3(size,
                _loadingSpinnerAnimatorActive.transform.localPosition.y, 0f);
        }

        public void SetForwardBtnInteractable(bool interactable)
        {
            _btnGoForward.interactable = interactable;
        }
        
        public void SetBackwardBtnInteractable(bool interactable)
        {
            _btnGoBack.interactable = interactable;
        }
        
        /// <summary>
        /// Shows the filled button when the page is bookmarked and the empty one otherwise.
        /// </summary>
        public void SetBookmarkBtnState(bool isBookmarked)
        {
            _btnIsBookmarked.gameObject.SetActive(isBookmarked);
            _btnBookmark.gameObject.SetActive(!isBookmarked);
        }

        public void SetBookmarkBtnInteractableState(bool state)
        {
            _btnIsBookmarked.interactable = state;
            _btnBookmark.interactable = state;
        }

        public void ActivateSpinnerReaching()
        {
            _loadingSpinnerAnimatorActive.SetTrigger(_animReachingTrigger);
        }
        
        public void ActivateSpinnerLoading()
        {
            _loadingSpinnerAnimatorActive.SetTrigger(_animLoadingTrigger);
        }

        public void SetSpinnerEnable(bool enable)
        {
            _loadingSpinnerAnimatorActive.gameObject.SetActive(enable);
        }

        /// <summary>
        /// ParseWebviewReference must have run before the navigation buttons are used; these
        /// handlers check only the inner WebView.
        /// </summary>
        private void OnBtnGoBack()
        {
            if (_webView.WebView != null)
            {
                _webView.WebView.GoBack();
            }
        }

        private void OnBtnGoForward()
        {
            if(_webView.WebView != null)
            {
                _webView.WebView.GoForward();
            }
        }

        /// <summary>
        /// If the view is on about:blank and the field holds URL-like text, that address is loaded,
        /// because reloading would only reload the blank page.
        /// </summary>
        private void OnBtnGoRefresh()
        {
            if(_webView.WebView != null)
            {
                if (_webView.WebView.Url == "about:blank" && IsValidURL(_activeBrowsingAdressField.text))
                {
                    _webView.WebView.LoadUrl(_activeBrowsingAdressField.text);
                }
                else
                {
                    _webView.WebView.Reload();
                }
            }
        }

        /// <summary>
        /// Deactivating then activating refocuses the cleared field, so the user can type a new
        /// address straight away.
        /// </summary>
        private void OnBtnClearUrl()
        {
            _activeBrowsingAdressField.text = "";
            _activeBrowsingAdressField.DeactivateInputField();
            _activeBrowsingAdressField.ActivateInputField();
        }

        private void OnTextSubmit(string text)
        {
            if (_webView.WebView != null)
            {
                ChangePage(text);
            }
        }

        private void OnBtnGoTo()
        {
            if (_webView.WebView != null)
            {
                ChangePage(_activeBrowsingAdressField.text);
            }
        }

        /// <summary>
        /// Passes URL first and title second, matching BookmarkAddedEvent's parameter order.
        /// </summary>
        private void OnBtnBookmark()
        {
            if (_webView.WebView != null)
            {
                var url = _webView.WebView.Url;
                var title = _webView.WebView.Title;
                BookmarkAddedEvent?.Invoke(url, title);
            }
        }
        /// <summary>
        /// Tapping the filled bookmark icon asks to remove the current page, built as a Bookmark
        /// from its URL and title.
        /// </summary>
        private void OnBtnIsBookmarked()
        {
            if (_webView.WebView != null)
            {
                var url = _webView.WebView.Url;
                var title = _webView.WebView.Title;
                BookmarkDeletedEvent?.Invoke(new Bookmark(url, title));
            }
        }
        /// <summary>
        /// Also bound to the close button, so both buttons toggle the list.
        /// </summary>
        private void OnBtnOpenBookmark()
        {
            if (_webView.WebView != null)
            {
                if (_bookmarkListParent != null)
                {
                    _bookmarkListParent.SetActive(!_bookmarkListParent.activeSelf);
                }
            }
        }

        /// <summary>
        /// On initial request, the viewer can be browsed and all webview inputs are sent to the active browser
        /// </summary>
        private void OnBtnRequestActiveBrowser()
        {
            RequestActiveBrowserEvent?.Invoke();
        }
        
        /// <summary>
        /// On initial request, the viewer can be browsed and all webview inputs are sent to the active browser
        /// </summary>
        private void BtnRequestActiveBrowserUrlActiveState()
        {
            RequestActiveBrowserEvent?.Invoke();
        }
        
        /// <summary>
        /// Like the other request handlers, it only raises RequestActiveBrowserEvent.
        /// </summary>
        private void BtnRequestActiveBrowserUrlInactiveState()
        {
            RequestActiveBrowserEvent?.Invoke();
        }
        
        private void BtnRequestActiveBrowserUrlViewerState()
        {
            RequestActiveBrowserEvent?.Invoke();
        }
        
        private void OnBtnRequestActiveBrowserTitle()
        {
            RequestActiveBrowserEvent?.Invoke();
        }
        
        /// <summary>
        /// Becomes and keeps the active browser until the user releases the control
        /// </summary>
        private void OnBtnTakeControl()
        {
            TakeControlOfActiveBrowserEvent?.Invoke();
        }

        /// <summary>
        /// Releasing active browser role and becoming viewer again
        /// </summary>
        private void OnBtnReleaseControl()
        {
            ReleaseControlOfActiveBrowserEvent?.Invoke();
        }
        
        public void ChangePage(string userinput)
        {
            if (IsValidURL(userinput))
            {
                _webView.WebView.LoadUrl(userinput);
            }
            else
            {
                string finalurl = BuildGoogleSearch(userinput);
                _webView.WebView.LoadUrl(finalurl);
            }
            
            var customAnalyticsEvent = new CustomAnalyticsEvent("WebBrowserGoToUrl", new Dictionary<string, object>());
        }

        /// <summary>
        /// Accepts an optional http or https prefix, a host with at least one dot, and at least one
        /// more character after it. "example.com" matches, and so does "example.co" followed by the
        /// final "m". "localhost", "a.b" and any text with a space fail, so they become searches.
        /// </summary>
        private bool IsValidURL(string URL)
        {
            string Pattern = @"^(?:http(s)?:\/\/)?[\w.-]+(?:\.[\w\.-]+)+[\w\-\._~:/?#[\]@!\$&'\(\)\*\+,;=.]+$";
            Regex Rgx = new Regex(Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return Rgx.IsMatch(URL);
        }
    

        /// <summary>
        /// Lowercases the input, URL-encodes it (spaces become "+"), and asks for results starting
        /// at the first one.
        /// </summary>
        string BuildGoogleSearch(string userInput)
        {
            return "https://www.google.com/search?q=" + HttpUtility.UrlEncode(userInput.ToLower()) + "&start=" + 0.ToString();
        }
    }
}
