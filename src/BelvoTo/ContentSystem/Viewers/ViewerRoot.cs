/*
 * Builds and runs one content viewer inside a content space. On Initialize it picks a viewer
 * prefab from the setup's content type, instantiates it under the content parent, and builds a
 * world-space UI root from spawner prefabs. It then either finishes at once for locally built
 * types or asks the content space manager's loader for the data, which it passes to the viewer's
 * own LoadContent. Success and failure both end in MediaContentLoaded, which sets MediaReady,
 * refreshes canvas visibility and raises the ready event. Every LateUpdate places and sizes the UI
 * root beside the content, facing the camera. Lock state lives in one ViewerState that local
 * setters and NetworkReceiveState change, and UpdateState turns each change into lock and network
 * events.
 */
using System;
using System.Collections.Generic;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using VeltaRio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.UI;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Ties together content loading, UI module spawning, per-frame UI layout and lock state for a
    /// single viewer, and forwards UI and pointer actions as events to whoever subscribed.
    /// </summary>
    public class ViewerRoot : CommonViewerRoot, IContentViewer, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Backing delegate for OnMediaContentLoaded. MediaContentLoaded and OnContentResized raise
        /// it, and OnDestroy clears it so late loader callbacks reach no handlers.
        /// </summary>
        private event Action<ContentType> _onMediaContentReady;

        public event Action<ContentType> OnMediaContentLoaded
        {
            add
            {
                // A handler added after the media is ready is called at once with the current
                // MediaType, so late subscribers still learn about the load. It is also kept, so
                // it fires again on OnContentResized or a later MediaContentLoaded.
                if (MediaReady)
                {
                    value.Invoke(MediaType);
                }

                _onMediaContentReady += value;
            }
            remove => _onMediaContentReady -= value;
        }

        /// <summary>
        /// Raised from HandleContentError with the normalized error and its FileLoadError mapping,
        /// just before MediaContentLoaded runs for the same failure.
        /// </summary>
        public event Action<ContentSetup, SynergyHttpError, FileLoadError> OnMediaLoadError;

        /// <summary>
        /// Raised when the loader reports that its process started, after the canvas visibility has
        /// been refreshed.
        /// </summary>
        public event Action OnMediaContentLoadingStarted;

        /// <summary>
        /// Raised in LoadContent after the viewer's Setup, before any UI modules exist. It is not
        /// raised for unknown types or when prefab instantiation returns null.
        /// </summary>
        public event Action<ContentType> OnMediaLoadingStarting;

        /// <summary>
        /// Only relayed from BoundsVisibilityUpdated; this class never raises it on its own.
        /// </summary>
        public event Action<bool> BoundsVisibilityChanged;

        /// <summary>
        /// Only relayed from SetContentMenuActiveCallback.
        /// </summary>
        public event Action<bool> ContentMenusActive;

        /// <summary>
        /// Awake creates and publishes a new instance only when nothing was assigned before Awake
        /// ran.
        /// </summary>
        public FormattedDisplayState FormattedDisplayState { get; set; }

        /// <summary>
        /// Raised at the end of OnDestroy, after the separately parented UI root has been
        /// destroyed.
        /// </summary>
        public event Action<IContentViewer> OnDestroyed;
        /// <summary>
        /// Receives true from OnEnable and false from OnDisable.
        /// </summary>
        public event Action<bool> OnEnableStateChanged;
        public event Action OnClearDrawingsClicked;
        public event Action OnShowInfoPanelClicked;
        public event Action OnShowModelLayerUi;
        /// <summary>
        /// When any handler is attached, ResetTransform calls it instead of ResetLocalTransform, so
        /// the subscriber takes over the whole reset.
        /// </summary>
        public event Action OnResetTransform;

        // Module State
        public ViewerState State => _state;
        /// <summary>
        /// Owner locks and toggle locks both count as locked. Default and AuthoringAnimation count
        /// as unlocked.
        /// </summary>
        public bool IsLocked => _state.ActiveState == ViewerState.State.Locked ||
                                _state.ActiveState == ViewerState.State.Owned;

        /// <summary>
        /// Counts only the user toggle lock, not an owner lock. GenerateSetupBasedOnInputFields
        /// saves this value as the setup's LockedState.
        /// </summary>
        public bool IsToggleLocked => _state.ActiveState == ViewerState.State.Locked;
        public string OwnerId => _state.OwnerId;

        public ContentViewerSetup ContentViewerSetup
        {
            get => _contentViewerSetup;
            set => _contentViewerSetup = value;
        }
        
        /// <summary>
        /// Must be assigned before Initialize, because SetToggleLockIfMaster calls it without a
        /// null check. Its result decides whether the initial lock state is sent over the network.
        /// </summary>
        public Func<bool> CheckForMasterClientFunc { get; set; }

        public event Action<bool> OnLockChanged
        {
            add
            {
                // A new subscriber is called at once with the current IsLocked value, so its UI
                // starts in sync before any change happens.
                value.Invoke(IsLocked);
                _onLockChanged += value;
            }
            remove => _onLockChanged -= value;
        }

        /// <summary>
        /// Raised only from UpdateState, when the state really changed and sending was requested.
        /// It passes the live _state instance, not a copy.
        /// </summary>
        public event Action<ViewerState> OnSendStateOverNetwork
        {
            add => _onSendStateOverNetwork += value;
            remove => _onSendStateOverNetwork -= value;
        }

        /// <summary>
        /// ContentLoadedSuccesfully turns this mask into a single layer index with a base-2
        /// logarithm, so it is read as holding one layer. A value of 0 turns the relayering off.
        /// </summary>
        [SerializeField] private LayerMask _teleportableLayer = 0;

        public bool LookAtUser => _lookAtUser;

        /// <summary>
        /// When true, a 2D viewer's UI is moved to whichever side of the panel faces the camera,
        /// instead of always the front side.
        /// </summary>
        [Header("Settings")]
        [SerializeField]
        private bool _flip2DViewerUiToVisibleSide = true;
        
        /// <summary>
        /// Every IContentUI component registered by AddUIObject, in spawn order.
        /// GenerateSetupBasedOnInputFields scans it for the info panel.
        /// </summary>
        private readonly List<IContentUI> _uiObjects = new List<IContentUI>();
        /// <summary>
        /// -1 until the first content UI object is added. After that it holds the sibling index of
        /// the most recent one, so AddContentUIObject keeps all content UI objects next to each
        /// other.
        /// </summary>
        private int _lastContentSiblingIndex = -1;
        /// <summary>
        /// Changed in place by the lock setters and by NetworkReceiveState. UpdateState compares
        /// its ActiveState with its LastState.
        /// </summary>
        private ViewerState _state = ViewerState.CreateNew();
        /// <summary>
        /// Scratch list reused each LateUpdate for the seven non-origin box corners. The capacity
        /// of 7 matches the corners added, so the list does not grow.
        /// </summary>
        private readonly List<Vector3> _bounds = new List<Vector3>(7);

        [Header("Content Prefabs")]
        [SerializeField] private ImageViewer _imageViewerPrefab;

        [SerializeField] private VideoViewer _videoViewerPrefab;
        [SerializeField] private PdfViewer _pdfViewerPrefab;
        [SerializeField] private EmptyViewer _emptyViewerPrefab;

        [SerializeField] private ModelViewer _modelViewerPrefab;

        [SerializeField] private TextViewer _textViewerPrefab;

        [SerializeField] private IotDashboardViewer _iotDashboardViewerPrefab;
        /// <summary>
        /// The web browser slot uses the Base2DViewer type instead of a dedicated viewer class.
        /// </summary>
        [SerializeField] private Base2DViewer _webBrowserViewerPrefab;
        [SerializeField] private PortalViewer _portalViewerPrefab;
        [SerializeField] private GenericJsonViewer _procedurePrefab;
        [SerializeField] private MeasurementHandleViewer _measurementPrefab;

        /// <summary>
        /// The serialized value is only a default. Initialize overwrites it from
        /// MediaViewerSetup.LookAtUser when the setup is of that type.
        /// </summary>
        [Header("Root references")]
        [SerializeField] private bool _lookAtUser;

        [SerializeField] private Material _drawingMaterial;

        /// <summary>
        /// ResetLocalTransform uses this to snap the yaw. Awake creates a runtime instance when
        /// none is assigned.
        /// </summary>
        [Header("Other")]
        [SerializeField] private MultipleOfValueSnapper _rotationValueSnapper;

        /// <summary>
        /// Base UI size that LateUpdate multiplies, component by component, by the computed viewer
        /// size each frame. LoadContent sets it from the UI root prefab's sizeDelta, and
        /// UpdateUISize can replace it.
        /// </summary>
        private Vector2 _uiRootStartingSize;
        /// <summary>
        /// AddCustomContentUiObject uses this instance's sibling index as the insertion point for
        /// custom UI.
        /// </summary>
        private GameObject _loadingIndicatorGameObject;

        public ContentType MediaType { get; private set; } = ContentType.Undefined;

        public Material DrawingMaterial => _drawingMaterial;
        public List<IContentUI> UIObjects => _uiObjects;
        /// <summary>
        /// Created only for non-environment viewers and parented under
        /// ViewerUIParent.StaticInstance, outside this object's hierarchy. For that reason
        /// OnDestroy must destroy it explicitly.
        /// </summary>
        public RectTransform UIRoot { get; private set; } = null;

        private Action<bool> _onLockChanged;
        private Action<ViewerState> _onSendStateOverNetwork;
        private PlatformState _platformState;

        /// <summary>
        /// Null or whitespace input becomes empty. Newlines and tabs become spaces, the ends are
        /// trimmed, and overlong text is cut with an ellipsis. Example: "  Report\tQ1\n" with
        /// maxLength 6 becomes "Report Q1", which has 9 characters and becomes "Report...". A cut
        /// result is therefore maxLength plus 3 characters long.
        /// </summary>
        public static string SanitizeDisplayName(string text, int maxLength)
        {
            string sanitized = string.IsNullOrWhiteSpace(text) ? "" : text;
            sanitized = sanitized.Replace('\n', ' ').Replace('\t', ' ').Trim();

            if (sanitized.Length > maxLength)
            {
                sanitized = sanitized.Substring(0, maxLength) + "...";
            }

            return sanitized;
        }

        public void UpdateUISize(Vector2 uiSize)
        {
            // LoadContent resets this value when it creates the UI root, so a call only lasts if
            // it comes after content loading has begun.
            _uiRootStartingSize = uiSize;
        }

        protected override void Awake()
        {
            base.Awake();

            if (_rotationValueSnapper == null)
            {
                _rotationValueSnapper = ScriptableObject.CreateInstance<MultipleOfValueSnapper>();
            }

            if (FormattedDisplayState == null)
            {
                FormattedDisplayState = new FormattedDisplayState();
                FormattedDisplayState.Publish();
            }

            // PlatformState may not exist yet, so the callback fills it in later. Until then
            // IsSupportedOnThisPlatform treats every type as supported.
            SynergyStateManager.WaitForSingleton<PlatformState>(this, () =>
            {
                _platformState = SynergyStateManager.GetSingleton<PlatformState>();
            });
        }

        private void OnEnable()
        {
            OnEnableStateChanged?.Invoke(true);
        }

        private void OnDisable()
        {
            OnEnableStateChanged?.Invoke(false);
        }

        private void OnDestroy()
        {
            // Drops all subscribers before destroying anything, so pending load or pointer
            // callbacks cannot call into handlers after destruction.
            OnInfoFileAdded = null;

            _onMediaContentReady = null;
            OnPointerEntered = null;
            OnPointerExited = null;

            if (UIRoot != null)
            {
                // The UI root is not a child of this object, so Unity would not destroy it along
                // with the viewer.
                Destroy(UIRoot.gameObject);
            }

            OnDestroyed?.Invoke(this);
            
            ContentSystemManager.DoGarbageCollect();
        }

        /// <summary>
        /// Runs base setup first, then applies the saved lock, the look-at flag and the drawings,
        /// and finally loads content. Environment viewers load with High priority and others with
        /// Medium. The info-file event is flagged for sending only when an active content space
        /// exists.
        /// </summary>
        public override void Initialize(ContentViewerSetup contentViewerSetup, ContentViewerSpawner spawner, ContentSpace contentSpace)
        {
            base.Initialize(contentViewerSetup, spawner, contentSpace);
            // Applies the lock before the content loads. This calls CheckForMasterClientFunc, so
            // that delegate must already be set.
            SetToggleLockOnInitialize(contentViewerSetup);

            if (_contentViewerSetup is MediaViewerSetup setup)
            {
                _lookAtUser = setup.LookAtUser;
            }

            // Drawings come straight from the stored setup, not from the contentViewerSetup
            // argument. The two are the same object once base.Initialize has stored it.
            Drawings = _contentViewerSetup.Drawings;
            bool environmentViewer = contentViewerSetup.EnvironmentViewer;

            if (environmentViewer)
            {
                // Starts the content space's wait for this environment viewer. ContentReady (when
                // marked deleted), HandleContentError or ContentLoadedSuccesfully ends that wait
                // with FinishedLoadingEnvironmentViewer.
                contentSpace.StartingLoadingEnvironmentViewer(gameObject);
                name = "Environment Viewer";
            }
            
            LoadContent(contentViewerSetup, environmentViewer ? OperationPriority.High : OperationPriority.Medium,
                MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace != null);
        }

        /// <summary>
        /// Used to Retry download Context Viewers with an Error
        /// </summary>
        public void RetryInitialize()
        {
            // Requests the same _contentSetup again at Medium priority, with the same callbacks as
            // the first load. It builds no new viewer or UI, so it depends on the Viewer from the
            // earlier LoadContent. Without one, OpenContentViewer only logs.
            MonoSingleton<ContentSpaceManager>.Instance.Loader.GetContent(_contentSetup, OperationPriority.Medium,
                ContentReady,
                error => { HandleContentError(_contentSetup, error); }, ContentSpaceManager_OnProcessStarted);
        }

        private void SetToggleLockOnInitialize(ContentViewerSetup contentViewerSetup)
        {
            SetToggleLockIfMaster(contentViewerSetup.LockedState);
        }

        /// <summary>
        /// Fills the stored setup with the app version, the toggle lock and the info panel state,
        /// then returns that same instance, not a copy. Only the first ContentInfoPanelUI found
        /// counts. Returns null when there is no setup.
        /// </summary>
        public override ContentViewerSetup GenerateSetupBasedOnInputFields()
        {
            base.GenerateSetupBasedOnInputFields();

            if (_contentViewerSetup == null)
            {
                return null;
            }

            _contentViewerSetup.Version = MonoSingleton<ApplicationInformationUtility>.Instance.VersionString;

            _contentViewerSetup.LockedState = IsToggleLocked;

            foreach (var module in UIObjects)
            {
                if (module is ContentInfoPanelUI infoPanel)
                {
                    _contentViewerSetup.InfoPanelState = infoPanel.PanelActive;
                    break;
                }
            }

            return _contentViewerSetup;
        }

        /// <summary>
        /// Used for Downloading and spawning Viewer content
        /// </summary>
        private void LoadContent(ContentViewerSetup contentViewerSetup, OperationPriority contentPriority, bool sendEvent)
        {
            // Runs in this order: root UI, viewer prefab, viewer Setup, UI modules, Setup error
            // check, then one of three load paths.
            OnInfoFileAdded?.Invoke(contentViewerSetup, sendEvent);

            // Must be set before the UI block below, because an environment-locked viewer skips
            // the general, module, info-panel and model-layer UI.
            IsEnvironmentLocked = contentViewerSetup.EnvironmentLocked;

            // HACK: This is to set the parent, before "SpawnUiObjects()". In general all UI should be part of prefab, instead of spawning additional UI later.
            GameObject staticParent = ViewerUIParent.StaticInstance;
            // Environment viewers get no UI root. As a result AddUIObject has no parent for them,
            // and LateUpdate and RefreshUIShown do nothing.
            if (!IsEnvironmentViewer)
            {
                UIRoot = Instantiate(_spawner.UiRootPrefab, staticParent.transform).transform as RectTransform;
                _uiRootStartingSize = UIRoot.sizeDelta;
            }

            //Set Media Type
            MediaType = _contentSetup.ContentType;
            // Adds the type to the object name, e.g. "Environment Viewer" becomes "Environment
            // Viewer (Model)".
            name += " (" + MediaType.ToString() + ")";

            // Some types share a prefab: Text and Addressable use the text viewer, and Model and
            // FileIndex use the model viewer. Procedure also marks the setup as nested and raises
            // the load priority to High. Any other type goes to the error path and returns before
            // UI or Setup.
            switch (MediaType)
            {
                case ContentType.Image:
                    Viewer = Instantiate(_imageViewerPrefab, _contentParent, false);
                    break;
                case ContentType.Video:
                    Viewer = Instantiate(_videoViewerPrefab, _contentParent, false);
                    break;
                case ContentType.Document:
                    Viewer = Instantiate(_pdfViewerPrefab, _contentParent, false);
                    break;
                case ContentType.EmptyViewer:
                    Viewer = Instantiate(_emptyViewerPrefab, _contentParent, false);
                    break;
                case ContentType.Measurement:
                    Viewer = Instantiate(_measurementPrefab, _contentParent, false);
                    break;
                case ContentType.Text:
                case ContentType.Addressable:
                    Viewer = Instantiate(_textViewerPrefab, _contentParent, false);
                    break;
                case ContentType.IotDashboard:
                    Viewer = Instantiate(_iotDashboardViewerPrefab, _contentParent, false);
                    break;
                case ContentType.WebBrowser:
                    Viewer = Instantiate(_webBrowserViewerPrefab, _contentParent, false);
                    break;
                case ContentType.Model:
                case ContentType.FileIndex:
                    Viewer = Instantiate(_modelViewerPrefab, _contentParent, false);
                    break;
                case ContentType.ContentSpaceSave:
                    Viewer = Instantiate(_portalViewerPrefab, _contentParent, false);
                    break;
                case ContentType.Procedure:
                    Viewer = Instantiate(_procedurePrefab, _contentParent, false);
                    _contentSetup.HasNestedContent = true;
                    contentPriority = OperationPriority.High;
                    break;
                default:
                    {
                        HandleContentError(_contentSetup,
                            new SynergyHttpError(SynergyErrorStatus.Other, "Unknown Content Type '" +
                                _contentSetup.ContentType.ToString() + "'", true));
                        return;
                    }
            }

            // Catches a prefab slot that produced no viewer, for example an unassigned prefab
            // field. The error is reported before any UI module exists.
            if (Viewer == null)
            {
                HandleContentError(_contentSetup,
                    new SynergyHttpError(SynergyErrorStatus.Other,
                        "Unable to create viewer for content '" + _contentSetup.ContentType.ToString() + "'", true));
                return;
            }

            // Links the setup back to its viewer before Setup runs, so the setup already refers to
            // the viewer during Setup.
            _contentSetup.Viewer = Viewer;

            // Setup reports failure through the out parameter instead of returning early. The
            // error is handled only after the UI has been built, so the error UI exists to show
            // it.
            Viewer.Setup(_contentParent, this, _contentSetup, out var error);
         
            OnMediaLoadingStarting?.Invoke(MediaType);
            
            if (!IsEnvironmentViewer)
            {
                // Note: This is a hack which mimics the lookat & rotation change for 2dviewers done in LateUpdate somewhat
                if (Viewer.HasBackfacingBackground())
                {
                     // The backfacing background goes in through AddContentUIObject, so it opens
                     // the block of content UI objects.
                     AddContentUIObject(_spawner.Ui2DBackgroundPrefab);
                }

                if (!IsEnvironmentLocked)
                {
                    // General and module UI go through AddUIObject and are added at the end of the
                    // sibling list. Later content UI objects are inserted before them.
                    AddUIObject(_spawner.GeneralViewerUI);
                    
                    SpawnUIObjects();
                    AddContentUIObject(_spawner.InfoPanelUiPrefab);

                    if (MediaType == ContentType.Model)
                    {
                        AddContentUIObject(_spawner.ModelLayerUiPrefab);
                    }
                }

                // The loading indicator and error UI are added even for environment-locked
                // viewers, so loading progress and failures stay visible there.
                _loadingIndicatorGameObject = AddContentUIObject(_spawner.UiLoadingIndicatorPrefab);
                AddContentUIObject(_spawner.ErrorUiPrefab);

                if (!IsSupportedOnThisPlatform(MediaType, out var notSupportedText))
                {
                    var notSupportedControl = AddContentUIObject(_spawner.NotSupportedUiPrefab);
                    // Assumes the not-supported prefab has a TMP_Text somewhere in its children.
                    notSupportedControl.GetComponentInChildren<TMPro.TMP_Text>().text = notSupportedText;
                }
            }

            if (error != null)
            {
                // Setup failed. The loader is never asked for data, and HandleContentError still
                // marks the media as loaded.
                HandleContentError(_contentSetup, error);
                return;
            }

            // If this is the default ContentSpace and there's no content, don't try to download.
            // In editor we make exception, so one can setup objects in a default content space
            if (IsEnvironmentViewer && !MonoSingleton<ContentSpaceManager>.Instance.LoadContentSpaceModel && !Application.isEditor)
            {
                // An environment viewer with no model to load, outside the editor, is reported as
                // loaded at once. ContentReady is skipped, so the viewer's own LoadContent never
                // runs.
                ContentLoadedSuccesfully(_contentSetup);
                return;
            }

            if (MediaType == ContentType.Measurement)
            {
                // Measurements need no download. The viewer is opened and the viewer is also
                // reported loaded right away, without waiting for the viewer's success callback.
                ContentReady(_contentSetup);
                ContentLoadedSuccesfully(_contentSetup);
                return;
            }

            if (MediaType == ContentType.EmptyViewer || MediaType == ContentType.Text ||
                MediaType == ContentType.IotDashboard || MediaType == ContentType.WebBrowser ||
                MediaType == ContentType.ContentSpaceSave)
            {
                // These types are built locally, so the loader is skipped. Completion comes only
                // from the viewer's own LoadContent callbacks.
                ContentReady(_contentSetup);
                return;
            }

            // Start loading the content from Repositories
            MonoSingleton<ContentSpaceManager>.Instance.Loader.GetContent(_contentSetup, contentPriority, ContentReady,
                error => { HandleContentError(_contentSetup, error); }, ContentSpaceManager_OnProcessStarted);
        }

        /// <summary>
        /// Only the web browser on visionOS is reported as unsupported, with a fixed message. In
        /// every other case the text stays empty and the result is true.
        /// </summary>
        private bool IsSupportedOnThisPlatform(ContentType mediaType, out string notSupportedText)
        {
            notSupportedText = "";

            if (_platformState != null && _platformState.IsVisionOS.Value)
            {
                if (mediaType == ContentType.WebBrowser)
                {
                    notSupportedText = "Web browser currently not supported\non visionOS.";
                    return false;
                }
            }

            return true;
        }

        private void ContentReady(ContentSetup contentSetup)
        {
            // The viewer was deleted while its data loaded, so it is not opened. An environment
            // viewer still reports success, so the content space is not left waiting.
            if (MarkedDeleted)
            {
                if (IsEnvironmentViewer)
                {
                    _contentSpace.FinishedLoadingEnvironmentViewer(this.gameObject, true, null);
                }

                return;
            }

            OpenContentViewer(contentSetup);
        }

        // This is called both for model viewers, documents, videos and images. Will be called one or more times.
        private void HandleContentError(ContentSetup setup, SynergyHttpError error)
        {
            // A file deleted from the backend overrides whatever error arrived, so the user sees a
            // missing-file error.
            if (setup.FileDeletedFromBackend)
            {
                error = new SynergyHttpError(SynergyErrorStatus.FileHasBeenDeleted, "File has been deleted from backend", true);
            }

            // A null error becomes a generic one, so the logging and the mapping below never
            // dereference null.
            if (error == null)
            {
                error = new SynergyHttpError(SynergyErrorStatus.Other,
                    "no error was given from system", true);
            }

            var error_message = "ContentError " + setup + " " + error.StatusCode.ToString() + " - " +
                                error.UserMessage + " - " + error.ErrorText;

            FileLoadError loadError;

            // Maps the status to a FileLoadError: deleted gives FileMissing and only logs a
            // warning, memory gives NotEnoughMemory, size gives OutOfBounds, timeout gives
            // LoadingTimeout, and anything else gives Other. The size and timeout cases also reset
            // the content parent's scale to one.
            if (error.ErrorStatus == SynergyErrorStatus.FileHasBeenDeleted)
            {
                Debug.LogWarning(error_message, UIRoot);

                loadError = FileLoadError.FileMissing;
            }
            else if (error.ErrorStatus == SynergyErrorStatus.NotEnoughMemory)
            {
                Debug.LogException(new Exception(error.ToString()), UIRoot);
                loadError = FileLoadError.NotEnoughMemory;
            }
            else if (error.ErrorStatus == SynergyErrorStatus.ModelSizeOutOfBounds)
            {
                Debug.LogException(new Exception(error.ToString()), UIRoot);

                // Reset texture
                _contentParent.localScale = new Vector3(1, 1, 1);
                loadError = FileLoadError.OutOfBounds;
            }
            else if (error.ErrorStatus == SynergyErrorStatus.Timeout)
            {
                Debug.LogException(new Exception(error.ToString()), UIRoot);

                // Reset texture
                _contentParent.localScale = new Vector3(1, 1, 1);
                loadError = FileLoadError.LoadingTimeout;
            }
            else
            {
                Debug.LogException(new Exception(error_message), UIRoot);
                loadError = FileLoadError.Other;
            }

            if (IsEnvironmentViewer)
            {
                // Ends the content space's wait with a failure and passes along the error.
                _contentSpace.FinishedLoadingEnvironmentViewer(this.gameObject, false, error);
            }

            OnMediaLoadError?.Invoke(setup, error, loadError);
            // Failure also runs MediaContentLoaded, so MediaReady becomes true and ready
            // subscribers are called. They must use OnMediaLoadError to tell a failure from a
            // success. Because this can run more than once, the ready event can fire several
            // times.
            MediaContentLoaded(setup.ContentType);
        }

        private void OpenContentViewer(ContentSetup contentSetup)
        {
            // Reached when ContentReady is called without a Viewer, for example from
            // RetryInitialize after the viewer failed to spawn.
            if (Viewer == null)
            {
                Debug.LogException(new Exception("No IViewer was spawned for content of type '" +
                                                 contentSetup.ContentType.ToString() + "'"));

                return;
            }

            // Open ContentViewer
            Viewer.LoadContent(contentSetup, () =>
            {
                // The viewer decides when loading is done. Both of its callbacks lead back into
                // the shared success and error paths.
                ContentLoadedSuccesfully(contentSetup);
            }, error=>
            {
                HandleContentError(contentSetup, error);
            });
        }

        private void ContentLoadedSuccesfully(ContentSetup contentSetup)
        {
            // Only environment viewers report completion and may change layers. Other viewers go
            // straight to MediaContentLoaded.
            if (IsEnvironmentViewer)
            {
                _contentSpace.FinishedLoadingEnvironmentViewer(this.gameObject, true, null);

                // The search includes inactive objects, so any BundleModelInfo under this viewer
                // keeps the content on its current layers.
                if (GetComponentInChildren<BundleModelInfo>(includeInactive:true) == null)
                {
                    if (_teleportableLayer != 0)
                    {
                        // Turns the mask's bit value into a layer number with a base-2 log, then
                        // sets that layer on the content parent and everything below it.
                        SetLayerRecursively((int)Mathf.Log(_teleportableLayer, 2), _contentParent);
                    }
                }
            }

            MediaContentLoaded(contentSetup.ContentType);
        }

        private static void SetLayerRecursively(int layer, Transform parent)
        {
            // Depth-first: sets the parent, then recurses into each child, so the whole subtree
            // ends up on one layer.
            parent.gameObject.layer = layer;

            foreach (Transform child in parent)
            {
                SetLayerRecursively(layer, child);
            }
        }

        // Runs a UI Spawner that uses UIData to determine what UI Modules should be spawned
        private void SpawnUIObjects()
        {
            // We add and spawn UI Objects in order to assure that they are in the proper indexed order. This is important so Shared and Individual objects are spawned in the correct order, to avoid double data modification in the same update loop.
            foreach (var uiPrefab in _spawner.UiObjectPrefabs)
            {
                AddUIObject(uiPrefab);
            }
        }

        /// <summary>
        /// Spawn a UI Module "Game Object" instance and add it to the UI Objects list.
        /// </summary>
        /// <param name="uiPrefab"></param>
        public GameObject AddUIObject(GameObject uiPrefab)
        {
            GameObject localInstance = null;
            try
            {
                // With a null UIRoot (environment viewers), Unity places the instance at the scene
                // root. Only IContentUI components on the instance's root object are found, not
                // ones on its children.
                localInstance = Instantiate(uiPrefab, UIRoot);
                foreach (var uiObject in localInstance.GetComponents<IContentUI>())
                {
                    // Each module gets this root, its GameObject and the current Viewer, so
                    // modules must be added after the Viewer is spawned. Any exception is logged
                    // and the partly built instance is still returned.
                    uiObject.Setup(this, this.gameObject, Viewer);
                    UIObjects.Add(uiObject);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            return localInstance;
        }

        public GameObject AddContentUIObject(GameObject uiPrefab)
        {
            // Example: the background lands at index 0 and is stored as 0. General UI and modules
            // then fill indexes 1 to 3. The info panel, created at 4, moves to 1 and pushes the
            // others down, and the next content object goes to 2.
            var result = AddUIObject(uiPrefab);

            if (result != null)
            {
                // Remember what sibiling Index the last inserted content is at. Newly added UI should be child just after this.
                if (_lastContentSiblingIndex >= 0)
                {
                    _lastContentSiblingIndex++;
                    result.transform.SetSiblingIndex(_lastContentSiblingIndex);
                }
                else
                {
                    _lastContentSiblingIndex = result.transform.GetSiblingIndex();
                }
            }

            return result;
        }

        public GameObject AddCustomContentUiObject(GameObject uiPrefab)
        {
            // Takes the loading indicator's current index, which pushes the indicator and later
            // siblings down by one. _lastContentSiblingIndex is left unchanged.
            var result = AddUIObject(uiPrefab);

            if (result != null && _loadingIndicatorGameObject != null)
            {
                // Custom content UI should always be added after the loading indicator
                result.transform.SetSiblingIndex(_loadingIndicatorGameObject.transform.GetSiblingIndex());
            }

            return result;
        }
        
        private Vector2 ToPlaneVector2(Vector3 v)
        {
            // Projects onto the horizontal plane by dropping y, so the vector's x and y hold the
            // world x and z.
            return new Vector2(v.x, v.z);
        }


        /// <summary>
        /// Runs after the Update methods, so the UI follows this frame's final viewer transform.
        /// Nothing happens without a UI root, for environment viewers, or before a Viewer exists.
        /// </summary>
        private void LateUpdate()
        {
            if (UIRoot == null)
            {
                return;
            }

            if (IsEnvironmentViewer)
            {
                return;
            }

            if (Viewer == null)
            {
                return;
            }

            Vector3 contentSize = Viewer.GetContentSize();
            var viewerTransform = transform;
            // Scales the content size by the local scale, e.g. content (2, 1, 0.5) at scale 2
            // gives (4, 2, 1).
            Vector3 size = VectorMultiply(contentSize, viewerTransform.localScale);

            // Forces a height of at least 1 for this viewer type, so a flat viewer still pushes
            // the UI out from its origin.
            if (Viewer is GenericJsonViewer)
            {
                // Very flat viewers like iot dashboard does not have any volume, and must be pushed away from the camera.
                // Workaround could be to calculate based on net contenet, but this seems good enough for now.
                size.y = Mathf.Max(1, size.y);
            }

            var finalSize = size;

            // Transform the 8 corners of the bounding box to local space & calculate their bounding box
            _bounds.Clear();

            // These are seven corners of a box with one corner at the origin. The eighth corner,
            // the origin itself, is already inside the zero-sized starting Bounds. Only rotation
            // is applied, so localBoundingBox stays centered on the viewer's origin frame. Only
            // its height feeds the UI size.
            _bounds.Add(new Vector3(finalSize.x,       0,            0));
            _bounds.Add(new Vector3(finalSize.x,       finalSize.y,  0));
            _bounds.Add(new Vector3(finalSize.x,       0,            finalSize.z));
            _bounds.Add(new Vector3(0,                 finalSize.y,  0));
            _bounds.Add(new Vector3(0,                 finalSize.y,  finalSize.z));
            _bounds.Add(new Vector3(0,                 0,            finalSize.z));
            _bounds.Add(new Vector3(finalSize.x,       finalSize.y,  finalSize.z));

            var localBoundingBox = new Bounds(Vector3.zero, Vector3.zero);
            foreach (var localVector in _bounds)
            {
                localBoundingBox.Encapsulate(viewerTransform.rotation * localVector);
            }

            var camPos = MRPlatformReferences.GetCameraPosition();
            var viewerPosition = viewerTransform.position;

            // Horizontal direction from the viewer to the camera, used to choose which side of the
            // content the UI should face.
            var toCameraPlane = ToPlaneVector2(camPos - viewerPosition);

            // facing direction with most overlap with camera faces camera. the rest are the ones our bounding box should be relative to.

            // Result width and height

            float boundsHeight = 0;
            float boundsWidth = 0;

            Vector2 forwardPlane;

            // Each local axis is paired with the size along it: up with y, right with x, forward
            // with z. An axis is tested only when its horizontal part is longer than at least one
            // other axis's. Example: unrotated, camera at -z. Up is skipped. Right is sideways, so
            // width=x/2 and height=x. Forward flips toward the camera, reaches alignment 1, and
            // wins with width=z/2.
            if (Viewer.Is3DViewer())
            {
                forwardPlane = Vector2.zero;
                toCameraPlane = toCameraPlane.normalized;
                float bestAlignment = float.MaxValue;
                float faceAlignment = float.MaxValue;

                var fwd = ToPlaneVector2(viewerTransform.up);
                var right = ToPlaneVector2(viewerTransform.forward);
                var up = ToPlaneVector2(viewerTransform.right);

                var fwdM = fwd.sqrMagnitude;
                var rightM = right.sqrMagnitude;
                var upM = up.sqrMagnitude;

                // horizontal
                if (fwdM > rightM || fwdM > upM)
                {
                    fwd = fwd.normalized;
                    var alignment = Vector2.Dot(toCameraPlane, fwd);

                    if (alignment < 0)
                    {
                        alignment = -alignment;
                        fwd = -fwd;
                    }

                    // delta is how far the flipped axis is from pointing straight at the camera: 0
                    // is head-on and 1 is side-on. The smallest delta picks the facing direction
                    // and the half-depth offset.
                    var delta = Mathf.Abs((float)alignment - 1);

                    if (delta < bestAlignment)
                    {
                        forwardPlane = fwd;

                        boundsWidth = finalSize.y * 0.5f;
                        bestAlignment = delta;
                    }

                    // The axis seen most edge-on gives the visible width, which is stored as
                    // boundsHeight and later used as the UI's horizontal scale.
                    if (alignment < faceAlignment)
                    {
                        faceAlignment = alignment;
                        boundsHeight = finalSize.y;
                    }
                }

                // vertical (around X rot)
                if (upM > rightM || upM > fwdM)
                {
                    up = up.normalized;
                    var alignment = Vector2.Dot(toCameraPlane, up);

                    if (alignment < 0)
                    {
                        alignment = -alignment;
                        up = -up;
                    }

                    var delta = Mathf.Abs((float)alignment - 1);

                    if (delta < bestAlignment)
                    {
                        forwardPlane = up;

                        boundsWidth = finalSize.x * 0.5f;
                        bestAlignment = delta;
                    }

                    // Face means when facing either front/left/down as "height" increases
                    if (alignment < faceAlignment)
                    {
                        faceAlignment = alignment;
                        boundsHeight = finalSize.x;
                    }
                }

                // vertical (around Y rot)
                if (rightM > upM || rightM > fwdM)
                {
                    right = right.normalized;
                    var alignment = Vector2.Dot(toCameraPlane, right);

                    if (alignment < 0)
                    {
                        alignment = -alignment;
                        right = -right;
                    }

                    var delta = Mathf.Abs((float)alignment - 1);

                    if (delta < bestAlignment)
                    {
                        forwardPlane = right;

                        boundsWidth = finalSize.z * 0.5f;
                        bestAlignment = delta;
                    }

                    // Face means when facing either front/right/down as "height" increases
                    if (alignment < faceAlignment)
                    {
                        boundsHeight = finalSize.z;
                    }
                }
            }
            else
            {
                // 2D Viewer always faces the forward direction away from the backwards facing (blank) side
                Vector3 forwardDir = -viewerTransform.forward;
                forwardPlane = ToPlaneVector2(forwardDir).normalized;
                if (_flip2DViewerUiToVisibleSide)
                {
                    // A negative dot means the camera is behind the chosen face, so the direction
                    // is flipped to the camera's side.
                    if (Vector2.Dot(toCameraPlane, forwardPlane) < 0)
                    {
                        forwardPlane = -forwardPlane;
                    }
                }

                boundsHeight = finalSize.x;
            }

            Vector3 position = viewerPosition;

            // Place UI facing camera at best alignment
            Vector3 normal = new Vector3(forwardPlane.x, 0, forwardPlane.y).normalized;

            if (Viewer.Is3DViewer())
            {
                // Raises a 3D viewer's UI by half the content height along the viewer's up axis.
                // 2D viewers are not raised.
                position += viewerTransform.up * finalSize.y * .5f;
            }

            Vector3 outwardOffset = normal * boundsWidth;

            // The UI root looks opposite to the normal, so a world-space canvas's front faces out
            // toward the camera side. It then sits at the chosen face, offset by half the depth
            // along that axis.
            UIRoot.rotation = Quaternion.LookRotation(-normal);
            UIRoot.position = position + outwardOffset;

            // Adjust UI Root size based on how wide / high main screen is
            var calculatedViewerSize = new Vector2(boundsHeight, localBoundingBox.size.y);
            // The multiplication is per component. Example: a starting size of (100, 100) with a
            // visible width of 1.2 and a box height of 0.8 gives (120, 80).
            UIRoot.sizeDelta = _uiRootStartingSize * calculatedViewerSize;

            if (Viewer is TextViewer textViewer)
            {
                // The text viewer's content rect must exist before the transform sync below.
                if (textViewer.TextViewerContentRect == null)
                    return;
            
                // Prevent the rotation from being changed in the Y  axis when moving vertical or horizontal on the X axis
                if (transform.rotation.x != 0 || transform.rotation.z != 0)
                {
                    // A quaternion with nonzero x or z has pitch or roll. The rotation is rebuilt
                    // from its yaw alone, so the text viewer stays upright.
                    transform.rotation = Quaternion.Euler(0, transform.rotation.eulerAngles.y, 0);
                }
            
                // Called to enable proper drag - textviewer has weird hierarchy
                textViewer.ApplyTransformToContentRect(viewerTransform.localScale, UIRoot.position, UIRoot.rotation);
            }
        }

        /// <summary>
        /// Raises the ready event again with the current type, so subscribers can recompute layout.
        /// MediaReady is not changed.
        /// </summary>
        public void OnContentResized()
        {
            _onMediaContentReady?.Invoke(MediaType);
        }

        /// <summary>
        /// Calculates the angle required to point the origin of the viewerTransform towards the observerPosition.
        /// </summary>
        /// <param name="viewerTransform">Transform pointing towards observerPosition</param>
        /// <param name="observerPosition">The position of the camera in world space</param>
        /// <param name="is3D">Whether the viewer is a 3D viewer.</param>
        /// <returns>A round angle in the range of {0, 90, 180, 270}</returns>
        private static int CalculateRotationToViewer(Transform viewerTransform, Vector3 observerPosition, bool is3D)
        {
            if (!is3D)
            {
                return 0;
            }

            Vector3 observer = observerPosition;
            Vector3 viewer = viewerTransform.position;

            observer.y = 0;
            viewer.y = 0;

            Vector3 observerDirection = viewer - observer;
            if (observerDirection == Vector3.zero)
            {
                return 0;
            }

            return (int)(Mathf.Round(Quaternion.LookRotation(-observerDirection).eulerAngles.y / 90.0f) * 90.0f);
        }

        private static Vector3 VectorMultiply(Vector3 a, Vector3 b)
        {
            // Multiplies per component, unlike a dot or cross product.
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        private void MediaContentLoaded(ContentType type)
        {
            // Set on both success and failure, so RefreshUIShown stops forcing the canvas on and
            // then follows ContentShown.
            MediaReady = true;

            // Viewer is hidden by default in scenario ui. We want to make sure it is visible when we load the first step.
            if (IsScenarioStep && ScenarioIndex == 0)
            {
                ShowContent(false);
            }

            RefreshUIShown();

            // Runs once per call, so a viewer that reports again, such as a measurement or a
            // repeated error, raises the event again.
            _onMediaContentReady?.Invoke(type);
        }

        private void ContentSpaceManager_OnProcessStarted()
        {
            // A load has started, so the canvas is shown and the loading indicator is visible.
            RefreshUIShown();
            OnMediaContentLoadingStarted?.Invoke();
        }

        protected override void RefreshUIShown()
        {
            if (UIRoot == null)
            {
                return;
            }

            // The canvas stays visible while media is not ready, even when content is hidden, so
            // loading and error UI can show. The UI root must carry a Canvas component.
            UIRoot.gameObject.GetComponent<Canvas>().enabled = ContentShown || !MediaReady;
        }

        public void ClearDrawings()
        {
            // Only relays the click. Subscribers do the clearing.
            OnClearDrawingsClicked?.Invoke();
        }

        public void ShowInfoPanel()
        {
            OnShowInfoPanelClicked?.Invoke();
        }

        public void ShowModelLayerUi()
        {
            OnShowModelLayerUi?.Invoke();
        }

        #region IOnPointerEvents

        /// <summary>
        /// These are public delegate fields, not events, so any holder can replace or invoke them.
        /// OnDestroy clears both.
        /// </summary>
        public Action<IContentViewer> OnPointerEntered;
        public Action<IContentViewer> OnPointerExited;

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Called by the EventSystem when a pointer enters this object's raycast area. It
            // passes this viewer to the subscribers.
            OnPointerEntered?.Invoke(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            OnPointerExited?.Invoke(this);
        }

        #endregion IOnPointerEvents

        public void SetContentMenuActiveCallback(bool active)
        {
            ContentMenusActive?.Invoke(active);
        }

        public void BoundsVisibilityUpdated(bool boundsActive)
        {
            BoundsVisibilityChanged?.Invoke(boundsActive);
        }

        #region IMovableViewer

        /// <summary>
        /// An attached OnResetTransform handler replaces the local reset entirely.
        /// </summary>
        public void ResetTransform()
        {
            if (OnResetTransform != null)
            {
                OnResetTransform();
            }
            else
            {
                ResetLocalTransform();
            }
        }

        public void ResetLocalTransform()
        {
            // Resets the scale to one and snaps the yaw toward the user. The position is left
            // where it was.
            transform.localScale = Vector3.one;

            // Dont rotate up/down in world space when facing the user
            Vector3 toUser = MRPlatformReferences.GetCameraPosition() - transform.position;
            // Drops the vertical part, so snapping turns the viewer only around Y and never tilts
            // it toward a camera above or below.
            toUser.y = 0;
            
            // Keep world position of content
            Vector3 keepWorldPosition = transform.position;
            Quaternion clearedOrientation = _rotationValueSnapper.GetHardSnappedRotation(-toUser, MultipleOfValueSnapper.AxisSnap.Y);

            transform.rotation = clearedOrientation;
            
            // To keep the same position on the core instead of moving flat in 3D space
            transform.position -= (transform.position - keepWorldPosition);
        }

        #endregion IMovableViewer

        #region IModuleStateProvider Functions - Functions for setting module state from Modules

        public void SetOwnerLock(string ownerId)
        {
            // The same owner again is a no-op. Any other owner takes the Owned state whatever the
            // current state is, and the change is always sent over the network.
            if (_state.OwnerId == ownerId)
            {
                return;
            }

            _state.OwnerId = ownerId;
            _state.SetActiveState(ViewerState.State.Owned);
            
            UpdateState(true, true);
        }

        public void ReleaseOwnerLock(string ownerId, bool sendOverNetwork = true)
        {
            // Only the current owner can release. Release clears the owner and returns the state
            // to Default.
            if (_state.OwnerId != ownerId)
            {
                return;
            }

            _state.OwnerId = null;
            _state.SetActiveState(ViewerState.State.Default);


            UpdateState(true, sendOverNetwork);
        }

        public void SetToggleLock(bool state, bool sendOverNetwork = true)
        {
            // Ignored during animation authoring, when locking an already locked viewer, and when
            // unlocking a viewer that is not toggle-locked. So unlocking while Owned does nothing,
            // while locking while Owned replaces Owned and keeps OwnerId.
            if (_state.ActiveState == ViewerState.State.AuthoringAnimation || (state && _state.ActiveState == ViewerState.State.Locked) || (!state && _state.ActiveState != ViewerState.State.Locked))
            {
                return;
            }

            _state.SetActiveState(state ? ViewerState.State.Locked : ViewerState.State.Default);
            UpdateState(true, sendOverNetwork);
        }

        public void SetAnimationLock(bool state, string ownerId)
        {
            // A toggle lock blocks animation locking. Authoring can only start when it is not
            // already active, and can only stop by the same owner. Starting overrides an Owned
            // state and sets the owner. Stopping returns to Default but leaves OwnerId set.
            if (_state.ActiveState == ViewerState.State.Locked || 
                (state && _state.ActiveState == ViewerState.State.AuthoringAnimation) ||
                (!state && _state.ActiveState != ViewerState.State.AuthoringAnimation) ||
                (!state && ownerId != _state.OwnerId))
            {
                return;
            }


            _state.OwnerId = ownerId;
            _state.SetActiveState(state ? ViewerState.State.AuthoringAnimation : ViewerState.State.Default);
            UpdateState(true, true);
        }

        [Obsolete("LockViewer is just calling SetToggleLock and should be removed, please use SetToggleLock instead.")]        
        public void LockViewer(bool lockState)
        {
            // A plain wrapper that always sends the change over the network.
            SetToggleLock(lockState);
        }
        #endregion

        internal void SetToggleLockIfMaster(bool v)
        {
            // The master check decides only whether the change is broadcast. The lock is applied
            // locally either way.
            SetToggleLock(v, CheckForMasterClientFunc());
        }

        #region INetworkReceiveState Functions - Function for setting module states from the network

        public void NetworkReceiveState(ViewerState state)
        {
            // A state equal to the current one by == is ignored. Otherwise the values are copied
            // into the existing instance, so its reference stays the same.
            if (_state == state)
                return;

            _state.SetActiveState(state.ActiveState);
            _state.OwnerId = state.OwnerId;

            // Marked remote and never re-sent, so states received from the network are not echoed
            // back.
            UpdateState(false, false);
        }

        #endregion

        #region Private Functions

        private void UpdateState(bool isLocalUpdate, bool sendOverNetwork = false)
        {
            // Returns early when ActiveState equals LastState, so a call that changed nothing
            // raises no events.
            if (_state.ActiveState == _state.LastState)
                return;

            if (_state.ActiveState == ViewerState.State.AuthoringAnimation || _state.LastState == ViewerState.State.AuthoringAnimation)
            {
                // Lock state from remote client - use it no matter what the lock status is!
                if (!isLocalUpdate)
                {
                    // Moving into or out of AuthoringAnimation notifies lock listeners only for
                    // remote updates, with true while authoring.
                    _onLockChanged?.Invoke(_state.ActiveState == ViewerState.State.AuthoringAnimation);
                }
            }
            else
            {
                // Any other change that involves Locked or Owned, before or after, notifies
                // listeners with the new IsLocked. Example: Locked to Default gives false, and
                // Owned to Locked gives true.
                if (IsLocked || _state.LastState == ViewerState.State.Locked || _state.LastState == ViewerState.State.Owned)
                {
                    _onLockChanged?.Invoke(IsLocked);
                }
            }

            if (sendOverNetwork)
            {
                _onSendStateOverNetwork?.Invoke(_state);
            }
        }

        #endregion

        public List<Renderer> GetRenderers()
        {
            List<Renderer> list = new List<Renderer>();
            // Collects renderers only under direct children and their subtrees, not on this object
            // itself. Inactive objects are skipped by GetComponentsInChildren's default.
            foreach (Transform child in transform)
            {
                list.AddRange(child.gameObject.GetComponentsInChildren<Renderer>());
            }

            return list;
        }

        // Used to hide all the content from SpatialCapabilityTree of core, since it is triggering the scanning of it for spatial capabilities
        public void SetEnvironmentActiveState(bool active)
        {
            // Only the children are toggled. This object stays active, so its scripts, including
            // LateUpdate, keep running.
            foreach (Transform child in transform)
            {
                child.gameObject.SetActive(active);
            }
        }

        public void TurnOnContentAndColliders()
        {
            // Turn on renderers
            foreach (Transform child in transform)
            {
                // Enables renderers first, then activates the child, undoing both forms of
                // TurnOffContentAndColliders.
                foreach (var childRenderer in child.gameObject.GetComponentsInChildren<Renderer>())
                {
                    childRenderer.enabled = true;
                }

                // Make sure client is in active state
                child.gameObject.SetActive(true);
            }
        }

        public void TurnOffContentAndColliders(bool keepCollidersEnabled = false)
        {
            // Turn off renderers and layers of client. But keep them active for other users
            foreach (Transform child in transform)
            {
                // With colliders kept, only the renderers are hidden. The objects stay active, so
                // colliders and scripts still work. Otherwise each child is deactivated as a
                // whole.
                if (keepCollidersEnabled)
                {
                    // Turn off renderers
                    foreach (var childRenderer in child.gameObject.GetComponentsInChildren<Renderer>())
                    {
                        childRenderer.enabled = false;
                    }

                    // Make sure client is in active state, but renderer disabled
                    child.gameObject.SetActive(true);
                }
                else
                {
                    // Make sure client is in NOT active state, since we should not keep colliders enabled
                    child.gameObject.SetActive(false);
                }
            }
        }

        public void SetScale(Vector3 scale)
        {
            transform.localScale = scale;
        }

        public void SetPosition(Vector3 position)
        {
            transform.position = position;
        }

        public override void ShowContent(bool show)
        {
            // The dashboard's graphic raycaster follows visibility, so a hidden dashboard takes no
            // pointer input. The != null check uses Unity's null handling, which treats destroyed
            // objects as null.
            if (Viewer is IotDashboardViewer dashboardViewer && dashboardViewer != null)
            {
                dashboardViewer.SetGraphicRaycasterEnabledState(show);
            }

            base.ShowContent(show);
        }

        public bool Is3DDrawing()
        {
            // Reads the stored setup's type, so it needs a setup assigned by Initialize.
            return _contentSetup.ContentType == ContentType.Drawing;
        }

        public Transform GetTransform()
        {
            return transform;
        }

        public ContentType GetContentType()
        {
            return _contentSetup.ContentType;
        }
    }
}
