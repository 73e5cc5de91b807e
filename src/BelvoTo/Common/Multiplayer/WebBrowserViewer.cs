/*
 * Runs a shared, multiplayer web browser panel whose behaviour depends on a role. The local user
 * may run the live web view (Active), drive it with keys and scrolling (ActiveBrowsing), watch a
 * remote user's stream on a video surface (Viewer), or see a static state. ChangeWebBrowserState
 * is the only place the role is assigned after start-up. It grabs a thumbnail of the outgoing
 * view, then updates movement lock, owner lock, colliders, per-role state objects, the web view
 * instance and the video surface in a fixed order. LoadContentForType wires UI, bookmark, teleport
 * and menu events and registers with an InternetBrowserManager, which supplies the active user's
 * id and channel and receives page URL and title updates. Page events from the web view drive the
 * URL field, title, bookmark button, navigation buttons and loading spinner.
 */
using Agora.Rtc;
using Microsoft.MixedReality.Toolkit.Input;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.UiKeyboard;
using BelvoTo.Utilities;
using BelvoTo.XRCore.Teleport;
using Vuplex.WebView;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using Synergy.SynergyAppState.Browser;
using Synergy.Modules.PopupSystem;
using Synergy.Common.Multiplayer;

namespace BelvoTo.Common.Multiplayer
{
    /// <summary>
    /// Browser viewer placed under a viewer root; it scales its parent transform to the browser's
    /// proportions and can add a grabbable title bar collider to that parent.
    /// </summary>
    public class WebBrowserViewer : Base2DViewer
    {
        /// <summary>
        /// Each role has a matching state GameObject, paired in FillOutRoleObjectCorrelation. Only
        /// Active and ActiveBrowsing keep a live web view instance; every other role destroys it in
        /// SetupBrowserPrefab.
        /// </summary>
        public enum WebBrowserRole
        {
            Active = 0,
            Viewer = 1,
            Inactive = 2,
            Unassigned = 3,
            /// <summary>
            /// The only role that locks movement, takes the owner lock, disables the root collider,
            /// and forwards keyboard and scroll input to the page.
            /// </summary>
            ActiveBrowsing = 4,
            Terminated = 5
        }

        /// <summary>
        /// Width and height are divided by 1000 in ScaleViewerToContent, so 1600 by 900 gives the
        /// parent a scale of (1.6, 0.9, 1).
        /// </summary>
        [SerializeField]
        private float _width = 1600f;
        [SerializeField]
        private float _height = 900f;
        [SerializeField] 
        private float _vrDragThreshold = 25f;
        /// <summary>
        /// Measured in accumulated frame time by DeactivateLoadingSpinnerOnTimeout, after which the
        /// spinner is hidden even if the page is still loading.
        /// </summary>
        [SerializeField] 
        private float _loadingSpinnerTimeoutTimeInSeconds = 10f;

        /// <summary>
        /// SetAllStatesInactive calls SetActive on every one of these objects, so each must be
        /// assigned in the inspector.
        /// </summary>
        [Header("States")]
        [SerializeField]
        private GameObject _activeState;
        [SerializeField]
        private GameObject _viewerState;
        [SerializeField]
        private GameObject _inActiveState;
        [SerializeField]
        private GameObject _unassignedState;
        [SerializeField]
        private GameObject _activeBrowsingState;
        [SerializeField]
        private GameObject _terminatedState;

        [Header("UI Prefabs")]
        [SerializeField]
        private GameObject _webBrowserUIPrefab;
        
        [Header("Keyboard")]
        [SerializeField]
        private GameObject _keyboardPrefab;

        [Header("Messages")]
        [SerializeField]
        private string _audioOnlyLocalMessage = "Note: Only the operator (currently you)\nwill hear sound from a web browser";

        [Header("Title Bar Collider")]
        [SerializeField]
        private bool _makeTitleBarGrabbable = true;

        /// <summary>
        /// Center and size are set on a collider on the parent object, so they are in that parent's
        /// local space and stretch with the scale that ScaleViewerToContent applies.
        /// </summary>
        [SerializeField]
        Vector3 _titleBarColliderCenter = new Vector3(0, 0.55f, 0);

        [SerializeField]
        private Vector3 _titleBarColliderSize = new Vector3(1f, 0.1f, 0.01f);

        private TeleportManager _teleportManager;
        private CanvasWebViewPrefab _webView;
        private BoxCollider _viewerRootCollider;
        private BoxCollider _titleBarCollider;
        /// <summary>
        /// Starts empty and is filled in LoadContentForType. SetBrowserUi indexes it by the current
        /// role, so it must be filled before SetBrowserUi first runs.
        /// </summary>
        private Dictionary<WebBrowserRole, GameObject> _dictRoleObjectCorrelation = new Dictionary<WebBrowserRole, GameObject>();
        /// <summary>
        /// Starts as Inactive, so a first request for Inactive takes the same-role path in
        /// ChangeWebBrowserState and only refreshes the video surface.
        /// </summary>
        private WebBrowserRole _role = WebBrowserRole.Inactive;
        /// <summary>
        /// Raised with the old and new role after the movement lock and audio warning are updated,
        /// but before colliders, locks, state objects and the web view change.
        /// </summary>
        public event Action<WebBrowserRole, WebBrowserRole> WebBrowserRoleChanged;
        private KeyboardManager _keyboardManager;
        private UiKeyboard.UiKeyboard _activeKeyboard;
        private InternetBrowserManager _internetBrowserManager;
        /// <summary>
        /// Default address used only when the stored setup has no URL. Setup replaces it with a
        /// stored non-empty value, and title change events replace it while browsing.
        /// </summary>
        string _url = "https://portal.example/welcome/";
        string _pageTitle = "";
        private WebBrowserUI _webBrowserUI;
        private ContentEditMenu _contentMenu;
        private WebBrowserMouseWheelScrollHandler _scrollHandler;
        /// <summary>
        /// Holds the viewer root's toggle lock from the moment ActiveBrowsing began, so the toggle
        /// lock can be put back after the owner lock is released.
        /// </summary>
        private bool _wasToggleLocked;
        /// <summary>
        /// Creates an empty setup on the viewer root when none exists, so reads of Url and
        /// WebPageTitle never hit a missing setup. The `as` cast yields null if the root holds a
        /// setup of another type; UpdateViewerStates checks for that.
        /// </summary>
        private WebBrowserViewerSetup WebBrowserViewerSetup
        {
            get
            {
                if (_viewerRoot.ContentViewerSetup == null)
                {
                    _viewerRoot.ContentViewerSetup = new WebBrowserViewerSetup();
                }
                return _viewerRoot.ContentViewerSetup as WebBrowserViewerSetup;
            }
        }
        private SynergyBackendUserSettings _userData;
        /// <summary>
        /// Each handle is kept so that starting the coroutine again first stops the earlier run
        /// instead of letting two run together.
        /// </summary>
        private Coroutine _setVideoSurfaceCoroutine;
        private Coroutine _loadingSpinnerTimeoutCoroutine;
        private NavigationInputState _navigationInputState;
        private PlatformState _platformState;

        /// <summary>
        /// For scenario steps, showing the content asks the browser manager for the current browser
        /// state, and hiding it forces the Inactive role. Viewers outside scenario steps only pass
        /// the value to the base class.
        /// </summary>
        public override bool contentShown
        {
            get
            {
                return base.contentShown;
            }
            set
            {
                base.contentShown = value;
                if (value)
                {
                    if (_viewerRoot.IsScenarioStep)
                    {
                        _internetBrowserManager?.GetBrowserState(this, _viewerRoot);
                    }
                }
                else
                {
                    if (_viewerRoot.IsScenarioStep)
                    {
                        ChangeWebBrowserState(WebBrowserRole.Inactive);
                    }
                }
            }
        }

        /// <summary>
        /// Movement is unlocked for this key here as well, since destroying the viewer during
        /// ActiveBrowsing would otherwise leave the lock taken in ChangeWebBrowserState held.
        /// </summary>
        private void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions<WebBrowserViewer>(this);
            _navigationInputState?.MovementLock?.UnlockForKey(this);
            if (_webBrowserUI != null)
            {
                _webBrowserUI.BookmarkDeletedEvent -= OnBookmarkDeletedEvent;
                _webBrowserUI.BookmarkAddedEvent -= OnBookmarkAddedEvent;
                _webBrowserUI.RequestActiveBrowserEvent -= OnRequestActiveBrowserEvent;
                _webBrowserUI.TakeControlOfActiveBrowserEvent -= OnTakeControlOfActiveBrowserEvent;
                _webBrowserUI.ReleaseControlOfActiveBrowserEvent -= OnReleaseControlOfActiveBrowserEvent;
            }

            if (_contentMenu != null)
            {
                _contentMenu.WebBrowserReleaseButtonPressedEvent -= OnWebBrowserReleaseButtonPressedEvent;
            }

            if (_teleportManager != null)
            {
                _teleportManager.OnTeleportComplete -= OnTeleportComplete;
            }

            if (_keyboardManager != null)
            {
                _keyboardManager.CloseKeyboard(_activeKeyboard);
            }
        }

        /// <summary>
        /// Escape and the right mouse button are both checked every frame; either one drops
        /// ActiveBrowsing back to Active and does nothing in other roles.
        /// </summary>
        public void Update()
        {
            ChangeActiveBrowsingRoleOnInput(KeyCode.Escape);
            ChangeActiveBrowsingRoleOnInput(KeyCode.Mouse1);
        }

        private void LateUpdate()
        {
            HandleMouseWheelScroll();
        }
        
        /// <summary>
        /// GetKeyDown is true only in the frame the key goes down, so holding the key causes a
        /// single role change.
        /// </summary>
        private void ChangeActiveBrowsingRoleOnInput(KeyCode inputKey)
        {
            if (Input.GetKeyDown(inputKey))
            {
                if (_role == WebBrowserRole.ActiveBrowsing)
                {
                    ChangeWebBrowserState(WebBrowserRole.Active);
                }
            }
        }

        /// <summary>
        /// Sends only a vertical scroll of the handler's Delta, and only while ActiveBrowsing. A
        /// live web view and a scroll handler component on the same object are both required.
        /// </summary>
        private void HandleMouseWheelScroll()
        {
            if (_scrollHandler != null && _webView != null && _webView.WebView != null)
            {
                if (_role == WebBrowserRole.ActiveBrowsing)
                {
                    _webView.WebView.Scroll(new Vector2(0, _scrollHandler.Delta));
                }
            }
        }

        public WebBrowserRole GetBrowserRole()
        {
            return _role;
        }

        /// <summary>
        /// Refreshes the setup from the current URL and title first, so the returned setup matches
        /// the page being shown.
        /// </summary>
        public override ContentViewerSetup GetSpecificContentViewerSetup()
        {
            UpdateViewerStates();
            return WebBrowserViewerSetup;
        }

        public override void UpdateViewerStates()
        {
            if (WebBrowserViewerSetup == null) return;
            WebBrowserViewerSetup.Url = _url;
            WebBrowserViewerSetup.WebPageTitle = _pageTitle;
        }

        private void FillOutRoleObjectCorrelation()
        {
            _dictRoleObjectCorrelation = new Dictionary<WebBrowserRole, GameObject>
            {
                { WebBrowserRole.Active, _activeState},
                { WebBrowserRole.Viewer, _viewerState},
                { WebBrowserRole.Inactive, _inActiveState},
                { WebBrowserRole.Unassigned, _unassignedState},
                { WebBrowserRole.ActiveBrowsing, _activeBrowsingState },
                { WebBrowserRole.Terminated, _terminatedState }
            };
        }

        /// <summary>
        /// Stored URL and title overwrite the defaults only when non-empty; an empty stored string
        /// keeps the default URL and empty title.
        /// </summary>
        public override void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, out SynergyHttpError setupError)
        {
            base.Setup(contentParent, viewerRoot, contentSetup, out setupError);
            _navigationInputState = SynergyStateManager.GetSingleton<NavigationInputState>(this);
            _platformState = SynergyStateManager.GetSingleton<PlatformState>(this);
            if (!string.IsNullOrEmpty(WebBrowserViewerSetup.Url)) _url = WebBrowserViewerSetup.Url;
            if (!string.IsNullOrEmpty(WebBrowserViewerSetup.WebPageTitle)) _pageTitle = WebBrowserViewerSetup.WebPageTitle;
            UpdateFormattedDisplayName();
        }

        /// <summary>
        /// Ordering matters here: the role dictionary must be filled before SetBrowserUi indexes
        /// it, and the UI object must exist before bookmarks, events and URL info are applied to
        /// it. The success callback is invoked only after registration with the browser manager.
        /// The initial Inactive role shows its state object without creating a web view.
        /// </summary>
        protected override void LoadContentForType()
        {
            InstantiateTitleBarCollider();

            FillOutRoleObjectCorrelation();
            ScaleViewerToContent();
            var instantiatedUi = _viewerRoot.AddCustomContentUiObject(_webBrowserUIPrefab);
            _contentMenu = _viewerRoot.UIRoot.GetComponentInChildren<ContentEditMenu>();
            if (_contentMenu != null)
            {
                _contentMenu.WebBrowserReleaseButtonPressedEvent += OnWebBrowserReleaseButtonPressedEvent;
            }

            // Subscribing to the bookmark setting makes changes made elsewhere rebuild this
            // viewer's bookmark list.
            _userData = SynergyStateManager.GetSingleton<SynergyBackendUserSettings>();
            SynergyStateManager.Subscribe<WebBrowserViewer>(this, OnBookmarkSettingsChanged, _userData.BookMarks);

            _webBrowserUI = instantiatedUi.GetComponent<WebBrowserUI>();
            _webBrowserUI.BuildBookmarkListFromPlayerPrefs(_userData.BookMarks.Value);
            _webBrowserUI.BookmarkDeletedEvent += OnBookmarkDeletedEvent;
            _webBrowserUI.BookmarkAddedEvent += OnBookmarkAddedEvent;
            _webBrowserUI.RequestActiveBrowserEvent += OnRequestActiveBrowserEvent;
            _webBrowserUI.TakeControlOfActiveBrowserEvent += OnTakeControlOfActiveBrowserEvent;
            _webBrowserUI.ReleaseControlOfActiveBrowserEvent += OnReleaseControlOfActiveBrowserEvent;
            _teleportManager = MonoSingleton<TeleportManager>.Instance;
            if (_teleportManager != null)
            {
                _teleportManager.OnTeleportComplete += OnTeleportComplete;
            }
            DeactivateTitleBarOnWebBrowser();
            SetBrowserUi();
            SetBrowserUiInfo(_url, _pageTitle);
            // The manager may be missing; several handlers check it for null before using it.
            _internetBrowserManager = FindObjectOfType<InternetBrowserManager>();
            if (_internetBrowserManager != null)
            {
                _internetBrowserManager.RegisterBrowserInstance(this, _viewerRoot);
            }
            _keyboardManager = FindObjectOfType<KeyboardManager>();
            _scrollHandler = GetComponent<WebBrowserMouseWheelScrollHandler>();
            _contentLoadedSuccesfully.Invoke();
        }

        /// <summary>
        /// The collider goes on the parent of this component, which is the same transform
        /// ScaleViewerToContent scales.
        /// </summary>
        private void InstantiateTitleBarCollider()
        {
            if (!_makeTitleBarGrabbable)
            {
                return;
            }
            var viewerRootParent = transform.parent;
            var tempTitleBarCollider = viewerRootParent.gameObject.AddComponent<BoxCollider>();
            tempTitleBarCollider.center = _titleBarColliderCenter;
            tempTitleBarCollider.size = _titleBarColliderSize;
            _titleBarCollider = tempTitleBarCollider;
        }

        private void OnWebBrowserReleaseButtonPressedEvent()
        {
            if (_role == WebBrowserRole.ActiveBrowsing)
            {
                ChangeWebBrowserState(WebBrowserRole.Active);
            }
        }

        /// <summary>
        /// A completed teleport ends ActiveBrowsing, which also releases the movement lock and the
        /// owner lock.
        /// </summary>
        private void OnTeleportComplete(Vector3 position)
        {
            if (_role == WebBrowserRole.ActiveBrowsing)
            {
                ChangeWebBrowserState(WebBrowserRole.Active);
            }
        }

        /// <summary>
        /// Hides the content menu's title bar, but only when both the viewer root and the menu
        /// exist.
        /// </summary>
        private void DeactivateTitleBarOnWebBrowser()
        {
            if (_viewerRoot == null || _contentMenu == null)
            {
                return;
            }
            _contentMenu.SetHideTitleBar(true);
        }

        private void OnBookmarkSettingsChanged()
        {
            if (_webBrowserUI != null)
            {
                _webBrowserUI.BuildBookmarkListFromPlayerPrefs(_userData.BookMarks);
            }
        }

        /// <summary>
        /// Matches stored bookmarks by URL rather than by reference. If several share the URL, only
        /// the last match is removed in this call, though the bookmark button is cleared on the
        /// first match. The analytics event is sent even when nothing matched.
        /// </summary>
        private void OnBookmarkDeletedEvent(Bookmark bookmark)
        {
            Bookmark bookmarkForRemoval = null;
            foreach (Bookmark b in _userData.BookMarks.Value)
            {
                if (b.Url == bookmark.Url)
                {
                    bookmarkForRemoval = b;

                    if (_webBrowserUI != null)
                    {
                        _webBrowserUI.SetBookmarkBtnState(false);
                    }
                }
            }
            if (bookmarkForRemoval != null)
            {
                _userData.CallbackHandler.RemoveBookmarksFromPlayerSettings(bookmarkForRemoval);
            }

            new CustomAnalyticsEvent("WebBrowserBookmarkDeleted", new Dictionary<string, object>());
        }

        /// <summary>
        /// Adding is skipped when the list already holds an equal bookmark, but the bookmark button
        /// is still set to filled and the analytics event still sent.
        /// </summary>
        private void OnBookmarkAddedEvent(string bookmarkUrl, string bookmarkTitle)
        {
            var bookmark = new Bookmark(bookmarkUrl, bookmarkTitle);

            if (!_userData.BookMarks.Value.Contains(bookmark))
            {
                _userData.CallbackHandler.AddBookmarkToPlayerSettings(bookmark);
            }
            if (_webBrowserUI != null)
            {
                _webBrowserUI.SetBookmarkBtnState(true);
            }

            new CustomAnalyticsEvent("WebBrowserBookmarkAdded", new Dictionary<string, object>());
        }

        /// <summary>
        /// Sends the request to the manager using this viewer's unique id and the ActiveBrowsing
        /// role; the local role is not changed here.
        /// </summary>
        private void OnRequestActiveBrowserEvent()
        {
            if (_internetBrowserManager == null || _viewerRoot == null) return;

            _internetBrowserManager.RequestActiveBrowser(ContentViewerUniqueIdManager.GetUniqueId(_viewerRoot.gameObject), WebBrowserRole.ActiveBrowsing, "");
            new CustomAnalyticsEvent("WebBrowserRequestActivate", new Dictionary<string, object>());
        }

        private void OnTakeControlOfActiveBrowserEvent()
        {
            ChangeWebBrowserState(WebBrowserRole.ActiveBrowsing);
            new CustomAnalyticsEvent("WebBrowserTakeControl", new Dictionary<string, object>());
        }

        private void OnReleaseControlOfActiveBrowserEvent()
        {
            ChangeWebBrowserState(WebBrowserRole.Active);
            new CustomAnalyticsEvent("WebBrowserReleaseControl", new Dictionary<string, object>());
        }

        /// <summary>
        /// Async void, so callers do not wait for it. A request for the current role only refreshes
        /// the video surface, which rebinds a Viewer to the manager's current active user. The
        /// thumbnail is awaited before _role changes so it can capture the outgoing web view or
        /// stream before SetupBrowserPrefab destroys or hides it.
        /// </summary>
        public async void ChangeWebBrowserState(WebBrowserRole role)
        {
            // Captured before any change so the keyboard can be closed at the end when
            // ActiveBrowsing is being left.
            bool wasActiveBrowsing = _role == WebBrowserRole.ActiveBrowsing;
            if (role == _role)
            {
                SetReceivingStreamSurface(_role == WebBrowserRole.Viewer);
                return;
            }
            await CreateThumbnailForInactiveState(role, _role);
            Debug.Log($"[Webbrowser] Changing Browser Role from {_role} to {role}");
            WebBrowserRole oldRole = _role;
            _role = role;
            if (_role == WebBrowserRole.ActiveBrowsing)
            {
                _navigationInputState?.MovementLock?.LockForKey(this);
            }
            else
            {
                _navigationInputState?.MovementLock?.UnlockForKey(this);
            }

            AudioWarningOnStateChange(oldRole, role);

            WebBrowserRoleChanged?.Invoke(oldRole, role);
            SetColliderState();
            SetWebBrowserLock();
            // Hiding all state objects before SetBrowserUi shows the new role's object means
            // exactly one state object stays visible. SetupBrowserPrefab comes after so
            // reparenting targets a state object that is already active.
            SetAllStatesInactive();
            SetBrowserUi();
            SetupBrowserPrefab();
            SetReceivingStreamSurface(_role == WebBrowserRole.Viewer);
            SetTitleBarColliderActive();
            SetActiveUserName();
            if (_role != WebBrowserRole.ActiveBrowsing && wasActiveBrowsing)
            {
                ShowKeyboard(false);
            }
        }

        /// <summary>
        /// Warns only on entry into Active or ActiveBrowsing from another role. For example, Viewer
        /// to Active shows the popup, while Active to ActiveBrowsing and back stays silent.
        /// </summary>
        private void AudioWarningOnStateChange(WebBrowserRole oldRole, WebBrowserRole role)
        {
            switch (oldRole)
            {
                case WebBrowserRole.Active:
                case WebBrowserRole.ActiveBrowsing:
                    break;
                case WebBrowserRole.Inactive:
                case WebBrowserRole.Terminated:
                case WebBrowserRole.Viewer:
                case WebBrowserRole.Unassigned:
                default:
                    if (role == WebBrowserRole.Active || 
                        role == WebBrowserRole.ActiveBrowsing)
                    {
                        PopupSettings popupSettings = new PopupSettings()
                        {
                            MessageType = PopupManager.MessageType.warning,
                            Message = _audioOnlyLocalMessage,
                            ActiveTime = 3
                        };
                        MonoSingleton<PopupManager>.Instance.CallFadePopup(popupSettings);
                    }
                    break;
            }
        }

        /// <summary>
        /// The title bar can be grabbed only in Active or Inactive; it is disabled during
        /// ActiveBrowsing, Viewer, Unassigned and Terminated.
        /// </summary>
        private void SetTitleBarColliderActive()
        {
            if (_titleBarCollider == null)
            {
                return;
            }
            _titleBarCollider.enabled = _role == WebBrowserRole.Active || _role == WebBrowserRole.Inactive;
        }

        /// <summary>
        /// The root collider is looked up once and cached. It is turned off during ActiveBrowsing,
        /// apparently so that pointer input goes to the page instead of the viewer root.
        /// </summary>
        private void SetColliderState()
        {
            if (_viewerRoot == null)
            {
                return;
            }
            if (_viewerRootCollider == null)
            {
                _viewerRootCollider = _viewerRoot.GetComponent<BoxCollider>();
            }

            if (_viewerRootCollider != null)
            {
                _viewerRootCollider.enabled = _role != WebBrowserRole.ActiveBrowsing;
            }
        }

        /// <summary>
        /// Looks up the nickname of the Photon player whose ActorNumber equals the manager's active
        /// user id. If no player matches, an empty name is shown.
        /// </summary>
        private void SetActiveUserName()
        {
            if (_webBrowserUI == null || _internetBrowserManager == null)
            {
                return;
            }
            string userName = "";
            foreach (var p in PhotonNetwork.PlayerList)
            {
                if (p.ActorNumber == _internetBrowserManager.GetActiveUserId())
                {
                    userName = p.NickName;
                }
            }
            _webBrowserUI.SetActiveUserName(userName);
        }

        /// <summary>
        /// The owner lock is keyed by the local actor number as a string. When a non-browsing role
        /// is entered, the lock is released only if this player holds it, and a toggle lock noted
        /// when browsing began is set again and then forgotten.
        /// </summary>
        private void SetWebBrowserLock()
        {
            string player = PhotonNetwork.LocalPlayer.ActorNumber.ToString();
            if (_role == WebBrowserRole.ActiveBrowsing)
            {
                _wasToggleLocked = _viewerRoot.IsToggleLocked;
                _viewerRoot.SetOwnerLock(player);
            }
            else
            {
                if (_viewerRoot.OwnerId == player)
                {
                    _viewerRoot.ReleaseOwnerLock(player);
                    if (_wasToggleLocked)
                    {
                        _viewerRoot.SetToggleLock(true);
                        _wasToggleLocked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Viewer rebinds the surface to the active user through a fresh coroutine, stopping any
        /// earlier run first; every other role just disables the surface.
        /// </summary>
        private void SetReceivingStreamSurface(bool active)
        {
            var receivingVideoSurface = _webBrowserUI.GetReceivingVideoSurface();
            if (receivingVideoSurface == null)
            {
                return;
            }
            if (active)
            {
                Debug.Log($"Receiving surface listening to user with ID: {(uint)_internetBrowserManager.GetActiveUserId()}");
                if (_setVideoSurfaceCoroutine != null)
                {
                    StopCoroutine(_setVideoSurfaceCoroutine);
                    _setVideoSurfaceCoroutine = null;
                }
                _setVideoSurfaceCoroutine = StartCoroutine(SetVideoSurfaceCoroutine(receivingVideoSurface));
            }
            else
            {
                receivingVideoSurface.SetEnable(false);
            }
        }

        /// <summary>
        /// Disables the surface, binds it to the active user's id (cast to uint) and channel as a
        /// remote source, then enables it. Each step is separated by an end-of-frame wait.
        /// </summary>
        private IEnumerator SetVideoSurfaceCoroutine(VideoSurface videoSurface)
        {
            videoSurface.SetEnable(false);
            yield return new WaitForEndOfFrame();
            videoSurface.SetForUser((uint)_internetBrowserManager.GetActiveUserId(), _internetBrowserManager.GetActiveChannelName(), VIDEO_SOURCE_TYPE.VIDEO_SOURCE_REMOTE);
            yield return new WaitForEndOfFrame();
            videoSurface.SetEnable(true);
        }

        /// <summary>
        /// Takes URL and title from outside, such as from the browser manager. It only updates
        /// local fields and UI and does not send them back for syncing.
        /// </summary>
        public void SetBrowserData(string url, string title)
        {
            Debug.Log($"Received browser data...");
            _url = url;
            _pageTitle = title;
            SetBrowserUiInfo(_url, _pageTitle);
        }
        
        private void SetBrowserUiInfo(string url, string title)
        {
            SetBrowserUiUrl(url);
            SetBrowserUiTitle(title);
            UpdateFormattedDisplayName();
        }

        /// <summary>
        /// An about:blank address is never written to the URL field, so the field keeps the last
        /// real address.
        /// </summary>
        private void SetBrowserUiUrl(string url)
        {
            if (_webBrowserUI == null)
            {
                return;
            }
            if (url == "about:blank")
            {
                return;
            }
            _webBrowserUI.SetUrl(url);
        }

        private void SetBrowserUiTitle(string title)
        {
            if (_webBrowserUI == null)
            {
                return;
            }
            _webBrowserUI.SetTitle(title);
        }

        /// <summary>
        /// The role's state object is shown even when the UI is missing, so the role dictionary
        /// must already be filled.
        /// </summary>
        private void SetBrowserUi()
        {
            if (_webBrowserUI != null)
            {
                _webBrowserUI.ChangeWebBrowserUIState(_role);
            }
            _dictRoleObjectCorrelation[_role].SetActive(true);
        }

        /// <summary>
        /// Active and ActiveBrowsing share one web view instance, so a switch between them keeps
        /// the loaded page and only moves it under the other state object.
        /// </summary>
        private void SetupBrowserPrefab()
        {
            if (_role == WebBrowserRole.Active || _role == WebBrowserRole.ActiveBrowsing)
            {
                InitializeWebViewInstance();
                ReparentBrowserPrefab();
            }
            else
            {
                DestroyWebViewInstance();
            }
        }
        
        /// <summary>
        /// The keyboard opens only when requested during ActiveBrowsing; any other call closes the
        /// current keyboard. On visionOS the scale given by the keyboard manager is kept instead of
        /// the prefab's.
        /// </summary>
        private void ShowKeyboard(bool show)
        {
            if (_keyboardManager == null)
            {
                return;
            }
            if (show && _role == WebBrowserRole.ActiveBrowsing)
            {
                _activeKeyboard = _keyboardManager.OpenKeyboard(_keyboardPrefab, null, null, OnInputUpdated, OnKeyPressed, OnSubmitKeyPressed, null, false, null, OnBackspacePressed);
                _activeKeyboard.OnLeftArrowPressed += OnLeftArrowPressed;
                _activeKeyboard.OnRightArrowPressed += OnRightArrowPressed;
                if(_platformState.IsVisionOS.Value == false)
                {
                    _activeKeyboard.transform.localScale = _keyboardPrefab.transform.localScale;
                }
            }
            else
            {
                _keyboardManager.CloseKeyboard(_activeKeyboard);
            }
        }
        
        /// <summary>
        /// Arrow, Enter and Backspace keys are sent to the page as named keys, and typed characters
        /// as single-character strings, only during ActiveBrowsing.
        /// </summary>
        private void OnLeftArrowPressed()
        {
            if (_role == WebBrowserRole.ActiveBrowsing)
            {
                _webView.WebView.SendKey("ArrowLeft");
            }
        }
        
        private void OnRightArrowPressed()
        {
            if (_role == WebBrowserRole.ActiveBrowsing)
            {
                _webView.WebView.SendKey("ArrowRight");
            }
        }
        
        private void OnInputUpdated(string value)
        {
            // Nothing to do here since we are typing directly on the website
        }
        
        private void OnKeyPressed(char key)
        {
            if (_role == WebBrowserRole.ActiveBrowsing)
            {
                _webView.WebView.SendKey(key.ToString());
            }
        }
        
        private void OnSubmitKeyPressed(string value)
        {
            if (_role == WebBrowserRole.ActiveBrowsing)
            {
                _webView.WebView.SendKey("Enter");
            }
        }
        
        private void OnBackspacePressed()
        {
            if (_role == WebBrowserRole.ActiveBrowsing)
            {
                _webView.WebView.SendKey("Backspace");
            }
        }
        
        /// <summary>
        /// Called right after InitializeWebViewInstance. That method assigns _webView before its
        /// first await, so the new instance is already there to reparent.
        /// </summary>
        private void ReparentBrowserPrefab()
        {
            if (_webView == null)
            {
                return;
            }

            if (_role == WebBrowserRole.Active)
            {
                _webView.transform.SetParent(_activeState.transform);
            }
            else if (_role == WebBrowserRole.ActiveBrowsing)
            {
                _webView.transform.SetParent(_activeBrowsingState.transform);
            }
        }

        /// <summary>
        /// Returns early when an instance exists, which keeps the page loaded across Active and
        /// ActiveBrowsing switches. Page loading and event hooks wait for initialization, because
        /// the inner WebView is not ready before that.
        /// </summary>
        private async void InitializeWebViewInstance()
        {
            if (_webView != null)
            {
                return;
            }
            _webView = CanvasWebViewPrefab.Instantiate();
            _webView.transform.parent = _activeState.transform;

            _webBrowserUI.ParseWebviewReference(_webView);

            // Zero offsets stretch the web view's rect to fill its parent state object.
            RectTransform rect = _webView.transform as RectTransform;
            if (rect != null)
            {
                rect.anchoredPosition3D = Vector3.zero;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }
            _webView.transform.localScale = Vector3.one;
            _webView.transform.localRotation = Quaternion.Euler(Vector3.zero);

            _webView.ScrollingEnabled = true;
            _webView.DragMode = DragMode.DragWithinPage;
            // The native on-screen keyboard is turned off because OnFocusedInputFieldChanged opens
            // the app's own keyboard.
            _webView.NativeOnScreenKeyboardEnabled = false;


            Debug.Log("[Webview] before initialize");
            await _webView.WaitUntilInitialized();
            Debug.Log("[Webview] after initialize");

            var eventTrigger = _webView.GetComponentInChildren<EventTrigger>();
            if (eventTrigger != null)
            {
                var mouseDragEntry = new EventTrigger.Entry();
                mouseDragEntry.callback.AddListener(OnBrowserWindowClicked);
                mouseDragEntry.eventID = EventTriggerType.PointerClick;
                eventTrigger.triggers.Add(mouseDragEntry);
            }
            Debug.Log("[Webview] after event trigger");

            // This disables direct touch on the web view for near interaction.
            var nearInteractionTouchableUnityUI = _webView.GetComponentInChildren<NearInteractionTouchableUnityUI>();
            if (nearInteractionTouchableUnityUI != null)
            {
                // This should disable direct interact with the web browser viewer to prevent accidental clicks in VR
                nearInteractionTouchableUnityUI.enabled = false;
            }
            Debug.Log("[Webview] after near touch");

            _webView.WebView.LoadUrl(_url);
            Debug.Log("[Webview] after load URL");
            // These handlers are attached to each new instance, and a new instance is created
            // every time Active or ActiveBrowsing is entered after a destroy.
            _webView.WebView.UrlChanged += (sender, args) => OnWebViewUrlChanged(args);
            _webView.WebView.LoadFailed += (sender, args) => OnWebViewPageLoadFailed(args);
            _webView.WebView.TitleChanged += (sender, args) => OnWebViewTitleChanged(args);
            _webView.WebView.LoadProgressChanged += (sender, args) => OnWebViewLoadProgressChanged(args);
            _webView.WebView.FocusedInputFieldChanged += (sender, args) => OnFocusedInputFieldChanged(args);
        }

        /// <summary>
        /// The keyboard is shown unless the focused field is reported as IFrame type. ShowKeyboard
        /// still opens it only during ActiveBrowsing.
        /// </summary>
        private void OnFocusedInputFieldChanged(FocusedInputFieldChangedEventArgs eventArgs)
        {
            bool showKeyboard = eventArgs.Type != FocusedInputFieldType.IFrame;
            ShowKeyboard(showKeyboard);
        }

        /// <summary>
        /// Marks the bookmark button as filled when any stored bookmark's URL equals the page's
        /// current URL. The 0.75 progress value is above SimulateProgress's threshold, so
        /// navigation and bookmark buttons are enabled too.
        /// </summary>
        private async void OnWebViewUrlChanged(UrlChangedEventArgs eventArgs)
        {
            Debug.Log("[Webview] OnWebViewUrlChanged");
            Debug.Log("OnWebViewUrlChanged " + eventArgs.Url);
            if (eventArgs.Url == "about:blank")
            {
                return;
            }
            bool isBookmark = false;
            foreach (Bookmark bookmark in _userData.BookMarks.Value.Where(bookmark => bookmark.Url == _webView.WebView.Url))
            {
                isBookmark = true;
            }

            _webBrowserUI.SetBookmarkBtnState(isBookmark);
            await SimulateProgress(0.75f);
        }

        /// <summary>
        /// Any load failure replaces the page with the bundled error page, if that resource exists.
        /// </summary>
        private void OnWebViewPageLoadFailed(EventArgs eventArgs)
        {
            Debug.Log("[Webview] OnWebViewPageLoadFailed");
            new CustomAnalyticsEvent("WebBrowserPageLoadFailed", new Dictionary<string, object>());
            ShowErrorPage();
        }

        /// <summary>
        /// URL and title are stored and sent to the browser manager only here. Remote copies
        /// therefore follow title changes, not bare URL changes.
        /// </summary>
        private void OnWebViewTitleChanged(EventArgs<string> eventArgs)
        {
            Debug.Log("[Webview] OnWebViewTitleChanged");
            _url = _webView.WebView.Url;
            _pageTitle = eventArgs.Value;
            SetBrowserUiInfo(_url, eventArgs.Value);
            _internetBrowserManager?.SynchronizeBrowserData(_viewerRoot, _url, _pageTitle);
            UpdateFormattedDisplayName();
        }

        /// <summary>
        /// A Started event shows the spinner, restarts its timeout and disables bookmark and
        /// navigation buttons; a Finished event hides the spinner and stops the timeout. The secure
        /// icon shows only on Finished, and SimulateProgress re-enables buttons once progress
        /// passes 0.5.
        /// </summary>
        private async void OnWebViewLoadProgressChanged(ProgressChangedEventArgs eventArgs)
        {
            Debug.Log("[Webview] OnWebViewLoadProgressChanged");
            if (_webBrowserUI != null)
            {
                Debug.Log("Progress changed " + eventArgs.Type + " prog " + eventArgs.Progress);
                _webBrowserUI.SetSecureConnectionIconState(eventArgs.Type == ProgressChangeType.Finished);
                if (eventArgs.Type == ProgressChangeType.Started)
                {
                    _webBrowserUI.SetSpinnerEnable(true);
                    if (_loadingSpinnerTimeoutCoroutine != null)
                    {
                        StopCoroutine(_loadingSpinnerTimeoutCoroutine);
                        _loadingSpinnerTimeoutCoroutine = null;
                    }
                    _loadingSpinnerTimeoutCoroutine = StartCoroutine(DeactivateLoadingSpinnerOnTimeout());
                    _webBrowserUI.SetBookmarkBtnInteractableState(false);
                    _webBrowserUI.SetForwardBtnInteractable(false);
                    _webBrowserUI.SetBackwardBtnInteractable(false);
                }
                if (eventArgs.Type == ProgressChangeType.Finished)
                {
                    _webBrowserUI.SetSpinnerEnable(false);
                    if (_loadingSpinnerTimeoutCoroutine != null)
                    {
                        StopCoroutine(_loadingSpinnerTimeoutCoroutine);
                        _loadingSpinnerTimeoutCoroutine = null;
                    }
                }
                await SimulateProgress(eventArgs.Progress);
            }
        }

        /// <summary>
        /// Counts Time.deltaTime each frame, so at 60 frames per second the default 10 seconds is
        /// about 600 frames. The field is cleared only when the timeout runs to the end; a stopped
        /// run is cleared by its caller.
        /// </summary>
        private IEnumerator DeactivateLoadingSpinnerOnTimeout()
        {
            for(float counter = 0f; counter < _loadingSpinnerTimeoutTimeInSeconds; counter += Time.deltaTime)
            {
                yield return null;
            }
            if(_webBrowserUI == null)
            {
                yield break;
            }
            _webBrowserUI.SetSpinnerEnable(false);
            _loadingSpinnerTimeoutCoroutine = null;
        }

        /// <summary>
        /// Only progress above 0.5 changes anything. For example, 0.3 leaves the buttons disabled,
        /// while 0.75 enables bookmarking and asks the web view whether back and forward are
        /// possible.
        /// </summary>
        private async Task SimulateProgress(float progress)
        {
            //Needed here, otherwise OnWebViewUrlChanged is called to late and isBookmark is set to false
            if(progress > 0.5f)
            {
                _webBrowserUI.SetBookmarkBtnInteractableState(true);
                _webBrowserUI.SetForwardBtnInteractable(await _webView.WebView.CanGoForward());
                _webBrowserUI.SetBackwardBtnInteractable(await _webView.WebView.CanGoBack());
            }
        }

        /// <summary>
        /// Only leaving Active, ActiveBrowsing or Viewer produces a thumbnail. A Viewer copies its
        /// video surface's material texture into a new RGBA32 texture, while the browsing roles
        /// copy the web view texture into a BGRA32 one. With no web view, the thumbnail is cleared
        /// to null.
        /// </summary>
        private async Task CreateThumbnailForInactiveState(WebBrowserRole newRole, WebBrowserRole oldRole)
        {
            if (oldRole != WebBrowserRole.Active &&
                oldRole != WebBrowserRole.ActiveBrowsing &&
                oldRole != WebBrowserRole.Viewer)
            {
                return;
            }
            if (_webBrowserUI == null)
            {
                return;
            }
            if(oldRole == WebBrowserRole.Viewer)
            {
                Texture texture = null;
                texture = _webBrowserUI.GetReceivingVideoSurface().GetComponent<Renderer>().material.mainTexture;
                if (texture != null)
                {
                    // The thumbnail texture is set on the UI first, and the copy then targets the
                    // UI's stored texture. Graphics.CopyTexture needs both textures to match in
                    // size, which the width and height taken from the source guarantee.
                    Texture2D thumbnail = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                    _webBrowserUI.SetGeneratedInactiveThumbnail(thumbnail);
                    Graphics.CopyTexture(texture, _webBrowserUI.GetGeneratedInactiveThumbnail());
                }
            }
            else
            {
                if (_webView == null || _webView.WebView == null)
                {
                    _webBrowserUI.SetGeneratedInactiveThumbnail(null);
                    return;
                }

                // Waiting for initialization ensures the WebView's texture exists before its size
                // is read.
                await _webView.WaitUntilInitialized();

                Texture2D tex = new Texture2D(_webView.WebView.Texture.width, _webView.WebView.Texture.height, TextureFormat.BGRA32, false);
                _webBrowserUI.SetGeneratedInactiveThumbnail(tex);
                Graphics.CopyTexture(_webView.WebView.Texture, _webBrowserUI.GetGeneratedInactiveThumbnail());
            }
        }

        /// <summary>
        /// Closing the keyboard together with the web view stops keys from being routed to a page
        /// that no longer exists.
        /// </summary>
        private void DestroyWebViewInstance()
        {
            if (_webView != null)
            {
                _webView.Destroy();
            }
            if (_keyboardManager != null)
            {
                _keyboardManager.CloseKeyboard(_activeKeyboard);
            }
        }

        /// <summary>
        /// Deregisters from the manager before the base teardown, while the viewer root is still
        /// available.
        /// </summary>
        public override void DestroyViewer()
        {
            _internetBrowserManager?.DeregisterBrowserInstance(_viewerRoot);
            base.DestroyViewer();
        }

        /// <summary>
        /// Returns null when no instance exists, which is the case outside Active and
        /// ActiveBrowsing. If the instance is not initialized yet, it is returned straight away
        /// while a wait runs in the background.
        /// </summary>
        public CanvasWebViewPrefab GetWebView()
        {
            if (_webView != null)
            {
                if (_webView.WebView == null || !_webView.WebView.IsInitialized)
                {
                    WaitWebViewInit();
                }
            }
            return _webView;
        }

        private async void WaitWebViewInit()
        {
            await _webView.WaitUntilInitialized();
        }

        private void SetAllStatesInactive()
        {
            foreach (GameObject g in _dictRoleObjectCorrelation.Values)
            {
                g.SetActive(false);
            }
        }

        /// <summary>
        /// Detaching and reattaching with world position kept means only the parent takes the new
        /// scale, while this object's world size stays the same. The parent's other children, such
        /// as the title bar collider, do scale with it. The local position is then reset to the
        /// parent's origin.
        /// </summary>
        private void ScaleViewerToContent()
        {
            var viewerRootParent = transform.parent.transform;
            transform.SetParent(null, true);

            Vector3 browserScale = new Vector3();
            browserScale.x = _width / 1000;
            browserScale.y = _height / 1000;
            browserScale.z = 1;

            viewerRootParent.localScale = browserScale;
            transform.SetParent(viewerRootParent, true);
            transform.localPosition = Vector3.zero;
            _viewerRoot.OnContentResized();
        }
        private void OnBrowserWindowClicked(BaseEventData eventData)
        {
        }

        /// <summary>
        /// The page title is passed through SanitizeDisplayName with a limit of 40, then wrapped as
        /// "WebBrowser (title)"; an empty title gives "WebBrowser ()".
        /// </summary>
        private void UpdateFormattedDisplayName()
        {
            string sanitizedDisplayName = ViewerRoot.SanitizeDisplayName(_pageTitle, 40);
            _viewerRoot.FormattedDisplayState.FormattedDisplayName.Set("WebBrowser (" + sanitizedDisplayName + ")");
        }


        /// <summary>
        /// Loads the HTML text from the Resources path "Webbrowser/ErrorPage"; if that asset is
        /// missing, the failed page stays as it is.
        /// </summary>
        private void ShowErrorPage()
        {
            TextAsset txtAsset = Resources.Load<TextAsset>("Webbrowser/ErrorPage") as TextAsset;
            if (txtAsset == null)
            {
                return;
            }
            _webView.WebView.LoadHtml(txtAsset.text);
        }
    }
}
