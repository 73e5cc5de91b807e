using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using BelvoTo.CloudAnchors;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.ContentSystem.MenuSystem;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.ContentSystem.Tags;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using BelvoTo.utilities;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using Application = UnityEngine.Application;
using Object = UnityEngine.Object;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Contains and keeps track of the active content space and acts as a bridge between the visual side of the content system and the storage system
    /// </summary>
    [RequireComponent(typeof(ContentSystemManager))]
    public class ContentSpaceManager : MonoSingleton<ContentSpaceManager>,  ProcedureActiveState.ICallbackHandler
    {
        #region Fields
        /// <summary>
        /// Used as the UniqueId of the environment viewer that OnContentSpaceFileRefreshed injects
        /// when a space's own environment is replaced.
        /// </summary>
        public const string ReplaceEnvName = "ReplacementEnv";
        /// <summary>
        /// Stamped on a space when a new world map is saved for it. OnContentSpaceFileReady flags
        /// an AR space that has a WorldAnchorId and a lower version as DeprecatedARSpace: version 2
        /// is flagged, version 3 is not.
        /// </summary>
        public const int CurrentAnchorSystemVersion = 3;
        [HeaderAttribute("References")]
        public LoadingSystem Loader;
        /// <summary>
        /// Events that start with an empty handler can be raised directly without a null check, as
        /// ContentSpaceLoading(contentSpace) is. Those without an initializer are raised with
        /// ?.Invoke.
        /// </summary>
        public event Action<ContentSpace> ContentSpaceLoading = _ => { };
        public event Action EnvironmentLoaded = () => { };
        public event Action<ContentSpace> ContentSpaceLoaded = _ => { };
        public event Action<ContentSpace> ContentSpaceEnabled = _ => { };
        public event Action<ContentSpace> ContentSpaceUnloading = _ => { };
        public event Action<ContentSpace> ContentSpaceLoadedAnchorsSnapped = _ => { };
        public event Action<ContentSpace> ContentSpaceUnloaded = _ => { };
        public event Action OnContentSpaceActivatedEvent;
        public event Action OnContentSpaceDeactivatedEvent;
        public event Action<string, Transform> WebBrowserRequestedFromInfoPanelEvent;

        public event Action<bool> AnchorAligningStateChanged;
        /// <summary>
        /// Serializes, loads and disposes AR world maps. The save path, RunAnchorPlacement,
        /// CreateAnchorGridWithMasterAnchor and StopAnchorSystem all go through it.
        /// </summary>
        public AnchorWorldMapManager AnchorSystem;
        public event Action SaveProcessStarted;
        public event Action SaveProcessFinished;
        public event Action SessionInitialized = () => { };
        public event Action SessionStarted = () => { };
        public event Action SessionEnded = () => { };
        /// <summary>
        /// A handler added after the StorageManager is already set is called at once, so a late
        /// subscriber still runs. Handlers added earlier run when OnContentSystemInitialized
        /// invokes the backing delegate.
        /// </summary>
        public event Action StorageManagerInitialized
        {
            add
            {
                _storageManagerInitialized += value;
                if (_storageManager != null)
                {
                    //The storagemanager is already activated, so the event needs to be thrown if the dev wishes to do a delayed subscription.
                    value();
                }
            }
            remove { _storageManagerInitialized -= value; }
        }
        public event Action ContentSpaceFileReadyEvent;
        public event Action ContentSpaceCreated;
        public event Action ContentSpaceDeleted;
        public event Action<ContentSpaceLoadFailedReason, string, string> ContentSpaceLoadFailed;
        public event Action LoadingTemplateRoom;
        public event Action<string> ScenarioCreated;
        public event Action<string> ScenarioDescriptionChanged;
        public event Action ScenarioDeleted;
        public event Action<bool> UsingImperialSystem;

        /// <summary>
        /// Raised by MemoryErrorInvoked before the error is logged to analytics.
        /// </summary>
        public Action<MemoryError> OnMemoryError;
        /// <summary>
        /// Called by OverwriteAnchorWorldMap with the new world map id, the master anchor
        /// identifier and CurrentAnchorSystemVersion, and only in the CreateARSpace flow.
        /// CreateAnchorGridWithMasterAnchor assigns it outright, replacing whatever was there.
        /// </summary>
        public Action<string, string, int> WorldMapCreated;

        /// <summary>
        /// Appended to the GameObject name of a created space and to the file name of a copied
        /// space.
        /// </summary>
        private readonly string spaceExtension = ".space";
        /// <summary>
        /// Starts with an empty handler so OnContentSystemInitialized can invoke it without a null
        /// check.
        /// </summary>
        private event Action _storageManagerInitialized = () => { };

        public Material ScanMaterial
        {
            get { return _scanMaterial; }
        }

        public bool FlattenScanTriangles
        {
            get { return _flattenScanTriangles; }
        }

        public Material ScanLineMaterial
        {
            get { return _scanLineMaterial; }
        }

        public bool DrawLinesBetweenScanTriangles
        {
            get { return _drawLinesBetweenScanTriangles; }
        }

        /// <summary>
        /// Must be assigned in the inspector, because Awake subscribes to its events without a null
        /// check.
        /// </summary>
        [SerializeField]
        private ContentScenarioManager _contentScenarioManager;

        [HeaderAttribute("References (Optional))")]
        [SerializeField]
        BackendBrowserBase _simpleFileBrowser;
        [SerializeField]
        AdvancedFileBrowser _advancedFileBrowser;
        [SerializeField]
        private GameObject _mediaCapture;

        /// <summary>
        /// Pool of browsers cloned from _simpleFileBrowser. FindAvailableBrowser reuses an inactive
        /// one before building another.
        /// </summary>
        private readonly List<BackendBrowserBase> _instantiatedBrowsers = new List<BackendBrowserBase>();
        [HideInInspector]
        public GameObject MediaCaptureMenu;

        [HeaderAttribute("Load Setup")]
        [SerializeField]
        private bool _hiddenLoad = true;
        [SerializeField]
        private bool _loadContentSpaceModel = false;


        [HeaderAttribute("Visual Settings")]
        [Tooltip("This material will be used on the triangles of the scanned meshes")]
        [SerializeField]
        private Material _scanMaterial;

        [SerializeField]
        private bool _flattenScanTriangles = true;

        [Tooltip("This material will be used on the lines(edges) of the scanned meshes")]
        [SerializeField]
        private Material _scanLineMaterial;

        [SerializeField]
        private bool _drawLinesBetweenScanTriangles = true;

        /// <summary>
        /// The activly viewed content space
        /// </summary>
        [HideInInspector]
        public ContentSpace ActiveContentSpace;

        /// <summary>
        /// The content space loading, editing or to be allocated
        /// </summary>
        [HideInInspector]
        public ContentSpace CurrentContentSpace;

		/// <summary>
		/// Renderers of the addressable environment scene that were enabled when
		/// StoreEnvironmentRendererState last ran. Turning the environment back on re-enables only
		/// these, so renderers that were off at that time stay off.
		/// </summary>
		private readonly List<Renderer> _enabledEnvironmentRenderers = new List<Renderer>();
        [HideInInspector]
        public bool HealthyEnvironment = false;
        [HideInInspector]
        public bool DeprecatedARSpace = false;
        [HideInInspector]
        public bool MissingPlatformAdressable = false;
        [HeaderAttribute("Networked Space")]
        public string NetworkLoadedSpaceId;

        [HeaderAttribute("Debug Settings")]
        public bool _environmentDebugVisuals = false;
        public GameObject _envDebugObject = null;

        /// <summary>
        /// Used to save and load files from the backend
        /// </summary>
        private StorageManager _storageManager;
        public StorageManager StorageManager
        {
            get { return _storageManager; }
        }
        /// <summary>
        /// The FileInfo which points to the content space file which is currently loaded
        /// </summary>
        public BackendFileInfo LoadedSpaceFile { get; private set; }

        /// <summary>
        /// How many spaces does the Backend the Content System is supposed to return, before it stops downloading the contentspace table
        /// </summary>
        public List<BackendFileInfo> DesiredContentSpaces { get; set; } = null;
        public BackendFileInfo DesiredLobbyContentSpace { get; set; } = null;

        /// <summary>
        /// Decides whether a content space with models in it, should start downloading the model assets on spawn.
        /// In some scenarios it makes sense to turn this off as we don't want to download models into the lobby
        /// </summary>
        public bool LoadContentSpaceModel
        {
            get => _loadContentSpaceModel;
            set => _loadContentSpaceModel = value;
        }

        /// <summary>
        /// The content saver saves the content spaces, either as new or as a update on an already existing file.
        /// </summary>
        private IContentSaver _contentSaver = null;
        /// <summary>
        /// A cached master position that the WorldAnchorMap content may be attached to. in Active BaseXRSceneManager, it is a shared anchor available to multiple map instances so we cache it here too when loading in.
        /// </summary>
        public GameObject MasterPosition
        {
            get => _masterPosition;
            set => _masterPosition = value;
        }

        /// <summary>
        /// This type can be used to get the content viewer script of any ContentViewer
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T GetManager<T>() where T : Component
        {
            // Returns null when nothing is loading or loaded. Otherwise it asks
            // CurrentContentSpace rather than ActiveContentSpace, so it also works while a space
            // is still loading and not yet active.
            var contentSpace = Instance.CurrentContentSpace;
            if (contentSpace == null)
            {
                return null;
            }

            return contentSpace.GetManager<T>();
        }
        /// <summary>
        /// The ContentSystemManager handles the backend connection, and provides the loading operations and storagemanager
        /// </summary>
        public ContentSystemManager ContentSystemManager { get; private set; }

        /// <summary>
        /// Passed as the first argument of ContentSpaceLoadFailed. Every failure raised inside this
        /// class uses Error; other values arrive only through callers of AbandonLoad.
        /// </summary>
        public enum ContentSpaceLoadFailedReason
        {
            UserCancelled,
            Error,
            /// <summary>
            /// The space cannot be loaded at all, e.g. it is no longer on the backend.
            /// </summary>
            TotalFailure
        }

        /// <summary>
        /// Where a QR code that a space is aligned by was seen: its pose and its height above the
        /// floor.
        /// </summary>
        public class AlignmentPose
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public float HeightFromFloor;
        }

        /// <summary>
        /// Set before a space is launched, the space that loads next is placed by this pose
        /// instead of by its anchors.
        /// </summary>
        public AlignmentPose SpaceAlignmentPose { get; set; }

        /// <summary>
        /// Stores how the manager is initialized
        /// </summary>
        public ContentSpaceManagerState State = new ContentSpaceManagerState();

        /// <summary>
        /// The GameObject which the MasterAnchor (in the WorldAnchorMap) will be parented to.
        /// In Active BaseXRSceneManager, its local position is already aligned to the shared anchor we sync for multiple map instances so we cache it here too when loading in.
        /// </summary>
        private GameObject _masterPosition;

        // Cached states
        private SynergyUserState _userState;
        /// <summary>
        /// Filled asynchronously in OnEnable, with _sessionState filled in Awake. Until then they
        /// are null: GetAnchorAlignState and UpdateSessionState check for that, while the save,
        /// load-completion and anchor methods read them directly.
        /// </summary>
        private PlatformState _platformState;
        private AnchorAlignmentState _anchorAlignmentState;
        private ProcedureActiveState _procedureActiveState;
        private SynergySessionState _sessionState;

        /// <summary>
        /// Written by ProcessSaveContentSpace and read in OnSaveDone. A second save started before
        /// the first reports back replaces the first save's close flag and callback.
        /// </summary>
        private bool _closeOnDone;
        private Action<BackendFileInfo> _onSaveDone;
        /// <summary>
        /// True while the loaded file came from a template, which stops ProcessSaveContentSpace
        /// from taking the title out of the file's metadata.
        /// </summary>
        private bool _loadedTemplateSpace;

        #endregion

        /// <summary>
        /// The ContentSystemManager subscriptions here are what later deliver the StorageManager
        /// and the content saver. A missing ContentViewerSpawner or ContentSystemManager fails
        /// here, because both are used without a null check.
        /// </summary>
        public void Awake()
        {
            State.Publish(true);
            // Must exist before any model viewer registers through RegisterModelLoading.
            _modelLoadingMap = new Dictionary<Component, bool>();

            ContentSystemManager = GetComponent<ContentSystemManager>();

            _viewerSpawner = GetComponent<ContentViewerSpawner>();
            _viewerSpawner.Initialize();

            ContentSystemManager.StorageManagerInitialized += InitStorageManager;
            ContentSystemManager.ContentSystemInitialized += OnContentSystemInitialized;

            // The three scenario life-cycle events share one handler, which copies the current
            // scenario id into the active space.
            _contentScenarioManager.ScenarioOpened += OnActiveScenarioChanged;
            _contentScenarioManager.ScenarioClosed += OnActiveScenarioChanged;
            _contentScenarioManager.ScenarioCreated += OnActiveScenarioChanged;
            _contentScenarioManager.ScenarioStepped += OnScenarioStepChange;

            if (_mediaCapture != null)
            {
                MediaCaptureMenu = Instantiate(_mediaCapture);
            }

            // This manager is its own callback handler, so procedure viewers report additions and
            // removals to the counter methods near the end of the class.
            _procedureActiveState = new ProcedureActiveState
            {
                CallbackHandler = this
            };
            _procedureActiveState.Publish(true);

            // The session state may not be published yet. The callback fills _sessionState once it
            // is, and until then UpdateSessionState does nothing through its null checks.
            SynergyStateManager.WaitForSingleton<SynergySessionState>(this, () =>
            {
                _sessionState = SynergyStateManager.GetSingleton<SynergySessionState>(false);
            });
        }

        /// <summary>
        /// Runs on the ContentSystemManager's StorageManagerInitialized event. Listing, loading and
        /// saving work only after this, and the Loader receives the same StorageManager here.
        /// </summary>
        private void InitStorageManager(StorageManager storageManager, IContentSaver contentSaver)
        {
            _storageManager = storageManager;
            _contentSaver = contentSaver;
            Loader.Init(_storageManager);
        }

        // Sync states
        private async void OnEnable()
        {
            // The awaits run one after another, so _userState and _anchorAlignmentState stay null
            // until every state before them is available.
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            _anchorAlignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
        }

        // Clear all state subscription
        private void OnDisable()
        {
            // Removes the state subscriptions registered with this component as owner.
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        public override void OnDestroy()
        {
            // While the application quits, the unsubscription, ClearContentSpace and
            // base.OnDestroy are all skipped.
            if (PlatformState.IsQuitting) return;

            ContentSystemManager.ContentSystemInitialized -= OnContentSystemInitialized;
            ClearContentSpace();
            base.OnDestroy();
        }

        private ContentViewerSpawner _viewerSpawner;
        public ContentViewerSpawner GetContentViewerSpawner()
        {
            return _viewerSpawner;
        }

        /// <summary>
        /// Lists every content space and returns the one whose id matches. When none matches,
        /// onError gets the message if one was given; otherwise onComplete is called with null, so
        /// callers without onError must handle a null file info.
        /// </summary>
        public void FindSpaceAndExecute(string spaceId, bool includeSharedWorkSpace, Action<BackendFileInfo> onComplete, Action<string> onError = null)
        {
            ListAllContentSpaces(contentSaves =>
            {
                if (contentSaves.Any(save => save.id == spaceId))
                {
                    var backendFileInfo = contentSaves.FirstOrDefault(save => save.id == spaceId);
                    onComplete(backendFileInfo);
                }
                else
                {
                    var errorMsg = $"No savefile with the ID {spaceId} was found on backend";
                    if (onError != null)
                    {
                        onError(errorMsg);
                    }
                    else
                    {
                        onComplete(null);
                    }
                }
            }, includeSharedWorkSpace: includeSharedWorkSpace);
        }

        public void ListAllContentSpaces(Action<List<BackendFileInfo>> onListReady, bool includeSharedWorkSpace = false, Action<SynergyHttpError> onError = null)
        {
            // Without a StorageManager, the failure goes to onError when one is given; otherwise
            // onListReady gets an empty list. The caller gets one of the two callbacks, never
            // both.
            if (StorageManager == null)
            {
                var errorMsg = "Could not get content files. Content system is not initialized";
                Debug.LogError(errorMsg);
                if (onError != null)
                {
                    onError(new SynergyHttpError(SynergyErrorStatus.ServiceUnavailable, errorMsg, true));
                }
                else
                {
                    onListReady(new List<BackendFileInfo>());
                }

                return;
            }

            // Files carrying any of the content exclude tags are left out, and only files with the
            // content file extension, dot trimmed, are searched.
            var excludeHidden = TagDefinitions.ContentExcludeTags;
            StorageManager.SearchForFiles(tags: new List<string>(),
                                          languages: new List<string>(),
                                          fileExtensions: new List<string> { ContentSaver.ContentFileExtension.TrimStart('.') },
                                          excludeTags: excludeHidden,
                                          excludeLanguages: new List<string>(),
                                          excludeFileExtensions: new List<string>(),
                                          includeSharedWorkspace: includeSharedWorkSpace,
                                          priority: OperationPriority.High,
                                          onListReady: onListReady,
                                          onError: errorMsg =>
                                          {
                                              var e = "Could not get content spaces. Failed with error: " + errorMsg;
                                              Debug.LogError(e);

                                              if (onError != null)
                                              {
                                                  onError(errorMsg);
                                              }
                                              else
                                              {
                                                  onListReady(new List<BackendFileInfo>());
                                              }
                                          });
        }

        /// <summary>
        /// Unlike ListAllContentSpaces, an error here calls onError and then also onListReady with
        /// an empty list, so list callers always get a callback.
        /// </summary>
        public void ListAllContentOfType(ContentType contentType, Action<List<BackendFileInfo>> onListReady, List<string> tags = null, Action<SynergyHttpError> onError = null, string overrideContainer = null, bool includeSharedWorkspace = true)
        {
            if (StorageManager == null)
            {
                Debug.LogError("Could not get content files. Content system is not initialized");
                onListReady(new List<BackendFileInfo>());
                return;
            }

            // IoT devices are not stored as files. Each device is fetched and wrapped by
            // GenerateIotDashboardFileInfo into a placeholder file info.
            if (contentType == ContentType.IotDashboard)
            {
                _storageManager.GetIotDevices(OperationPriority.High,
                                              list =>
                                              {
                                                  onListReady(list.Select(item => GenerateIotDashboardFileInfo(item)).ToList());
                                              },
                                              errorMsg =>
                                              {
                                                  var e = "Could not get IoT Devices. Failed with error: " + errorMsg;
                                                  Debug.LogError(e);
                                                  onError?.Invoke(errorMsg);
                                                  onListReady(new List<BackendFileInfo>());
                                              },
                                              null);
                return;
            }

            // ContentType.All passes null instead of an extension list. Any other type passes the
            // extensions FileUtilities maps it to.
            var fileTypes = contentType != ContentType.All ? FileUtilities.GetContentTypeFileExtensions(contentType) : null;
            var excludeTags = TagDefinitions.ContentExcludeTags;
            _storageManager.SearchForFiles(tags: tags,
                                           languages: null,
                                           fileExtensions: fileTypes,
                                           excludeTags: excludeTags,
                                           excludeLanguages: new List<string>(),
                                           excludeFileExtensions: new List<string>(),
                                           includeSharedWorkspace: includeSharedWorkspace,
                                           priority: OperationPriority.High,
                                           onListReady: onListReady,
                                           onError: errorMsg =>
                                                            {
                                                                var e = "Could not get content files. Failed with error: " + errorMsg;
                                                                Debug.LogError(e);
                                                                onError?.Invoke(errorMsg);
                                                                onListReady(new List<BackendFileInfo>());
                                                            },
                                           overrideContainer: overrideContainer);
        }

        /// <summary>
        /// Create a new, empty, content file with a transform at default spawn and sets it as the active content
        /// </summary>
        /// <param name="title">The name of the new content to create</param>
        /// <param name="defaultSpawn">The local transform at which the content will be created at</param>
        public void CreateContentSpace(string title, Transform defaultSpawn)
        {
            // The GameObject is named after the title plus the space extension, while Title holds
            // the plain title.
            var space = new GameObject(title + spaceExtension).AddComponent<ContentSpace>();
            space.Title = title;
            space.CreateNewContentSpace(title, defaultSpawn);
            // The new space has no backing file, so the first save has no file to update and
            // creates one.
            LoadedSpaceFile = null;

            // A created space is current and active at once, skipping the hidden load path that
            // LoadContentSpace uses.
            ActiveContentSpace = space;
            CurrentContentSpace = ActiveContentSpace;
            UpdateSessionState();

            OnContentSpaceActivatedEvent?.Invoke();
            ContentSpaceCreated?.Invoke();
            new CustomAnalyticsEvent("ContentSpaceCreated", new Dictionary<string, object>
            {
                { "title", title },
                { "Memory", MemoryUtil.AsDictionary() }
            });
        }

        /// <summary>
        /// Set when LoadContentSpace starts. The read, loaded and error analytics report times
        /// measured from it.
        /// </summary>
        private float _contentSpaceLoadStartTime = 0;


        /// <summary>
        /// Allows loading of either templates saves (files with the templatespace specific tags) or actual saves of earlier made content spaces
        /// </summary>
        /// <param name="fileInfo">The BackendFileInfo regarding the file to load</param>
        public void LoadContentSpace(BackendFileInfo fileInfo)
        {
            Debug.Log("LoadContentSpace " + (fileInfo != null ? fileInfo.ToString() : "NULL"));
            _contentSpaceLoadStartTime = Time.time;
            Debug.Log("Loading content space: " + fileInfo.originalFileName);
            // The previous space is cleared first, but only in play mode.
            if (Application.isPlaying)
            {
                ClearContentSpace();
            }

            var loadedTemplateSpace = false;

            // A file carrying any template-like tag is loaded as a new space. Its id is dropped
            // and the template tags removed, so the next save creates a separate file. The read
            // passes ignoreId because the id is now null.
            if (fileInfo.tags != null && fileInfo.tags.Intersect(TagDefinitions.TemplateLikeSpaces).Count() > 0)
            {
                // The analytics action tells procedure templates apart from other templates by
                // their tag.
                new CustomAnalyticsEvent("SessionBrowser", new Dictionary<string, object>
                {
                    { "Action", fileInfo.tags.Contains("|milarex|procedurespace") ? "LoadProcedureSpace" : "LoadTemplateSpace" }
                });
                fileInfo.id = null;
                fileInfo.tags.RemoveAll(t => TagDefinitions.TemplateLikeSpaces.Contains(t));
                loadedTemplateSpace = true;
                // A template load starts a fresh space, so any networked space id from before is
                // forgotten.
                NetworkLoadedSpaceId = null;
                LoadingTemplateRoom?.Invoke();
            }

            // Stored for ProcessSaveContentSpace, which uses them to pick the file to update and
            // to decide whether the metadata title may override the space title.
            _loadedTemplateSpace = loadedTemplateSpace;
            LoadedSpaceFile = fileInfo;

            var loadTime = Time.time - _contentSpaceLoadStartTime;

            // The read continues in OnContentSpaceFileReady on success and in
            // ContentSpaceFileDownloadError on failure; this method returns before either runs.
            _storageManager.ReadFileAsUTF8String(fileInfo,
                                                  priority: OperationPriority.High,
                                                  fileContent =>
                                                  {
                                                      new CustomAnalyticsEvent("ContentSpaceRead", new Dictionary<string, object> { { "Time", loadTime }, { "Memory", MemoryUtil.AsDictionary() } });
                                                      OnContentSpaceFileReady(fileContent);
                                                  },
                                                  ContentSpaceFileDownloadError,
                                                  ignoreId: loadedTemplateSpace);
            new CustomAnalyticsEvent("ContentSpaceLoading", new Dictionary<string, object>
            {
                { "Memory", MemoryUtil.AsDictionary() }
            });
        }
        /// <summary>
        /// Saves the active space over LoadedSpaceFile. In the AR substate the world map is written
        /// first when the space has no world anchor yet, or when it is QuickAR and this client is
        /// the Photon master client. That step is awaited, so the space file is written only after
        /// it.
        /// </summary>
        public async void SaveContentSpace(byte[] thumbnail, byte[] panoramaThumbnail, bool closeOnDone = false, Action<BackendFileInfo> onDone = null, Action<float> onProgress = null,
                                            List<string> additionalTags = null, Action<SynergyHttpError> onError = null)
        {
            // _userState and _platformState are read without null checks, so OnEnable must have
            // fetched them before a save starts.
            Debug.Log("[Anchors] Saving contentspace - current flow state: " + _userState.UserFlowState.Value);
            // Overwrite anchor world map. If world map is already exist, it will replace mast anchor
            // Old world map will no longer be used by itself.
            // For example, in group1/group2, overwrite only for a replacement master anchor for that space
            // In QuickAR/LargeScaleAR, overwrite only in QuickAR to replace space
            if (_platformState.PlatformSubState.Value == PlatformState.SubState.AR)
            {
                if (string.IsNullOrEmpty(CurrentContentSpace.WorldAnchorId) || (CurrentContentSpace.IsQuickAR && PhotonNetwork.IsMasterClient))
                {
                    Debug.Log("Overwriting world map");
                    await OverwriteAnchorWorldMap(onError);
                }
            }

            // If this is a networked space then the loaded space will be a procedure template detailing
            // a group of preset photon rooms. If this local user is also in a new photon room then the LoadedSpaceFile Id
            // will be incorrect and should be set to the specific procedure file Id
            if (!string.IsNullOrEmpty(NetworkLoadedSpaceId))
            {
                // The networked id takes priority: the newest file info with that id replaces
                // LoadedSpaceFile before saving. If that lookup fails, onError is called and
                // nothing is saved.
                _storageManager.GetNewestFileInfo(NetworkLoadedSpaceId, OperationPriority.Immediate, info =>
                {
                    LoadedSpaceFile = info;
                    ProcessSaveContentSpace(thumbnail, panoramaThumbnail, closeOnDone, onDone, onProgress, additionalTags, onError);
                }, onError);
            }
            else
            {
                ProcessSaveContentSpace(thumbnail, panoramaThumbnail, closeOnDone, onDone, onProgress, additionalTags, onError);
            }
        }

        /// <summary>
        /// Returns true once the world map is stored. With no WorldAnchorId, a new map file is
        /// created and its id is written into the active space, so the space save that follows
        /// records it. With an id, the existing file is updated and the id stays the same. Failures
        /// are caught, reported to onError as BadRequest and returned as false.
        /// </summary>
        private async Task<bool> OverwriteAnchorWorldMap(Action<SynergyHttpError> onError)
        {
            byte[] worldMapBytes = await AnchorSystem.SerializeWorldMapAsBytesAsync();

            if (string.IsNullOrEmpty(ActiveContentSpace.WorldAnchorId))
            {
                Debug.Log("[Anchors] Space does not have a world map yet. Creating a new one");
                var saveTask = SaveWorldMapTaskAsync(worldMapBytes, null);
                try
                {
                    // The version is set before the upload is awaited, so it is already current in
                    // the space even if the upload then fails.
                    ActiveContentSpace.AnchorSystemVersion = CurrentAnchorSystemVersion;
                    var id = await saveTask;
                    Debug.Log("[Anchor] Successfully saved the world map. ID: " + id);
                    ActiveContentSpace.WorldAnchorId = id;
                    // WorldMapCreated is raised only while the user is creating an AR space.
                    if (_userState.UserFlowState.Value == SynergyUserState.FlowState.CreateARSpace)
                    {
                        WorldMapCreated?.Invoke(id, ActiveContentSpace.MasterAnchorIdentifier, CurrentAnchorSystemVersion);
                    }
                    return true;
                }
                catch (System.Exception e)
                {
                    Debug.LogError("[Anchor] Saving world map unsuccessful: " + e.Message);
                    onError?.Invoke(new SynergyHttpError(System.Net.HttpStatusCode.BadRequest, e.Message, true));
                    return false;
                }
            }
            else
            {
                Debug.Log("[Anchors] Space already has a world map. Overwriting");
                var saveTask = SaveWorldMapTaskAsync(worldMapBytes, ActiveContentSpace.WorldAnchorId);
                try
                {
                    var id = await saveTask;
                    Debug.Log("[Anchor] Successfully overwrite world map. ID: " + id);
                    return true;
                }
                catch (System.Exception e)
                {
                    Debug.LogError("[Anchor] Saving world map unsuccessful: " + e.Message);
                    onError?.Invoke(new SynergyHttpError(System.Net.HttpStatusCode.BadRequest, e.Message, true));
                    return false;
                }
            }
        }

        /// <summary>
        /// Turns the callback-based SaveWorldMap into a Task. Success completes it with the file
        /// id, and each failure path faults it with an Exception carrying the error text. With an
        /// existing id, the newest file info for the active space's WorldAnchorId is fetched first
        /// so the save updates that file.
        /// </summary>
        private Task<string> SaveWorldMapTaskAsync(byte[] worldAnchorMapBytes, string existingFile)
        {
            var tcs = new TaskCompletionSource<string>();
            if (!string.IsNullOrEmpty(existingFile))
            {
                _storageManager.GetNewestFileInfo(ActiveContentSpace.WorldAnchorId, OperationPriority.High,
                    (BackendFileInfo fileInfo) =>
                    {
                        SaveWorldMap(worldAnchorMapBytes, fileInfo,
                            (id) =>
                            {
                                tcs.SetResult(id);
                            },
                            (error) =>
                            {
                                tcs.SetException(new System.Exception(error));
                            });
                    },
                    (SynergyHttpError error) =>
                    {
                        tcs.SetException(new System.Exception(error.ErrorText));
                    });
            }
            else
            {
                SaveWorldMap(worldAnchorMapBytes, null,
                    (id) =>
                    {
                        tcs.SetResult(id);
                    },
                    (error) =>
                    {
                        tcs.SetException(new System.Exception(error));
                    });
            }

            return tcs.Task;
        }

        /// <summary>
        /// Same world map step as the other overload, but the target file is always looked up by
        /// backendFileInfoId and becomes LoadedSpaceFile; NetworkLoadedSpaceId plays no part. The
        /// ContentSpaceSaved analytics event is sent when the save is handed to the saver, not when
        /// it finishes.
        /// </summary>
        public async void SaveContentSpace(string backendFileInfoId, byte[] thumbnail, byte[] panoramaThumbnail, bool closeOnDone = false, Action<BackendFileInfo> onDone = null, Action<float> onProgress = null,
                                           List<string> additionalTags = null, Action<SynergyHttpError> onError = null)
        {
            Debug.Log("[Anchors] Saving contentspace - current flow state: " + _userState.UserFlowState.Value);
            // Overwrite anchor world map. If world map is already exist, it will replace mast anchor
            // Old world map will no longer be used by itself.
            // For example, in group1/group2, overwrite only for a replacement master anchor for that space
            // In QuickAR/LargeScaleAR, overwrite only in QuickAR to replace space
            if (_platformState.PlatformSubState.Value == PlatformState.SubState.AR)
            {
                if (string.IsNullOrEmpty(CurrentContentSpace.WorldAnchorId) || (CurrentContentSpace.IsQuickAR && PhotonNetwork.IsMasterClient))
                {
                    Debug.Log("Overwriting world map");
                    await OverwriteAnchorWorldMap(onError);
                }
            }
            _storageManager.GetNewestFileInfo(backendFileInfoId, OperationPriority.Immediate, info =>
            {
                LoadedSpaceFile = info;
                ProcessSaveContentSpace(thumbnail, panoramaThumbnail, closeOnDone, onDone, onProgress, additionalTags, onError);
                new CustomAnalyticsEvent("ContentSpaceSaved", new Dictionary<string, object>());
            }, onError);
        }

        /// <summary>
        /// Common end of both SaveContentSpace overloads. It stores the close flag and callback for
        /// OnSaveDone, writes a running scenario into the space, builds the setup and hands it to
        /// the saver with LoadedSpaceFile as the file to update.
        /// </summary>
        private void ProcessSaveContentSpace(byte[] thumbnail, byte[] panoramaThumbnail, bool closeOnDone = false, Action<BackendFileInfo> onDone = null, Action<float> onProgress = null,
                                             List<string> additionalTags = null, Action<SynergyHttpError> onError = null)
        {
            SaveProcessStarted?.Invoke();

            _closeOnDone = closeOnDone;
            _onSaveDone = onDone;

            if (ActiveContentSpace == null)
            {
                Debug.LogError("No content space active to save.");
                return;
            }
            // A scenario in progress is stamped into the space first, so its id is part of the
            // saved setup.
            if (_contentScenarioManager.ScenarioInProgress)
            {
                ActiveContentSpace.SetActiveScenario(_contentScenarioManager.CurrentActiveScenarioId);
            }
            var contentSpaceSetup = ActiveContentSpace.GetContentSpaceSetup();

            Debug.Log($"Saving content space: {contentSpaceSetup.Title} to Backend ID {LoadedSpaceFile?.id}");

            // When an existing non-template file is re-saved, the metadata title wins over the
            // title stored inside the space. This matters after RenameContentSpaceFile, which
            // changes only the metadata.
            if (!string.IsNullOrEmpty(LoadedSpaceFile?.MetaData?.Title) && !_loadedTemplateSpace) // Test to use metadata over title in spacefile if savning an old file
            {
                contentSpaceSetup.Title = LoadedSpaceFile.MetaData.Title;
            }

            // The completion goes through OnSaveDone, which updates LoadedSpaceFile and then calls
            // the stored _onSaveDone.
            Action<BackendFileInfo> onSaveDone = (BackendFileInfo savedFile) => OnSaveDone(savedFile, contentSpaceSetup);
            Action<SynergyHttpError> onSaveFailed = (SynergyHttpError error) => OnSaveFailed(onError, error);

            _contentSaver.SaveContentSpace(contentSpaceSetup, LoadedSpaceFile, onSaveDone, thumbnail, panoramaThumbnail, onSaveFailed, onProgress, additionalTags);
        }

        /// <summary>
        /// Saves the active setup under a new title with no target file. The thumbnails come from
        /// the setup itself, and onDone is called directly rather than through OnSaveDone, so
        /// LoadedSpaceFile stays as it was.
        /// </summary>
        public void SaveContentSpaceAsNew(string contentSpaceName, Action<BackendFileInfo> onDone, Action<float> onProgress = null,
                                          List<string> additionalTags = null, Action<SynergyHttpError> onError = null)
        {
            var contentSpaceSetup = ActiveContentSpace.GetContentSpaceSetup();
            contentSpaceSetup.Title = contentSpaceName;

            Debug.Log("Saving content space as new: " + contentSpaceSetup.Title);
            Debug.LogError("SaveContentSpace will save contentspace as a copy here, but any subfiles are not duplicated. Needs to use similar code to CopyContentSpaceFile");

            Action<SynergyHttpError> onSaveFailed = (SynergyHttpError error) => OnSaveFailed(onError, error);

            _contentSaver.SaveContentSpace(contentSpaceSetup, null, onDone, contentSpaceSetup.thumbnail, contentSpaceSetup.Panoramathumbnail, onSaveFailed, onProgress, additionalTags);
        }

        /// <summary>
        /// Changes only the metadata title. The file's tags and languages are passed as they are.
        /// </summary>
        public void RenameContentSpaceFile(BackendFileInfo file, string newSpaceName)
        {
            // A null file or an empty name is rejected with a log only; no callback reports the
            // outcome either way.
            if (file == null)
            {
                Debug.LogError($"BackendFileInfo can't be null.");
                return;
            }
            if (string.IsNullOrEmpty(newSpaceName))
            {
                Debug.LogError($"New space name can't be empty. Space name not changed.");
                return;
            }
            // The new title is set on the object returned by file.MetaData and sent back as the
            // file's metadata. Tags and languages are resent as they are, and no completion or
            // error callback is given.
            var copyCustomMetaData = file.MetaData;
            copyCustomMetaData.Title = newSpaceName;
            _storageManager.ModifyFileFullCall(file.tags, file.languages, file,
                                               null,
                                               null, null, null, null,
                                               copyCustomMetaData,
                                               OperationPriority.High, null, null);
        }

        /// <summary>
        /// Copying runs as a chain of callbacks. It reads the space JSON, copies the metadata and
        /// the setup under the new name, and duplicates every subfile so the copy owns its own
        /// files. It then serializes the setup, fetches the thumbnail and panorama, and saves a new
        /// file. A missing image only logs a warning and the copy continues with null; read,
        /// subfile and save errors go to onError.
        /// </summary>
        public void CopyContentSpaceFile(BackendFileInfo originalSpaceFile, string copyName, Action<BackendFileInfo> onDone, Action<SynergyHttpError> onError)
        {
            _storageManager.ReadFileAsUTF8String(originalSpaceFile,
                                                  OperationPriority.High,
                                                  (string fileAsString) =>
                                                  {
                                                      var copyCustomMetaData = originalSpaceFile.MetaData.GetCopy();
                                                      copyCustomMetaData.Title = copyName;

                                                      ContentSpaceSetup contentSpaceSetupCopy = ContentSpaceSetup.DecodeFromJson(fileAsString);
                                                      contentSpaceSetupCopy.Title = copyName;

                                                      DuplicateAllSubFiles(contentSpaceSetupCopy, () =>
                                                      {
                                                          // Serialized with type names and nulls, so
                                                          // polymorphic setups survive the round trip. The
                                                          // result is encoded as UTF-8 to match how space
                                                          // files are read.
                                                          var modifiedFileBytesString = JsonHelper.ToJson(contentSpaceSetupCopy, false, TypeNameHandling.Auto, NullValueHandling.Include);
                                                          var modifiedFileBytes = Encoding.UTF8.GetBytes(modifiedFileBytesString);

                                                          _storageManager.GetThumbnail(originalSpaceFile,
                                                                                       (DisplayThumbnail) =>
                                                                                       {
                                                                                           CopyAfterOptionalThumbnail(DisplayThumbnail, originalSpaceFile, modifiedFileBytes, copyCustomMetaData, onDone, onError);
                                                                                       },
                                                                                       (SynergyHttpError error) =>
                                                                                       {
                                                                                           Debug.LogWarning("Failed loading thumbnail" + error);
                                                                                           CopyAfterOptionalThumbnail(null, originalSpaceFile, modifiedFileBytes, copyCustomMetaData, onDone, onError);
                                                                                       });
                                                      }, onError);
                                                  }, onError, new ProgressHolder("CopyContentSpaceFile"), false);
        }

        /// <summary>
        /// The original tags are copied first so a failed backend update can restore them on the
        /// file object. Adding and removing the featured tag are both idempotent, so asking for the
        /// current state again sends an unchanged tag list.
        /// </summary>
        public void SetSpaceAsFavorite(BackendFileInfo file, bool favorite, Action onDone, Action<SynergyHttpError> onError)
        {
            List<string> originalTags = new List<string>();
            originalTags.AddRange(file.tags);
            if (favorite)
            {
                if (!file.tags.Contains("|milarex|workspacefeatured"))
                {
                    file.tags.Add("|milarex|workspacefeatured");
                }
            }
            else
            {
                if (file.tags.Contains("|milarex|workspacefeatured"))
                {
                    file.tags.Remove("|milarex|workspacefeatured");
                }
            }

            _storageManager.ModifyFileFullCall(file.tags,
                                               file.languages,
                                               file,
                                               null,
                                               null,
                                               null,
                                               null,
                                               null,
                                               file.MetaData,
                                               OperationPriority.High,
                                               (f) =>
                                               {
                                                   onDone();
                                               },
                                               (error) =>
                                               {
                                                   // Only the in-memory tag list is rolled back; the
                                                   // error is then passed on.
                                                   file.tags = originalTags;
                                                   onError?.Invoke(error);
                                               });
        }

        /// <summary>
        /// A failed panorama fetch, like a failed thumbnail fetch, is not an error: the copy goes
        /// on without that image.
        /// </summary>
        private void CopyAfterOptionalThumbnail(byte[] displayThumbnail, BackendFileInfo originalSpaceFile, byte[] modifiedFileBytes, CustomMetaData copyCustomMetaData, Action<BackendFileInfo> onDone, Action<SynergyHttpError> onError)
        {
            _storageManager.GetPanoramaThumbnail(originalSpaceFile,
                                                 OperationPriority.High,
                                                 (PanoramaThumbnail) =>
                                                 {
                                                     CopyAfterPanorama(PanoramaThumbnail, displayThumbnail, originalSpaceFile, modifiedFileBytes, copyCustomMetaData, onDone, onError);
                                                 },
                                                 (SynergyHttpError error) =>
                                                 {
                                                     Debug.LogWarning("Failed loading panorama" + error);
                                                     CopyAfterPanorama(null, displayThumbnail, originalSpaceFile, modifiedFileBytes, copyCustomMetaData, onDone, onError);
                                                 });
        }

        private void CopyAfterPanorama(byte[] panoramaThumbnail, byte[] displayThumbnail, BackendFileInfo originalSpaceFile, byte[] modifiedFileBytes, CustomMetaData copyCustomMetaData, Action<BackendFileInfo> onDone, Action<SynergyHttpError> onError)
        {
            // The title is URI-escaped before the extension is added: a copy named "My Space" is
            // stored as "My%20Space.space". The copy keeps the original's tags and languages.
            var newName = Uri.EscapeUriString(copyCustomMetaData.Title) + spaceExtension;

            _contentSaver.SaveNewContent(modifiedFileBytes, displayThumbnail, panoramaThumbnail, newName, originalSpaceFile.tags, originalSpaceFile.languages,
                                         onDone,
                                         onError, null, copyCustomMetaData);
        }
        /// <summary>
        /// newFiles starts as a copy of the original list, and each upload writes into its own
        /// index, so results arriving in any order still line up with subFiles. If the second of
        /// three subfiles fails, newFiles holds the first copy, null, and the third copy. Failures
        /// are marked complete with SetProgress, not SetFailure, and the null stays in the list.
        /// </summary>
        private void DuplicateAllSubFiles(ContentSpaceSetup spaceSetup, Action OnComplete, Action<SynergyHttpError> onError)
        {
            var tracker = new ProgressTracker(p => { });
            var subFiles = spaceSetup.GetSpaceSubFiles();

            var newFiles = new List<BackendFileInfo>();
            newFiles.AddRange(subFiles);

            for (int i = 0; i < subFiles.Count; i++)
            {
                // The loop index is copied because a for-loop variable is shared by all the
                // callbacks; without the copy every callback would see the final value.
                var index = i;
                var subFile = subFiles[i];
                tracker.TrackObject(subFile.id);

                DuplicateSubFile(subFile,
                    newFile =>
                    {
                        newFiles[index] = newFile;
                        tracker.SetProgress(subFile.id, true);
                    },
                    (error =>
                    {
                        Debug.LogError("Failed to load subfile. Skipping " + error);
                        newFiles[index] = null;
                        tracker.SetProgress(subFile.id, true);
                    }));
            }

            tracker.CallbackWhenComplete((ProgressTracker t, List<object> errorList) =>
            {
                // Only with an empty error list are the setup's references swapped to the new
                // files and OnComplete run; otherwise just the first error is reported.
                if (errorList.Count == 0)
                {
                    spaceSetup.UpdateSpaceSubFiles(subFiles, newFiles);
                    OnComplete?.Invoke();
                    return;
                }

                onError?.Invoke(errorList[0] as SynergyHttpError);
            });
        }

        /// <summary>
        /// Reads the whole subfile into memory and uploads the bytes under a fresh GUID name with
        /// the same extension, so a "png" subfile becomes a new GUID followed by ".png". The upload
        /// has no tags or languages and records the byte count as MemoryUsage.
        /// </summary>
        private void DuplicateSubFile(BackendFileInfo subFile, Action<BackendFileInfo> onComplete, Action<SynergyHttpError> onError)
        {
            _storageManager.ReadFileAsBytes(subFile, OperationPriority.High,
                (byte[] fileAsBytes) =>
                {
                    var newName = Guid.NewGuid() + "." + subFile.fileExtension;
                    _storageManager.UploadNoCache(new List<string> { }, new List<string> { },
                        newName, fileAsBytes, null, null, null,
                        new CustomMetaData()
                        {
                            MemoryUsage = fileAsBytes.Length
                        },
                        OperationPriority.High,
                        (BackendFileInfo file) =>
                        {
                            onComplete(file);
                        },
                        (error) =>
                        {
                            onError?.Invoke(error);
                        }, null);
                },
                (SynergyHttpError error) =>
                {
                    onError?.Invoke(error);
                },
                new ProgressHolder("DuplicateSubFile"));
        }

        public void CloseWithoutSaving(Action onDone = null)
        {
            _viewerSpawner.ResetDestroyContentViewerMethod();
            ClearContentSpace();
            // onDone runs synchronously after the clear; nothing is written to the backend.
            onDone?.Invoke();
        }

        /// <summary>
        /// Subfiles are deleted before the space file. The space JSON is read to find them, and the
        /// space file itself is deleted only when every subfile delete has finished, whether it
        /// succeeded or failed. The analytics event is sent immediately, before any deletion has
        /// happened.
        /// </summary>
        public void DeleteContentSpace(BackendFileInfo contentSpaceFile, Action onComplete, Action<SynergyHttpError> onError)
        {
            _storageManager.ReadFileAsUTF8String(contentSpaceFile,
                                                  OperationPriority.High,
                                                  contentSpaceString =>
                                                  {
                                                      var spaceSetup = ContentSpaceSetup.DecodeFromJson(contentSpaceString);

                                                      void OnDelete()
                                                      {
                                                          _storageManager.DeleteFile(contentSpaceFile,
                                                                                     OperationPriority.High,
                                                                                     () =>
                                                                                     {
                                                                                         onComplete?.Invoke();
                                                                                         ContentSpaceDeleted?.Invoke();
                                                                                     },
                                                                                     onError);
                                                      }
                                                      var tracker = new ProgressTracker(p => { });

                                                      DeleteSubFiles(spaceSetup, tracker);

                                                      // Failures are ignored here, so a subfile that could
                                                      // not be deleted does not stop the space file from
                                                      // being deleted.
                                                      tracker.CallbackWhenComplete((t, failures) =>
                                                      {
                                                          OnDelete();
                                                      });
                                                  },
                                                  onError);

            new CustomAnalyticsEvent("ContentSpaceDeleted", new Dictionary<string, object> { { "title", contentSpaceFile.GetDisplayTitle() } });
        }

        private void DeleteSubFiles(ContentSpaceSetup spaceSetup, ProgressTracker tracker)
        {
            foreach (var file in spaceSetup.GetSpaceSubFiles())
            {
                // Null entries are skipped and never tracked.
                if (file == null)
                {
                    continue;
                }

                Debug.Log("Trying to delete subFile " + file.id);
                // Each delete is tracked by file id, so the completion callback in
                // DeleteContentSpace waits for all of them.
                tracker.TrackObject(file.id);
                _storageManager.DeleteFile(file,
                                           OperationPriority.High,
                                           () =>
                                           {
                                               tracker.SetProgress(file.id, true);
                                           },
                                           error =>
                                           {
                                               tracker.SetFailure(file.id, error);
                                           });
            }
        }

        /// <summary>
        /// Listeners hear about the error before it is logged. A null FileInfo is logged as an
        /// unknown file type.
        /// </summary>
        public void MemoryErrorInvoked(MemoryError memoryError)
        {
            OnMemoryError?.Invoke(memoryError);
            MemoryUtil.LogMemoryErrorAnalytics(memoryError);

            string fileTypeString = memoryError.FileInfo == null ? "<unknown file type>" : (FileUtilities.GetFileType(memoryError.FileInfo?.fileExtension).ToString() ?? "");
            Debug.LogWarning("Memory error: " + fileTypeString);
        }

        /// <summary>
        /// These factories build placeholder file infos for viewers that have no backend file. The
        /// id and file name are fixed strings, and the extension selects the viewer type.
        /// </summary>
        public static BackendFileInfo GenerateEmptyViewerFileInfo()
        {
            BackendFileInfo fileInfo = new BackendFileInfo();
            fileInfo.id = "EmptyViewer";
            fileInfo.fileExtension = FileUtilities.GetExtension(FileType.EmptyViewer);
            fileInfo.fileName = "NoContent";
            return fileInfo;
        }
        /// <summary>
        /// The drawing and animation placeholders share the same id and differ only in extension.
        /// </summary>
        public static BackendFileInfo GenerateDrawingViewerFileInfo()
        {
            BackendFileInfo fileInfo = new BackendFileInfo();
            fileInfo.id = "UnsavedViewer";
            fileInfo.fileExtension = FileUtilities.GetExtension(FileType.Drawing);
            fileInfo.fileName = "NoContent";
            return fileInfo;
        }

        public static BackendFileInfo GenerateAnimationViewerFileInfo()
        {
            BackendFileInfo fileInfo = new BackendFileInfo();
            fileInfo.id = "UnsavedViewer";
            fileInfo.fileExtension = FileUtilities.GetExtension(FileType.Animation);
            fileInfo.fileName = "NoContent";
            return fileInfo;
        }

        public static BackendFileInfo GenerateTextViewerFileInfo()
        {
            BackendFileInfo fileInfo = new BackendFileInfo();
            fileInfo.id = "TextViewer";
            fileInfo.fileExtension = FileUtilities.GetExtension(FileType.Web);
            fileInfo.fileName = "TextContent";
            return fileInfo;
        }

        /// <summary>
        /// The measurement links are serialized into customMetaData with type names and nulls kept,
        /// so the linked handle ids and axis lock travel with the file info.
        /// </summary>
        public static BackendFileInfo GenerateMeasurementViewerFileInfo(string id, List<string> linkedIdList, MeasurementAxisLock axisLock)
        {
            var jsonStr = JsonHelper.ToJson(new MeasurementLinks()
            {
                LinkedMeasurementHandles = linkedIdList,
                AxisLock = axisLock
            }, false, TypeNameHandling.Auto, NullValueHandling.Include);
            var file = new BackendFileInfo()
            {
                id = id,
                fileExtension = FileUtilities.GetExtension(FileType.Measure),
                fileName = "MeasurementContent",
                customMetaData = jsonStr
            };
            return file;
        }

        public static BackendFileInfo GenerateWebBrowserFileInfo()
        {
            BackendFileInfo fileInfo = new BackendFileInfo();
            fileInfo.id = "WebBrowser";
            fileInfo.fileExtension = FileUtilities.GetExtension(FileType.WebLink);
            fileInfo.fileName = "Web Browser";
            return fileInfo;
        }

        /// <summary>
        /// Wraps a single device in a one-device dashboard with no data points enabled and carries
        /// it as the JSON Payload. The device's display name becomes both file name and metadata
        /// title.
        /// </summary>
        public static BackendFileInfo GenerateIotDashboardFileInfo(IotDevice iotDevice)
        {
            var asDashboard = new IotDashboard()
            {
                Id = iotDevice.Id,
                Name = iotDevice.GetDisplayName(),
                Devices = new List<IotDevice> { iotDevice },
                EnabledDataPoints = new List<IotDataPoint>()
            };

            BackendFileInfo fileInfo = new BackendFileInfo();
            fileInfo.id = "IotDashboard";
            fileInfo.fileExtension = FileUtilities.GetExtension(FileType.IotDashboard);
            fileInfo.fileName = asDashboard.Name;
            fileInfo.Payload = asDashboard.ToJson();
            fileInfo.MetaData = new CustomMetaData()
            {
                Title = asDashboard.Name,
            };
            return fileInfo;
        }

        public void GetContentViewerObject(string uniqueId, Action<GameObject> onGameobjectReady)
        {
            ContentViewerUniqueIdManager.GetGameObject(uniqueId, onGameobjectReady);
        }

        /// <summary>
        /// Does nothing if the space is already active. Otherwise any active space is cleared
        /// first, which also destroys CurrentContentSpace's object and resets the scenarios. The
        /// given space is then shown, renamed to its display name, and announced through
        /// OnContentSpaceActivatedEvent and ContentSpaceEnabled.
        /// </summary>
        public void SetContentSpaceActive(ContentSpace contentSpace)
        {
            if (ActiveContentSpace == contentSpace)
            {
                return;
            }

            // Disable old space if active:
            if (ActiveContentSpace != null)
            {
                // Clear content space is generally used elsewhere.
                ClearContentSpace();
            }

            Debug.Log("Content space enabled: " + contentSpace.GetName());
            ActiveContentSpace = contentSpace;
            ActiveContentSpace.gameObject.SetActive(true);
            ActiveContentSpace.name = ActiveContentSpace.GetName();
            UpdateSessionState();

            OnContentSpaceActivatedEvent?.Invoke();

            ContentSpaceEnabled(contentSpace);
        }

        /// <summary>
        /// The session space type follows CurrentContentSpace. A null space means None, a
        /// deprecated AR space is always reported as DeprecatedQuickAR, and any other non-physical
        /// space also maps to DeprecatedQuickAR.
        /// </summary>
        public void UpdateSessionState()
        {
            // Every _sessionState call goes through ?., so nothing happens while the session state
            // has not been published.
            if (CurrentContentSpace != null)
            {
                if(DeprecatedARSpace)
                {
                    _sessionState?.CurrentSpaceType.Set(SynergySessionState.SpaceType.DeprecatedQuickAR, false);
                }
                else 
                {
                    // A space that is not deprecated and has IsPhysicalSpace true reports
                    // PhysicalSpace; a space with IsPhysicalSpace false reports DeprecatedQuickAR.
                    _sessionState?.CurrentSpaceType.Set(CurrentContentSpace.IsPhysicalSpace ? SynergySessionState.SpaceType.PhysicalSpace : SynergySessionState.SpaceType.DeprecatedQuickAR, false);
                }
                
                Debug.Log("Session State Updated: " + _sessionState?.CurrentSpaceType.Value.ToString());
            }
            else
            {
                _sessionState?.CurrentSpaceType.Set(SynergySessionState.SpaceType.None, false);
                
            }
        }

        /// <summary>
        /// The ContentSpaceManager does not have a reference stored to the AnchorWorldMap, so the AnchorWorldMapManager notifies changes to it through the current ContentSpace
        /// </summary>
        /// <param name="worldMapCenter"></param>
        public void NotifyWorldMapChanges(Transform worldMapCenter)
        {
            // Requires an active space, because ActiveContentSpace is used without a check.
            ActiveContentSpace.NotifyWorldMapChanges(worldMapCenter);
        }

        /// <summary>
        /// Checks Anchor Alignment state if App is aligning
        /// </summary>
        /// <returns></returns>
        public bool GetAnchorAlignState()
        {
            // Returns false before OnEnable has fetched the alignment state, so avatar poses are
            // converted normally until then.
            if (_anchorAlignmentState == null)
            {
                return false;
            }

            if (_anchorAlignmentState.AlignmentState.Value == AnchorAlignmentState.EAlignmentState.Aligning)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void OpenAdvancedFileBrowser(Action<bool, BackendFileInfo> onFileSelected, ContentType filter = ContentType.All, List<string> tags = null, bool closeOnSelected = true)
        {
            // Requires _advancedFileBrowser to be assigned, and passes the current StorageManager,
            // which is null before initialization.
            _advancedFileBrowser.OpenFileBrowser(_storageManager, onFileSelected, filter, tags, closeOnSelected);
        }

        /// <summary>
        /// Tears down whatever space is loaded or loading and resets the manager to empty. Loading
        /// queues are cleared and the Loader's minimum priority is set to Background before
        /// anything else is touched.
        /// </summary>
        public void ClearContentSpace()
        {
            if (Loader != null)
            {
                Loader.ClearAllLoadingQueues();
                Loader.SetMinimumPriority(OperationPriority.Background);
            }

            ActiveContentSpace = null;
            // If no space is tracked, a ContentSpace found in the scene is picked up so it gets
            // destroyed as well.
            if (CurrentContentSpace == null)
            {
                CurrentContentSpace = FindObjectOfType<ContentSpace>();
            }

            LoadedSpaceFile = null;
            NetworkLoadedSpaceId = null;
            if (CurrentContentSpace != null)
            {
                // A protected space stops the clear here. ActiveContentSpace, LoadedSpaceFile and
                // NetworkLoadedSpaceId have already been reset, but the space object, scenarios,
                // renderer list and session state are left as they are.
                if (CurrentContentSpace.PreventOverwrite)
                {
                    Debug.LogError("Not allowed to overwrite current content space as it is marked as PreventOverwrite.");
                    return;
                }
               
                State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.Unloading);
                ContentSpaceUnloading(CurrentContentSpace);
                // Viewers are destroyed locally only, and before the anchors and the space object,
                // so the Unloading listeners still see a complete space.
                DestroyAllViewers(CurrentContentSpace, localOnly: true);

                DestroyAllAnchors(CurrentContentSpace);
                Destroy(CurrentContentSpace.gameObject);

                OnContentSpaceDeactivatedEvent?.Invoke();

                State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.Unloaded);
                // ContentSpaceUnloaded receives a space whose GameObject has already been passed
                // to Destroy. Unity destroys it at the end of the frame, so the reference can
                // still be read during the event.
                ContentSpaceUnloaded(CurrentContentSpace);
            }
            else //Edge case where user leaves mid load
            {
                // With no space to tear down, the state still ends as Unloaded.
                State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.Unloaded);
            }

            if (_contentScenarioManager != null)
            {
                _contentScenarioManager.ClearAllScenarios();
            }

            UnloadAssets();

            // Reset last, after the unload events have used it, so UpdateSessionState below
            // reports None.
            CurrentContentSpace = null;
            // Clearing rednerer references
            Debug.Log("Environment: Cleared list of active renderers");
            _enabledEnvironmentRenderers.Clear();
            UpdateSessionState();
        }

        /// <summary>
        /// Converts a world pose into the active space's local frame. With no active space the
        /// values pass through unchanged and false is returned. Scale uses only lossyScale.x, so it
        /// assumes uniform scaling: with a space scale of 2, a world scale of 1 becomes 0.5.
        /// </summary>
        public static bool ToContentSpaceSpace(Vector3 worldPosition, Quaternion worldRotation, float worldScale, out Vector3 csPosition, out Quaternion csRotation, out float csScale)
        {
            if (Instance.ActiveContentSpace == null)
            {
                csPosition = worldPosition;
                csRotation = worldRotation;
                csScale = worldScale;
                return false;
            }
            Transform contentSpaceTransform = Instance.ActiveContentSpace.transform;

            // Position
            csPosition = contentSpaceTransform.InverseTransformPoint(worldPosition);
            // Rotation
            csRotation = Quaternion.Inverse(contentSpaceTransform.rotation) * worldRotation;
            // Scale
            csScale = worldScale * (1f / contentSpaceTransform.lossyScale.x);

            return true;
        }

        /// <summary>
        /// Inverse of ToContentSpaceSpace: with a space scale of 2, a content-space scale of 0.5
        /// becomes 1 again. With no active space the inputs are returned unchanged and the result
        /// is false.
        /// </summary>
        public static bool FromContentSpaceSpace(Vector3 csPosition, Quaternion csRotation, float csScale, out Vector3 worldPosition, out Quaternion worldRotation, out float worldScale)
        {
            if (Instance.ActiveContentSpace == null)
            {
                worldPosition = csPosition;
                worldRotation = csRotation;
                worldScale = csScale;
                return false;
            }
            Transform contentSpaceTransform = Instance.ActiveContentSpace.transform;

            // Position
            worldPosition = contentSpaceTransform.TransformPoint(csPosition);
            // Rotation
            worldRotation = contentSpaceTransform.rotation * csRotation;
            // Scale
            worldScale = csScale * contentSpaceTransform.lossyScale.x;

            return true;
        }

        public static bool AvatarToContentSpaceSpace(Vector3 worldPosition, Quaternion worldRotation, float worldScale, out Vector3 csPosition, out Quaternion csRotation, out float csScale)
        {
            // While anchors are aligning, avatar poses are not converted: the position is set to
            // (1000, 1000, 1000), rotation and scale pass through unchanged, and false is
            // returned.
            if (Instance.GetAnchorAlignState())
            {
                csPosition = Vector3.one * 1000;
                csRotation = worldRotation;
                csScale = worldScale;
                return false;
            }


            return ToContentSpaceSpace(worldPosition, worldRotation, worldScale, out csPosition, out csRotation, out csScale);
        }

        public static bool AvatarFromContentSpaceSpace(Vector3 csPosition, Quaternion csRotation, float csScale, out Vector3 worldPosition, out Quaternion worldRotation, out float worldScale)
        {
            // Same rule in the other direction: during alignment the world position is (1000,
            // 1000, 1000) and the result is false.
            if (Instance.GetAnchorAlignState())
            {
                worldPosition = Vector3.one * 1000;
                worldRotation = csRotation;
                worldScale = csScale;
                return false;
            }

            return FromContentSpaceSpace(csPosition, csRotation, csScale, out worldPosition, out worldRotation, out worldScale);
        }

        private void OnContentSystemInitialized(StorageManager storageManager, IContentSaver contentSaver)
        {
            Debug.Log("ContentSpaceManager.OnContentSystemInitialized");
            // The backing event fires on every initialization, but ImportSession, and with it
            // SessionInitialized, runs only the first time, guarded by _initialized.
            _storageManagerInitialized();

            if (!_initialized)
            {
                _initialized = true;
                ImportSession();
            }
        }

        private void ReturnContentSpace(string contentSpaceJson, Action<ContentSpaceSetup> onContentSpaceSetupReady)
        {
            ContentSpaceSetup contentSpaceSetup = ContentSpaceSetup.DecodeFromJson(contentSpaceJson);

            onContentSpaceSetupReady(contentSpaceSetup);
        }

        private void ContentSpaceFileDownloadError(SynergyHttpError error)
        {
            // The backend error is turned into a user-facing message and reason before
            // ContentSpaceLoadFailed is raised. The analytics time is measured from
            // _contentSpaceLoadStartTime.
            Debug.LogError("Failed to load content space with error: " + error);

            (string Message, string Reason) = error.GetHighLevelDownloadError();
            ContentSpaceLoadFailed?.Invoke(ContentSpaceLoadFailedReason.Error, Message, Reason);
            new CustomAnalyticsEvent("ContentSpaceLoadError", new Dictionary<string, object>
            {
                { "ErrorCode", error.StatusCode },
                { "ErrorText", error.ErrorText},
                { "Time", Time.time - _contentSpaceLoadStartTime },
                { "Memory", MemoryUtil.AsDictionary() }
            });
        }

        public void AbandonLoad(SynergyHttpError error)
        {
            Debug.Log("AbandonLoad() " + error + " code " + error.StatusCode + " err " + error.ErrorStatus);
            string message = "";
            string reason = "";
            // Out-of-memory errors get a fixed message; any other error is translated by
            // GetHighLevelDownloadError. The pair is passed on as the title and message of the
            // other overload.
            if (error.ErrorStatus == SynergyErrorStatus.NotEnoughMemory)
            {
                message = "Out of memory";
                reason = "Insufficient device memory. The space requires more memory than available to load.";
            }
            else
            {
                (string Message, string Reason) = error.GetHighLevelDownloadError();
                message = Message;
                reason = Reason;
            }

            AbandonLoad(ContentSpaceLoadFailedReason.Error, message, reason);
        }

        public void AbandonLoad(ContentSpaceLoadFailedReason reason, string title = null, string message = null)
        {
            // Stops all queued loading and marks the loading space abandoned. If the
            // load-completion callback still runs, OnBaseContentLoaded sees IsAbandoned, drops the
            // space and sets the Unloaded state.
            Loader.ClearAllLoadingQueues();
            if (CurrentContentSpace != null)
            {
                CurrentContentSpace.SetAbandoned();
            }
            ContentSpaceLoadFailed?.Invoke(reason, title, message);
        }
        /// <summary>
        /// Second stage of a load, which can also be called with JSON obtained elsewhere. The JSON
        /// is decoded and the deprecated-AR flag set. If refreshFiles is true, the Loader refreshes
        /// the setup's file infos before the environment check; otherwise the check runs at once.
        /// The try catches only what is thrown before the refresh callbacks run, such as malformed
        /// JSON, and reports a generic load failure.
        /// </summary>
        public void OnContentSpaceFileReady(string contentSpaceJson, bool refreshFiles = true)
        {
            ContentSpaceFileReadyEvent?.Invoke();
            try
            {
                ContentSpaceSetup contentSpaceSetup = ContentSpaceSetup.DecodeFromJson(contentSpaceJson);

                // This is always running instead of within PlatformSubState.Value == SubState.ExtendedReality conditional
                if (contentSpaceSetup.IsARSpace() && contentSpaceSetup.AnchorSystemVersion < CurrentAnchorSystemVersion && !string.IsNullOrEmpty(contentSpaceSetup.WorldAnchorId))
                {
                    DeprecatedARSpace = true;
                }
                else
                {
                    DeprecatedARSpace = false;
                }

                if (refreshFiles)
                {
                    Loader.RefreshContentSpaceFileInfo(contentSpaceSetup, () =>
                    {
                        // QuickAR and large-scale AR spaces skip the environment file check and
                        // count as healthy; OnContentSpaceFileRefreshed replaces their environment
                        // anyway.
                        if (contentSpaceSetup.IsQuickAR || contentSpaceSetup.IsLargeScaleAR)
                        {
                            HealthyEnvironment = true;
                            OnContentSpaceFileRefreshed(contentSpaceSetup);
                        }
                        else
                        {
                            CheckEnvironmentHealth(contentSpaceSetup);
                        }
                    }, (SynergyHttpError errorMsg) =>
                    {
                        (string Message, string Reason) = errorMsg.GetHighLevelDownloadError();
                        ContentSpaceLoadFailed?.Invoke(ContentSpaceLoadFailedReason.Error, Message, Reason);
                    });
                }
                else
                {
                    CheckEnvironmentHealth(contentSpaceSetup);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                ContentSpaceLoadFailed?.Invoke(ContentSpaceLoadFailedReason.Error, "Load Failed", "Please try again");
            }
        }

        /// <summary>
        /// Each path ends in exactly one call to OnContentSpaceFileRefreshed. For non-AR spaces,
        /// the file of the first content setup of the first environment viewer is looked up. If it
        /// is found, the environment is healthy and its platform wrapper is read to set
        /// MissingPlatformAdressable. If the lookup fails, the environment is unhealthy and will be
        /// replaced.
        /// </summary>
        private void CheckEnvironmentHealth(ContentSpaceSetup contentSpaceSetup)
        {
            if (contentSpaceSetup.IsARSpace())
            {
                HealthyEnvironment = true;
                OnContentSpaceFileRefreshed(contentSpaceSetup);
            }
            else
            {
                _storageManager.GetNewestFileInfo(contentSpaceSetup.EnvironmentViewers.First().ContentSetups.First().File.id, OperationPriority.High,
                (BackendFileInfo info) =>
                {
                    HealthyEnvironment = true;
                    _storageManager.ReadFileAsUTF8String(info, OperationPriority.High,
                    (string fileWrapper) =>
                    {
                        FilePlatformWrapper platformFile = JsonHelper.FromJson<FilePlatformWrapper>(fileWrapper);
                        MissingPlatformAdressable = string.IsNullOrEmpty(platformFile.GetVersionedPlatformID());
                        OnContentSpaceFileRefreshed(contentSpaceSetup);
                    },
                    (SynergyHttpError error) =>
                    {
                        // A wrapper that cannot be read is not treated as missing; only the failed
                        // lookup below marks the environment unhealthy.
                        MissingPlatformAdressable = false;
                        OnContentSpaceFileRefreshed(contentSpaceSetup);
                    });
                },
                (SynergyHttpError error) =>
                {
                    HealthyEnvironment = false;
                    OnContentSpaceFileRefreshed(contentSpaceSetup);
                });
            }
        }

        /// <summary>
        /// Decides whether the space keeps its own environment. QuickAR, large-scale AR and
        /// unhealthy spaces instead get the QuickAR environment named in the user's version
        /// response. A single ModelViewerSetup named ReplaceEnvName, pointing at that file and
        /// marked as environment, replaces every environment viewer in the setup.
        /// </summary>
        private void OnContentSpaceFileRefreshed(ContentSpaceSetup contentSpaceSetup)
        {
            var replaceEnv = contentSpaceSetup.IsQuickAR || contentSpaceSetup.IsLargeScaleAR || !HealthyEnvironment;

            //If space is deprecated AR, need to correct the environment
            if(DeprecatedARSpace && contentSpaceSetup.IsQuickAR)
            {
                replaceEnv = true;
            }

            if (replaceEnv)
            {
                //Use if not healthy environment QuickAR environment
                var envID = _userState.VersionResponse.Value.quickARAdressable;
                Debug.Log("This space has no healthy environment. Either because it is QuickAR or beause the Env file has been deleted. Replacing with -> ID: " + envID);

                _storageManager.GetNewestFileInfo(envID, OperationPriority.High,
                (BackendFileInfo EnvFileInfo) =>
                {
                    ModelViewerSetup fakeEnv = new ModelViewerSetup();
                    fakeEnv.EnvironmentViewer = true;
                    fakeEnv.UniqueId = ReplaceEnvName;
                    fakeEnv.Version = MonoSingleton<ApplicationInformationUtility>.Instance.VersionString;
                    ContentSetup envSetup = new ContentSetup();
                    envSetup.ContentType = ContentType.FileIndex;
                    envSetup.File = EnvFileInfo;
                    fakeEnv.ContentSetups.Add(envSetup);

                    // All original environment viewers are dropped, so a space with several scan
                    // files ends up with only the replacement.
                    contentSpaceSetup.EnvironmentViewers.Clear();
                    contentSpaceSetup.EnvironmentViewers.Add(fakeEnv);
                    Debug.Log("Injected replacement environment into space file");

                    ContentSpaceFileRefreshedAction(contentSpaceSetup);
                }, (SynergyHttpError error) =>
                {
                    // If the replacement file cannot be found, the setup loads with its original
                    // environment viewers.
                    Debug.LogError("Could not get replacement environment");
                    ContentSpaceFileRefreshedAction(contentSpaceSetup);
                }
                );
            }
            else
            {
                ContentSpaceFileRefreshedAction(contentSpaceSetup);
            }
        }

        /// <summary>
        /// Builds the ContentSpace object and starts loading it. ActiveContentSpace stays unset
        /// until OnBaseContentLoaded.
        /// </summary>
        private async void ContentSpaceFileRefreshedAction(ContentSpaceSetup contentSpaceSetup)
        {
            var contentSpace = new GameObject(contentSpaceSetup.Title).AddComponent<ContentSpace>();
            // CurrentContentSpace is set before loading so viewers spawned during the load can
            // find the space through this manager.
            CurrentContentSpace = contentSpace; // So viewers can register to the ContentSPaceManger

            Debug.Log("Setting current content space value");
            // Don't mind this hack. The first time a space is loaded the space wil always be active and never gets subscribers.
            // This means that the scene always calls the space loaded twice, that doesn't happen if the space is hidden from the start (Same if when coming back to a space after being in a different one)
            if (_hiddenLoad && Application.isPlaying)
            {
                contentSpace.gameObject.SetActive(false);
            }

            State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.Loading);

            // Register anonymous event handler
            Loader.RegisterLoadingCompleteCallback(() => OnBaseContentLoaded(contentSpace));
            Loader.StartEmptyRequestToEnsureCompleteIsCalled();

            await contentSpace.LoadContentSpace(contentSpaceSetup);
            // ContentSpaceLoading is raised only after the space's own LoadContentSpace has
            // returned.
            ContentSpaceLoading(contentSpace);
        }

        /// <summary>
        /// Runs when the Loader reports that queued loading is done. A destroyed or abandoned space
        /// ends the load in the Unloaded state. Otherwise the space is activated and shown, and
        /// Loaded is published. Placement then uses an explicit SpaceAlignmentPose if there is one,
        /// else the AR world map, else the virtual fallback.
        /// </summary>
        private async Task OnBaseContentLoaded(ContentSpace contentSpace)
        {
            if (contentSpace == null)
            {
                Debug.LogError("OnBaseContentLoaded abort load");
                State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.Unloaded);
                return;
            }
            if (contentSpace.IsAbandoned)
            {
                State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.Unloaded);
                return;
            }
            // SetContentSpaceActive clears any other active space first, so the previous one is
            // torn down before this one is shown.
            SetContentSpaceActive(contentSpace);
            Debug.Log($"Content space loaded: {contentSpace.GetName()}");

            // Show the newly loaded space
            contentSpace.gameObject.SetActive(true);
            var loadTime = Time.time - _contentSpaceLoadStartTime;
            new CustomAnalyticsEvent("ContentSpaceLoaded", new Dictionary<string, object>
            {
                { "Title", contentSpace.GetName() },
                { "Time", loadTime },
                { "Memory", MemoryUtil.AsDictionary() }
            });
            Debug.Log("Contentspace loadTime " + loadTime);
            State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.Loaded);
            ContentSpaceLoaded(contentSpace);

            // Starts the Anchor System
            if (SpaceAlignmentPose != null)
            {
                AlignToSpaceAlignmentPose();
                OnMasterPositionStabilized();
            }
            else if (_platformState.PlatformSubState.Value == PlatformState.SubState.AR)
            {
                // RunAnchorPlacement is not awaited. AnchorsSnapped is published later, when the
                // anchor system calls OnMasterPositionStabilized.
                RunAnchorPlacement();
            }
            else
            {
                // Outside AR, a QuickAR space is moved to floor height, and the master position
                // counts as stable at once.
                if (ActiveContentSpace.IsQuickAR)
                {
                    FixVirtualHeightQuickAR();
                }
                OnMasterPositionStabilized();
            }
        }

        public void ReportEnvironmentLoaded()
        {
            EnvironmentLoaded?.Invoke();
        }

        public async Task CreateAnchorGridWithMasterAnchor(GameObject masterAnchorRef, bool anchorControlsFloorLevel, Action<string, string, int> OnAnchorMapReady = null)
        {
            // The given callback replaces WorldMapCreated outright, dropping any earlier handler.
            // FirstAnchorReadyOnCreate places the space on the first anchor of the new world map.
            WorldMapCreated = OnAnchorMapReady;
            await AnchorSystem.CreateWorldMap(masterAnchorRef, anchorControlsFloorLevel, FirstAnchorReadyOnCreate);
        }

        /// <summary>
        /// Downloads and loads the space's world map with content hidden. If the download fails the
        /// content is shown again and the task fails with an exception.
        /// </summary>
        public async Task<AnchorWorldMapManager.WorldMapInitializationResult> RunAnchorPlacement()
        {
            _anchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.None);
            // Permanent viewers stay hidden until OnMasterPositionFound (virtual substate only) or
            // OnMasterPositionStabilized shows them again.
            ToggleContent(false);
            Debug.Log("[Anchors] Aligning world anchor map");
            new CustomAnalyticsEvent("Loading anchors", new Dictionary<string, object> { { "Anchors", 1 } });
            var taskCompletionSource = new TaskCompletionSource<AnchorWorldMapManager.WorldMapInitializationResult>();
            // Reads CurrentContentSpace rather than ActiveContentSpace, so it works while the
            // space is loaded but before it is active.
            DownloadWorldMap(CurrentContentSpace.WorldAnchorId,
                async (byte[] worldMapBytes) =>
                {
                    Debug.Log("[Anchor] World map byte count: " + worldMapBytes.Length);
                    Debug.Log("[Anchor] Successfully downloaded and decompressed world map... Now loading into AR session");
                    // The task completes with the anchor system's result once the map has been
                    // loaded; a download failure faults it instead.
                    var result = await AnchorSystem.LoadWorldMap(worldMapBytes, CurrentContentSpace.MasterAnchorIdentifier, OnMasterPositionFound, OnMasterPositionStabilized);
                    taskCompletionSource.SetResult(result);
                }, (string error) =>
                {
                    Debug.LogError("[Anchor] Could not download world map - " + error);
                    // On a download failure the hidden content is shown again, so the space stays
                    // visible, unplaced.
                    ToggleContent(true);
                    taskCompletionSource.TrySetException(new Exception(error));
                });
            return await taskCompletionSource.Task;
        }

        public async Task StopAnchorSystem()
        {
            // Both alignment values are reset before the world map is disposed, so
            // GetAnchorAlignState turns false and avatar conversion resumes at once.
            _anchorAlignmentState.AlignmentState.Set(AnchorAlignmentState.EAlignmentState.None);
            _anchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.None);
            await AnchorSystem.StopAndDisposeWorldMap();
        }

        /// <summary>
        /// In order to align local space to networked (or located in persistent space, in standalone) we need to apply this callback method when a MasterAnchor was found.
        /// This method calculates the offset to use for the content space and provide it to ContentSpace.
        /// </summary>
        /// <param name="masterPosWorldMap">The positional data found in a serialized AR WorldMap, which we interpret as a local position from where to place the ContentSpace</param>
        private void OnMasterPositionFound(Transform masterPosWorldMap)
        {
            // Callback of AnchorSystem.LoadWorldMap. It makes sure a space is active and a master
            // position object exists, moves that object to the found anchor, and then parents the
            // space to it at zero offset.
            Debug.Log($"[Anchors] Master position found");
            if (ActiveContentSpace == null)
            {
                ActiveContentSpace = CurrentContentSpace;
            }

            if (_platformState.PlatformSubState.Value == PlatformState.SubState.Virtual)
            {
                ToggleContent(true);
            }

            if(_masterPosition == null)
            {
                _masterPosition = new GameObject("Master Position");
                Debug.Log($"[Anchors] Build new master position");
            }

            // A QuickAR space in the virtual substate ignores the anchor pose and sits at the
            // world origin.
            if (IsARSpaceWithoutScan() && _platformState.PlatformSubState.Value == PlatformState.SubState.Virtual)
            {
                _masterPosition.transform.position = Vector3.zero;
                _masterPosition.transform.eulerAngles = Vector3.zero;
            }
            else
            {
                MoveAndBindMasterPosition(masterPosWorldMap);
            }

            new CustomAnalyticsEvent("Master Anchor Found", new Dictionary<string, object>());
            ReparentContentToMasterAnchor();
        }

        /// <summary>
        /// Callback for a newly created world map. The space is placed on the first anchor and
        /// stores that anchor's identifier, which OverwriteAnchorWorldMap later passes to
        /// WorldMapCreated.
        /// </summary>
        private void FirstAnchorReadyOnCreate(GameObject firstAnchor, string masterAnchorIdentifier)
        {
            if (ActiveContentSpace == null)
            {
                ActiveContentSpace = CurrentContentSpace;
            }
            if (_masterPosition == null)
            {
                _masterPosition = new GameObject("Master Position");
            }

            MoveAndBindMasterPosition(firstAnchor.transform);
            ReparentContentToMasterAnchor();
            ActiveContentSpace.MasterAnchorIdentifier = masterAnchorIdentifier;
        }

        private bool IsARSpaceWithoutScan()
        {
            // Only QuickAR counts as an AR space without a scan here.
            if (CurrentContentSpace.IsQuickAR)
            {
                return true;
            }
            return false;
        }

        public void SpawnAnchor(Vector3 anchorPos)
        {
            // Anchors are only added on iOS in the AR substate; everywhere else the call is
            // ignored.
            if (_platformState.IsIOS && _platformState.PlatformSubState.Value == PlatformState.SubState.AR)
            {
                Debug.Log("[Anchors] Spawning anchor at location");
                AnchorSystem.AddAnchorAtLocation(anchorPos);
            }
        }

        /// <summary>
        /// Final step of every placement path. It publishes AnchorsSnapped, records the environment
        /// renderers in the virtual substate so TurnOnEnvironment can restore them, and shows the
        /// permanent viewers.
        /// </summary>
        public void OnMasterPositionStabilized()
        {
            Debug.Log($"[Anchors] Master position stabilized");
            new CustomAnalyticsEvent("Master position stabilized", new Dictionary<string, object>());

            State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.AnchorsSnapped);
            ContentSpaceLoadedAnchorsSnapped(ActiveContentSpace);
            
            if (_platformState.PlatformSubState.Value == PlatformState.SubState.Virtual)
            {
                StoreEnvironmentRendererState();
            }
            ToggleContent(true);

            // Guidance goes to Aligned and resets to None after two seconds. The check stops a
            // second stabilization from starting another reset.
            if (_anchorAlignmentState.AnchorGuidance.Value != AnchorAlignmentState.EAnchorGuidance.Aligned)
            {
                _anchorAlignmentState.AlignmentState.Set(AnchorAlignmentState.EAlignmentState.Aligned);
                _anchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.Aligned);
                CoroutineRunner.StartCoroutine(CoroutineRunner.Chain(
                    CoroutineRunner.WaitForSeconds(2f),
                    CoroutineRunner.Run(() =>
                    {
                        _anchorAlignmentState.AnchorGuidance.Set(AnchorAlignmentState.EAnchorGuidance.None);
                    })
                ));
            }
        }

        /// <summary>
        /// The master position found at a pose given by the caller (a QR code or a manual choice) rather than by
        /// an anchor map: the space is aligned to that pose as to SpaceAlignmentPose.
        /// </summary>
        public void OnMasterPositionFound(Vector3 position, Quaternion rotation, float heightFromFloor)
        {
            SpaceAlignmentPose = new AlignmentPose { Position = position, Rotation = rotation, HeightFromFloor = heightFromFloor };
            AlignToSpaceAlignmentPose();
        }

        /// <summary>
        /// The environment AR spaces load in place of their own: the QuickAR environment of the version response.
        /// </summary>
        public Task<BackendFileInfo> GetARReplacementEnvironment()
        {
            // A lookup failure completes the task with null rather than faulting it, so callers
            // must check the result.
            var result = new TaskCompletionSource<BackendFileInfo>();
            _storageManager.GetNewestFileInfo(_userState.VersionResponse.Value.quickARAdressable, OperationPriority.High,
                fileInfo => result.SetResult(fileInfo), error => result.SetResult(null));
            return result.Task;
        }

        private void MoveAndBindMasterPosition(Transform masterPosWorldMap)
        {
            Debug.Log($"[Anchors] Moving master position");
            _masterPosition.transform.position = masterPosWorldMap.position;
            // The rotation is rebuilt from the anchor's forward with world up, so any roll about
            // the forward axis is dropped; an anchor tilted sideways still gives an upright master
            // position.
            _masterPosition.transform.rotation = Quaternion.LookRotation(masterPosWorldMap.forward);

        }

        /// <summary>
        /// The space's origin goes on the floor below the QR code, turned as the code is about the
        /// vertical.
        /// </summary>
        private void AlignToSpaceAlignmentPose()
        {
            // The master position goes below the code: a code seen at (1, 1.5, 2) with
            // HeightFromFloor 1.5 puts it at (1, 0, 2). Only the yaw of the code's rotation is
            // kept, so Euler angles (30, 90, 0) become (0, 90, 0).
            if (ActiveContentSpace == null)
            {
                ActiveContentSpace = CurrentContentSpace;
            }

            if (_masterPosition == null)
            {
                _masterPosition = new GameObject("Master Position");
            }

            _masterPosition.transform.position = SpaceAlignmentPose.Position - Vector3.up * SpaceAlignmentPose.HeightFromFloor;
            _masterPosition.transform.rotation = Quaternion.Euler(0, SpaceAlignmentPose.Rotation.eulerAngles.y, 0);
            ReparentContentToMasterAnchor();
        }

        private void ReparentContentToMasterAnchor()
        {
            // worldPositionStays is false and the local offset and rotation are zeroed, so the
            // space's origin lands exactly on the master position. The space's local scale is left
            // as it is.
            ActiveContentSpace.transform.SetParent(_masterPosition.transform, false);
            ActiveContentSpace.transform.localPosition = Vector3.zero;
            ActiveContentSpace.transform.localEulerAngles = Vector3.zero;
        }

        private void FixVirtualHeightQuickAR()
        {
            Vector3 pos = ActiveContentSpace.transform.position;

            // Only the world height changes; x and z of the space stay where they are.
            pos.y = 0;
            ActiveContentSpace.transform.position = pos;
        }

        /// <summary>
        /// In networked, local awkward display of the master anchor was avoided by getting a correct master anchor from a networked user that created in networked space easier, therefor we set this in code instead of trying to get that value.
        /// </summary>
        public void SetMasterAnchorAfterJoining()
        {
            // Resets the master position to the world origin and reparents the space to it.
            // Requires an active space with a PermanentViewersParent child, whose children are
            // lifted out around the move.
            Debug.Log("Set Master anchor after joining..");
            if (_masterPosition == null)
            {
                _masterPosition = new GameObject("Master Position");
                Debug.Log($"[Anchors] Build new master position");
            }

            _masterPosition.transform.position = Vector3.zero;
            _masterPosition.transform.eulerAngles = Vector3.zero;

            // Move permanent viewers "below" CS to be under new local master anchor (replaces networked anchor)
            Transform PermanentViewers = ActiveContentSpace.transform.GetComponentInChildren<PermanentViewersParent>().transform;
            // This first detaches them and temporarily saves them in a list
            List<Transform> children = PermanentViewers.ReparentChildren((Transform)null, true);
            ReparentContentToMasterAnchor();
            // then we put the permanent viewers back under CS to be under the localized master anchor
            PermanentViewers.ReparentChildren(children, true);            
        }

        public void ToggleContent(bool show)
        {
            // Only permanent viewers are shown or hidden; environment and scenario viewers are
            // untouched. Requires an active space.
            foreach (var contentViewer in ActiveContentSpace.GetPermanentViewers())
            {
                contentViewer.ShowContent(show);
            }
        }

        public List<Renderer> GetEnvironmentRenderers()
        {
            List<Renderer> renderers = new List<Renderer>();
            // Collects renderers from the active environment viewers only, in the order each
            // viewer reports them.
            foreach (IContentViewer contentViewer in ActiveContentSpace.GetActiveEnvironmentViewers())
            {
                renderers.AddRange(contentViewer.GetRenderers());
            }

            return renderers;
        }

        public void SetEnvironmentActiveState(bool active)
        {
            foreach (IContentViewer contentViewer in ActiveContentSpace.GetActiveEnvironmentViewers())
            {
                contentViewer.SetEnvironmentActiveState(active);
            }
        }

        public void TurnOffEnvironment(bool keepCollidersEnabled = false)
        {
            // One environment viewer with a BundleModelReference scene name is treated as an
            // addressable scene and turned off through that scene's root objects. A single viewer
            // without a scene name, or several viewers, are treated as scans and turned off per
            // viewer. keepCollidersEnabled affects only scans.
            List<IContentViewer> environments = ActiveContentSpace.GetActiveEnvironmentViewers();

            // Checking if a model is environment type or scan
            if (environments.Count == 1) // Only if environment is one file
            {
                        string sceneName = environments[0].GetTransform().gameObject.GetComponentInChildren<BundleModelReference>()?.SceneName;
                        // Sort out scan
                        if (string.IsNullOrEmpty(sceneName))
                        {
                            DoToggleScanEnvironment(environments, false, keepCollidersEnabled);
                        }
                        else
                        {
                            DoToggleAddressableEnvironment(sceneName, false);
                        }
            }
            else // If environment is multiple scan files
            {
                DoToggleScanEnvironment(environments, false, keepCollidersEnabled);
            }
        }
        public void TurnOnEnvironment()
        {
            // Uses the same scan-or-scene rule through IsScannedEnvironment. Scene renderers are
            // restored from the list stored at stabilization.
            if (IsScannedEnvironment())
            {
                DoToggleScanEnvironment(ActiveContentSpace.GetActiveEnvironmentViewers(), true, false);
            }
            else
            {
                DoToggleAddressableEnvironment(GetEnvironmentSceneName(), true);
            }
        }

        public List<GameObject> GetEnvironmentRootObjects()
        {
            List<GameObject> returnObjects = new List<GameObject>();
            // Checking if a model is environment type or scan
            if (CurrentContentSpace == null)
            {
                return returnObjects;
            }
            if (IsScannedEnvironment())
            {
                return returnObjects;
            }
            else
            {
                Scene scene = SceneManager.GetSceneByName(GetEnvironmentSceneName());
                returnObjects = scene.GetRootGameObjects().ToList();
                return returnObjects;
            }
        }

        private bool IsScannedEnvironment()
        {
            // Zero viewers also count as scanned, since only exactly one viewer with a scene name
            // is an addressable scene.
            List<IContentViewer> environments = CurrentContentSpace.GetActiveEnvironmentViewers();

            // Checking if a model is environment type or scan
            if (environments.Count == 1) // Only if environment is one file
            {
                        string sceneName = environments[0].GetTransform().gameObject.GetComponentInChildren<BundleModelReference>()?.SceneName;
                        // Sort out scan
                        if (string.IsNullOrEmpty(sceneName))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }               
            }
            else // If environment is multiple scan files
            {
                return true;
            }
        }

        public string GetEnvironmentSceneName()
        {
            // Returns null unless there is exactly one environment viewer, and also when that
            // single viewer has no BundleModelReference.
            List<IContentViewer> environments = CurrentContentSpace.GetActiveEnvironmentViewers();

            // Checking if a model is environment type or scan
            if (environments.Count == 1) // Only if environment is one file
            {
                        string sceneName = environments[0].GetTransform().gameObject.GetComponentInChildren<BundleModelReference>()?.SceneName;
                        return sceneName;               
            }
            return null;
        }

        private void DoToggleScanEnvironment(List<IContentViewer> environments, bool activate, bool keepCollidersEnabled = false)
        {
            if (activate)
            {
                foreach (var contentViewer in environments)
                {
                    contentViewer.TurnOnContentAndColliders();
                }
            }
            else
            {
                foreach (var contentViewer in environments)
                {
                    contentViewer.TurnOffContentAndColliders(keepCollidersEnabled);
                }
            }
        }

        /// <summary>
        /// Colliders in the scene follow activate in both directions. Renderers are handled
        /// unevenly: turning off disables every renderer in the scene, while turning on re-enables
        /// only those recorded in _enabledEnvironmentRenderers.
        /// </summary>
        private void DoToggleAddressableEnvironment(string sceneName, bool activate)
        {
            // Retrieves all the objects of the selected scene as an array
            // Don't use SceneManager.SetActiveScene to turn objects on and off
            Scene scene = SceneManager.GetSceneByName(sceneName);
            List<GameObject> objects = scene.GetRootGameObjects().ToList();
            foreach (GameObject item in objects)
            {
                // Get the colliders on everything in the scene
                foreach (Collider collider in item.transform.gameObject.GetComponentsInChildren<Collider>())
                {
                    collider.enabled = activate;
                }

                if (!activate)
                {
                    // All renderers need to be turned off
                    Renderer[] renderers =  item.transform.gameObject.GetComponentsInChildren<Renderer>();
                    foreach (var renderer in renderers)
                    {
                        if (renderer.enabled)
                        {
                            renderer.enabled = false;
                        }
                    }
                }
            }

            if (activate)
            {
                // Enable all renderers that were on on load
                foreach (Renderer renderer in  _enabledEnvironmentRenderers)
                {
                    renderer.enabled = true;
                }
                Debug.Log($"Environment: Enabled {_enabledEnvironmentRenderers.Count} active renderers");
            }
        }


        private void StoreEnvironmentRendererState()
        {
            Debug.Log("Environment: Store Environment renderer state");
            Debug.Log("Environment: Cleared list of active renderers");
            // Each call replaces the previous snapshot; with no scene name the list is left empty.
            _enabledEnvironmentRenderers.Clear();
            string sceneName = GetEnvironmentSceneName();
            if (string.IsNullOrEmpty(sceneName))
            {
                return;
            }

            Scene scene = SceneManager.GetSceneByName(sceneName);
            List<GameObject> objects = scene.GetRootGameObjects().ToList();
            // Enable renderers on all loaded objects
            foreach (GameObject item in objects)
            {
                foreach (Renderer renderer in item.transform.gameObject.GetComponentsInChildren<Renderer>())
                {
                    if (renderer.enabled == true)
                    {
                        _enabledEnvironmentRenderers.Add(renderer);
                    }
                }
            }
            Debug.Log($"Environment: Logged {_enabledEnvironmentRenderers.Count} active renderers");
        }

        public void UseImperialSystem(bool useInches)
        {
            UsingImperialSystem?.Invoke(useInches);
        }

        private void DestroyAllAnchors(ContentSpace space)
        {
            // The master position object is destroyed along with the space. Once Unity has
            // destroyed it, the field compares equal to null, so the next placement builds a new
            // one.
            Destroy(_masterPosition);

            space.DestroyAnchorWorldMap();
        }

        private void DestroyAllViewers(ContentSpace space, bool localOnly = false)
        {
            // Environment, permanent and scenario viewers are gathered into one list and each is
            // destroyed; ClearContentSpace passes localOnly true.
            List<IContentViewer> viewerList = new List<IContentViewer>();
            viewerList.AddRange(space.GetEnvironmentViewers());
            viewerList.AddRange(space.GetPermanentViewers());
            viewerList.AddRange(space.GetScenarioViewers());

            foreach (IContentViewer viewer in viewerList)
            {
                viewer.DestroyViewer(localOnly);
            }
        }

        private void UnloadAssets()
        {
            // Skipped while quitting; otherwise unused assets are released after the space
            // teardown.
            if (PlatformState.IsQuitting) return;
            Debug.Log("Clearing Memory");
            Resources.UnloadUnusedAssets();
        }

        private void DoSaveContentSpace(ContentSpaceSetup contentSpaceSetup, Action<float> onProgress, List<string> additionalTags,
                                        Action<SynergyHttpError> onError = null)
        {
            Debug.Log("Saving content space: " + contentSpaceSetup.Title);

            Debug.Log("[Anchors] Master anchor: " + ActiveContentSpace.WorldAnchorId);

            Action<BackendFileInfo> onSaveDone = (BackendFileInfo savedFile) => OnSaveDone(savedFile, contentSpaceSetup);
            Action<SynergyHttpError> onSaveFailed = (SynergyHttpError error) => OnSaveFailed(onError, error);
            _contentSaver.SaveContentSpace(contentSpaceSetup, LoadedSpaceFile, onSaveDone, contentSpaceSetup.thumbnail, contentSpaceSetup.Panoramathumbnail, onSaveFailed, onProgress, additionalTags);
        }

        private void OnSaveDone(BackendFileInfo savedFile, ContentSpaceSetup savedSetup)
        {
            Debug.Log("Content space saved");

            // The saved file becomes LoadedSpaceFile, so the next save updates it instead of
            // creating another file.
            LoadedSpaceFile = savedFile;

            // The caller's callback runs before SaveProcessFinished. When closeOnDone was
            // requested, the space is then cleared, with any exception only logged.
            _onSaveDone?.Invoke(savedFile);
            SaveProcessFinished?.Invoke();

            if (_closeOnDone)
            {
                try
                {
                    ClearContentSpace();
                }
                catch
                {
                    Debug.Log("Clear content space failed. Maybe objects are already cleared");
                }
            }
        }
        private void OnSaveFailed(Action<SynergyHttpError> onError, SynergyHttpError error)
        {
            Debug.LogError("Content save failed with errror: " + error);
            // SaveProcessFinished is raised on failure as well, so a finished signal follows
            // whenever the saver reports back.
            SaveProcessFinished?.Invoke();
            new CustomAnalyticsEvent("ContentSpaceSaveError", new Dictionary<string, object>
            {
                { "ErrorCode", error.StatusCode },
                { "ErrorText", error.ErrorText}
            });

            if (onError != null)
            {
                onError(error);
            }
        }

        private void OnValidate()
        {
            // In the editor, outside play mode, the handler is removed before it is added so
            // repeated validation does not stack subscriptions.
            if (!Application.isPlaying)
            {
                ContentSystemManager = GetComponent<ContentSystemManager>();
                ContentSystemManager.ContentSystemInitialized -= OnContentSystemInitialized;
                ContentSystemManager.ContentSystemInitialized += OnContentSystemInitialized;
            }
        }

        private void OnActiveScenarioChanged()
        {
            // Keeps the active space's scenario id in step with the scenario manager; ignored
            // while no space is active.
            if (ActiveContentSpace != null)
            {
                ActiveContentSpace.SetActiveScenario(_contentScenarioManager.CurrentActiveScenarioId);
            }
        }

        private void OnScenarioStepChange(int step)
        {
           if(ActiveContentSpace != null)
            {
                ActiveContentSpace.SetScenarioStep(step);
            }
        }

        private void ImportSession()
        {
            // Only raises SessionInitialized. It runs after the first content system
            // initialization and again at the end of every EndSession.
            Debug.Log("Session initialized.");
            SessionInitialized();
        }

        private BackendBrowserBase FindAvailableBrowser()
        {
            // Reuses a browser that is not active, skipping pooled entries that were destroyed. If
            // several are free the last one in the list is taken; if none is free a new one is
            // built and pooled.
            if (_instantiatedBrowsers.Count == 0)
            {
                return BuildNewFileBrowser();
            }
            else
            {
                BackendBrowserBase availableBrowser = null;
                foreach (var browser in _instantiatedBrowsers)
                {
                    if (browser != null)
                    {
                        if (!browser.Active)
                        {
                            availableBrowser = browser;
                        }
                    }
                }

                if (availableBrowser == null)
                {
                    availableBrowser = BuildNewFileBrowser();
                }

                return availableBrowser;
            }
        }

        private BackendBrowserBase BuildNewFileBrowser()
        {
            // Clones the _simpleFileBrowser object, which must be assigned; the clone goes into
            // the pool so later calls can reuse it.
            var newBrowser = Instantiate(_simpleFileBrowser.gameObject).GetComponent<BackendBrowserBase>();
            _instantiatedBrowsers.Add(newBrowser);
            return newBrowser;
        }

        public ContentScenarioManager GetScenarioManager()
        {
            return _contentScenarioManager;
        }

        public bool ScenarioNameTaken(string name)
        {
            // Compares against each scenario file's original name with its extension removed, so
            // "Intro" matches a file originally named "Intro" with any extension. The comparison
            // is case-sensitive. Requires an active space.
            return ActiveContentSpace.GetScenarioFiles().Any(x => FileUtilities.RemoveExtension(x.originalFileName) == name);
        }

        public void SpawnNewScenario(string scenarioName)
        {
            // The empty scenario viewer is spawned under the scenario parent first; the scenario
            // manager then creates the scenario, and its current scenario is read back.
            _viewerSpawner.SpawnEmptyScenario(scenarioName, ActiveContentSpace.GetViewerParent(ViewerCategory.Scenario));

            _contentScenarioManager.CreateScenario();
            var createdScenario = _contentScenarioManager.GetCurrentScenario();
            var fileInfo = createdScenario.FileInfo;
            // A scenario without a backend id takes its title as original file name, which is what
            // ScenarioNameTaken compares against.
            if (String.IsNullOrEmpty(fileInfo.id))
            {
                fileInfo.originalFileName = createdScenario.Title;
            }

            ScenarioCreated?.Invoke(scenarioName);
        }

        public void SetScenarioDescription(string description, bool sendEvent = true)
        {
            // Changes the description only in the current scenario's in-memory metadata; nothing
            // is stored until the scenario is saved.
            _contentScenarioManager.GetCurrentScenario().FileInfo.MetaData.Description = description;
            if (sendEvent)
            {
                ScenarioDescriptionChanged?.Invoke(description);
            }
        }

        public void PlayScenario(BackendFileInfo scenarioInfo, Action scenarioReady)
        {
            Debug.Log("PlayScenario");
            // Once the scenario is open, all its steps are hidden, and play starts only after the
            // Loader reports completion. The empty request makes that report come even if nothing
            // is queued.
            _contentScenarioManager.OpenScenario(scenarioInfo, () =>
            {
                _contentScenarioManager.HideAllSteps();
                // Register anonymous event handler
                Loader.RegisterLoadingCompleteCallback(() =>
                {
                    Debug.Log("All loading done. StartPlayActiveScenario");
                    _contentScenarioManager.StartPlayActiveScenario(true);
                    scenarioReady?.Invoke();
                });
                Loader.StartEmptyRequestToEnsureCompleteIsCalled();
            });
        }

        public void SaveScenarioSetup(byte[] thumbnail, byte[] pano, Action onDone, Action onError, Action<float> onProgress = null, bool closeOnDone = true)
        {
            // Saves the scenario file first and the space second, so the space records a reference
            // to the saved scenario file. A scenario that was already closed counts as done, not
            // as an error.
            var currentScenario = _contentScenarioManager.GetCurrentScenario();
            if (currentScenario == null)
            {
                Debug.LogError("Unable to save file, because scenario was closed");
                onDone?.Invoke();
                return;
            }

            var scenarioSetup = currentScenario.GetScenarioSetup();

            _contentSaver.SaveContentScenario(scenarioSetup, currentScenario.FileInfo,
                (infoFile) =>
                {
                    // The saved file info replaces the scenario's own before the space reference
                    // is added, so the reference carries the backend id.
                    currentScenario.FileInfo = infoFile;
                    ActiveContentSpace.AddScenarioReference(currentScenario);
                    _contentScenarioManager.ScenarioSaved(infoFile);

                    if (closeOnDone)
                    {
                        _contentScenarioManager.CloseAllScenarios(true);
                    }

                    // onDone is tied to the space save that follows, which is started with
                    // closeOnDone false so the space stays open.
                    SaveContentSpace(thumbnail, pano, false, (f) => {onDone();} );
                },
                (errorString) =>
                {
                    Debug.LogError("Unable to save file: " + errorString);
                    onError();
                },
                onProgress
            );
        }

        public void DeleteScenario(BackendFileInfo fileInfo, Action onDone, Action onError)
        {
            // Removes the scenario locally, then saves the space so it no longer references it.
            // Only after that save succeeds is the deletion broadcast and the scenario file
            // deleted, and that delete's outcome is ignored. ScenarioDeleted is raised right away,
            // before the save finishes.
            try
            {
                _contentScenarioManager.DeleteScenario(fileInfo.id);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                onError?.Invoke();
                return;
            }

            // The file's own thumbnails are passed to SaveContentSpace as the space thumbnails.
            SaveContentSpace(fileInfo.ThumbnailBytes, fileInfo.PanoramaThumbnailBytes, false, (f) =>
            {
                _contentScenarioManager.BroadcastDeleteScenario(fileInfo.id);
                StorageManager.DeleteFile(fileInfo, OperationPriority.High, () =>
                {
                }, (error) =>
                {
                });
                onDone?.Invoke();
            }, null, null, (error) =>
            {
                onError?.Invoke();
            });

            ScenarioDeleted?.Invoke();
        }

        public void CopyScenario(BackendFileInfo selectedScenarioFile, string newScenarioName, Action scenarioReady)
        {
            // The copy is built from the file's JSON under the new title and imported as a new
            // scenario. Steps are hidden, and scenarioReady fires when the Loader next reports
            // completion. Read errors are only logged.
            _storageManager.ReadFileAsUTF8String(selectedScenarioFile,
                                                  OperationPriority.High,
                                                  scenarioJSON =>
                                                  {
                                                      var scenarioSetupCopy = ContentScenarioSetup.DecodeFromJson(scenarioJSON);
                                                      scenarioSetupCopy.Title = newScenarioName;
                                                      _contentScenarioManager.ImportScenario(scenarioSetupCopy, () =>
                                                      {
                                                          _contentScenarioManager.HideAllSteps();
                                                          // Register anonymous event handler
                                                          Loader.RegisterLoadingCompleteCallback(() =>
                                                          {
                                                              _contentScenarioManager.SetActiveScenarioReady();
                                                              scenarioReady?.Invoke();
                                                          });
                                                      });
                                                  },
                                                  Debug.LogError);
        }

        public void GetAllScenarioFiles(ContentSpaceSetup setup, Action<List<ContentScenarioSetup>> onFIlesRead)
        {
            StartCoroutine(DoGetAllScenarioFiles(setup, onFIlesRead));
        }
        /// <summary>
        /// Requests every scenario and polls once per frame until as many callbacks, successful or
        /// failed, have come in as there are scenarios. Failed reads are left out and files are
        /// kept in arrival order, so the list can be shorter than setup.Scenarios and ordered
        /// differently. With no scenarios the callback runs on the first step with an empty list.
        /// </summary>
        private IEnumerator DoGetAllScenarioFiles(ContentSpaceSetup setup, Action<List<ContentScenarioSetup>> onFIlesReady)
        {
            int recievedCount = 0;
            var scenarioCount = setup.Scenarios.Count;

            List<ContentScenarioSetup> recievedFiles = new List<ContentScenarioSetup>();

            foreach (var scenario in setup.Scenarios)
            {
                Loader.GetScenario(scenario.ScenarioPointer, OperationPriority.High,
                (ContentScenarioSetup contentScenarioSetup, Action action) =>
                {
                    recievedCount++;
                    recievedFiles.Add(contentScenarioSetup);
                },
                (SynergyHttpError error) =>
                {
                    recievedCount++;
                });
            }
            while (recievedCount < scenarioCount)
            {
                yield return new WaitForEndOfFrame();
            }
            onFIlesReady.Invoke(recievedFiles);
        }

        public List<ContentScenarioViewer> ListScenarios()
        {
            return _contentScenarioManager.GetScenarioList();
        }

        public void SaveRoomScan(byte[] bytes, string fileName, CustomMetaData customMetaData, Action<BackendFileInfo> onContentSaved, Action<SynergyHttpError> onError, Action<float> onProgress)
        {
            _contentSaver.SaveRoomScan(bytes, fileName, customMetaData, onContentSaved, onError, onProgress);
        }

    private void SaveWorldMap(byte[] worldMapBytes, BackendFileInfo existingFile, Action<string> onSaved, Action<string> onError)
    {
            // The file name is "WORLD_MAP_" followed by the local month, day, hours, minutes and
            // seconds and the ".wmap" extension. Only the new file's id is passed on, and errors
            // are reduced to their text.
            _contentSaver.SaveWorldMap(worldMapBytes, "WORLD_MAP_" + DateTime.Now.ToString("MM_d_HH_mm_ss") + ".wmap", null, existingFile,
            (BackendFileInfo fileInfo) =>
                {
                    onSaved?.Invoke(fileInfo.id);
                },
                (SynergyHttpError error) =>
                {
                    onError?.Invoke(error.ErrorText);
                });
        }

        private void DownloadWorldMap(string worldMapId, Action<byte[]> onSuccess, Action<string> onError)
        {
            // Two steps: the newest file info for the id, then its bytes. A failure at either step
            // reports only the error text.
            _storageManager.GetNewestFileInfo(worldMapId, OperationPriority.High,
            (BackendFileInfo worldMapFileInfo) =>
            {
                _storageManager.ReadFileAsBytes(worldMapFileInfo, OperationPriority.High,
                (worldMapBytes) =>
                {
                    onSuccess?.Invoke(worldMapBytes);
                },
                (error) =>
                {
                    onError?.Invoke(error.ErrorText);
                    Debug.LogError("[Anchor] could not read file as bytes for world map");
                },
                new ProgressHolder("worldMapProgress"));
            },
            (SynergyHttpError error) =>
            {
                onError?.Invoke(error.ErrorText);
                Debug.LogError("[Anchor] could not get fileInfo for world map");
            });
        }

        
        /// <summary>
        /// Guards ImportSession in OnContentSystemInitialized, so that first-initialization work
        /// runs once.
        /// </summary>
        private bool _initialized = false;

        public void StartSession()
        {
            Debug.Log("Session started.");
            SessionStarted();

        }

        public void EndSession()
        {
            Debug.Log("Session ended.");
            // The space is cleared before SessionEnded fires, and ImportSession then raises
            // SessionInitialized again, leaving the manager ready for a new session.
            ClearContentSpace();
            SessionEnded();
            ImportSession();
        }

        public void GetMetaDataTags(bool includeSharedWorkspace, OperationPriority priority, Action<Dictionary<string, int>> onComplete, Action<SynergyHttpError> onError)
        {
            StorageManager.GetMetaDataTags(includeSharedWorkspace, priority, onComplete, onError);
        }

        #region Model Loading Trackers

        /// <summary>
        /// Used as a set of model viewers that are still loading; only the keys matter, and its
        /// size is the loading count.
        /// </summary>
        private Dictionary<Component, bool> _modelLoadingMap;

        public void RegisterModelLoading(Component modelViewer)
        {
            // Registering the same viewer twice keeps one entry, and unregistering an unknown one
            // does nothing.
            if (!_modelLoadingMap.ContainsKey(modelViewer))
            {
                _modelLoadingMap.Add(modelViewer, true);
            }
        }

        public void UnregisterModelLoading(Component modelViewer)
        {
            if (_modelLoadingMap.ContainsKey(modelViewer))
            {
                _modelLoadingMap.Remove(modelViewer);
            }
        }

        public int GetCurrentlyLoadingModelCount()
        {
            return _modelLoadingMap.Count;
        }

        #endregion

        #region Viewer Spawn Export

        public void RegisterForViewerSpawnCallback(string viewerId, Action<(GameObject, IContentViewer)> onViewerSpawned)
        {
            _viewerSpawner.RegisterForViewerSpawnCallback(viewerId, onViewerSpawned);
        }

        public (GameObject, IContentViewer) GetViewer(string byId)
        {
            return _viewerSpawner.GetViewer(byId);
        }

        public void RequestWebBrowserFromInfoPanel(string url, Transform uiTransform)
        {
            WebBrowserRequestedFromInfoPanelEvent?.Invoke(url, uiTransform);
        }
        #endregion

        #region Procedure States
        /// <summary>
        /// The counter tracks open procedure viewers. AnyProceduresInSpace becomes true when the
        /// counter goes from 0 to 1, and false when it returns to 0.
        /// </summary>
        void ProcedureActiveState.ICallbackHandler.ProcedureViewerAdded()
        {
            // The first procedure viewer moves the count from 0 to 1 and sets
            // AnyProceduresInSpace; a second moves it to 2 without touching the flag.
            _procedureActiveState.ProceduresInSpaceCount.Set(_procedureActiveState.ProceduresInSpaceCount + 1);
            if (_procedureActiveState.ProceduresInSpaceCount == 1)
            {
                _procedureActiveState.AnyProceduresInSpace.Set(true);
            }
        }

        void ProcedureActiveState.ICallbackHandler.ProcedureViewerRemoved()
        {
            // Removing the last one brings the count back to 0 and clears the flag; going from 2
            // to 1 leaves the flag set.
            _procedureActiveState.ProceduresInSpaceCount.Set(_procedureActiveState.ProceduresInSpaceCount - 1);
            if (_procedureActiveState.ProceduresInSpaceCount == 0)
            {
                _procedureActiveState.AnyProceduresInSpace.Set(false);
            }
        }
        #endregion
        /// <summary>
        /// Places the player at the current space's start position, looking its start direction.
        /// </summary>
        public void MovePlayerToStartPosition()
        {
            // Requires CurrentContentSpace; its start orientation is read as Euler angles.
            MonoSingleton<BaseXRDeviceManager>.Instance.OverridePositionAndRotation(CurrentContentSpace.GetStartPosition(),
                Quaternion.Euler(CurrentContentSpace.GetStartOrientation()));
        }

        // Lil function that moves player to first (could be changed to a configurable) content of the content space.
        public void MovePlayerToFirstContent()
        {
            // The player is placed at the first content, facing along its forward, and the base
            // transform is then moved 3 units back along that forward. For content facing +z this
            // is a shift of (0, 0, -3). Without content, the player goes to the origin with no
            // rotation.
            Transform firstContent = CurrentContentSpace.GetFirstContent();
            if (firstContent != null)
            {
                MonoSingleton<BaseXRDeviceManager>.Instance.OverridePositionAndRotation(firstContent.position, Quaternion.LookRotation(firstContent.forward));
                MonoSingleton<BaseXRDeviceManager>.Instance.GetBaseTransform().position += 3.0f * -firstContent.forward;
            }
            else
            {
                MonoSingleton<BaseXRDeviceManager>.Instance.OverridePositionAndRotation(Vector3.zero, Quaternion.identity);
            }
        }
    }
}
