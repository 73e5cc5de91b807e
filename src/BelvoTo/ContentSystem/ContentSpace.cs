/*
 * Holds one content space in the Unity scene. It tracks its viewers in three categories
 * (environment, permanent and scenario), its anchor and AR flags, and the setup that gets saved
 * for it. Awake adds the manager components listed in the static ManagersToAdd and records this
 * instance as the latest space. CreateNewContentSpace or LoadContentSpace must run before viewers
 * are added, because they build the parent objects and the category dictionaries that the add,
 * spawn and lookup methods index. Loading copies the saved fields, spawns environment viewers,
 * then permanent viewers, then the active scenario. GetContentSpaceSetup rebuilds a setup from the
 * live viewers and keeps it as the loaded setup, which the scenario and orphan methods then edit
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.MixedReality.Toolkit.UI;
using Newtonsoft.Json;
using Photon.Pun;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem
{

    /// <summary>
    /// Sits on the root GameObject of the space; the three viewer parent objects are found among
    /// its children, or created under it when missing.
    /// </summary>
    public class ContentSpace : MonoBehaviour
    {
        /// <summary>
        /// Keyed by the exact Type taken from ManagersToAdd, so GetManager only finds a manager
        /// when asked for that same type, not a base type or interface.
        /// </summary>
        public Dictionary<Type, Component> _managers = new Dictionary<Type, Component>();
        /// <summary>
        /// Static and shared by every ContentSpace; it is read in Awake, so types must be added
        /// before the component is created to take effect.
        /// </summary>
        public static List<Type> ManagersToAdd = new List<Type>();
        public bool PreventOverwrite;
        public string Title;
        public byte[] Thumbnail;
        public byte[] PanoramaThumbnail;
        [SerializeField]
        private string _description;

        private ContentSetup _image;

        /// <summary>
        /// The setup that was last loaded or last built by GetContentSpaceSetup. Scenarios and
        /// orphaned files live only here between saves, because GetContentSpaceSetup takes them
        /// from this object rather than from live viewers.
        /// </summary>
        private ContentSpaceSetup _loadedSetup;

        private int _anchorSystemVersion;
        private string _worldAnchorId;
        private string _masterAnchorIdentifier;
        private bool _isQuickAR;
        private bool _isLargeScaleAR;
        private bool _usingInches;

        /// <summary>
        /// Looked up from the anchor system on every access, so it follows any change the anchor
        /// system makes to its zero position.
        /// </summary>
        private Transform MasterPositionWorldMap => ContentSpaceManager.Instance.AnchorSystem.GetWorldMapZeroPos();

        private Transform _defaultSpawnLocation;
        private EnvironmentViewersParent _environmentViewerParent;
        private PermanentViewersParent _permanentContentViewerParent;
        private ScenarioSpaceParent _scenarioSpaceParent;

        /// <summary>
        /// Stays null until FillOutViewerDict runs; GetViewerParent, GetViewerCategory,
        /// FinishedLoadingEnvironmentViewer and SpawnContentViewers index it and throw before
        /// CreateNewContentSpace, LoadContentSpace or GetContentSpaceSetup has run.
        /// </summary>
        private Dictionary<ViewerCategory, Transform> _viewerParentDict;

        /// <summary>
        /// Setups recorded by AddEnvironmentViewerToSetup without spawning anything; they are only
        /// appended to the saved environment viewers.
        /// </summary>
        private readonly List<ContentViewerSetup> _addedEnvironmentViewers = new List<ContentViewerSetup>();
        private readonly List<IContentViewer> _environmentViewers = new List<IContentViewer>();
        private readonly List<IContentViewer> _permanentViewers = new List<IContentViewer>();
        private readonly List<IContentViewer> _scenarioViewers = new List<IContentViewer>();
        /// <summary>
        /// GameObjects whose environment model is still loading; its count chooses the loader
        /// priority and tells when the whole environment has finished loading.
        /// </summary>
        private List<GameObject> _loadingEnvironmentViewers = new List<GameObject>();

        /// <summary>
        /// Maps each category to the same list objects held in the fields above, so adding or
        /// removing through this dictionary changes those fields.
        /// </summary>
        private Dictionary<ViewerCategory, List<IContentViewer>> _viewerCollectionDict;

        private string _activeScenario;
        private int _activeScenarioStep;
        private bool _contentSizeBoundsSet;
        private Bounds _contentSizeBounds;

        private SynergyBackendUserSettings _userSettings;
        private bool _abandoned;

        /// <summary>
        /// The most recently created ContentSpace.
        /// It is cleared when that ContentSpace is destroyed, so this could be null.
        /// </summary>
        private static ContentSpace _latestContentSpace = null;

        public event Action<IContentViewer, ViewerCategory> OnContentViewerAdded;
        public event Action<IContentViewer> OnContentViewerDestroyed;

        /// <summary>
        /// Does nothing when no setup has been loaded or built yet, so an orphan registered that
        /// early is dropped. Otherwise it goes into the loaded setup, and GetContentSpaceSetup
        /// carries it into the next saved setup.
        /// </summary>
        internal void RegisterOrphanFile(BackendFileInfo orphan)
        {
            if (_loadedSetup != null)
            {
                if (_loadedSetup.OrphanedFiles == null)
                {
                    _loadedSetup.OrphanedFiles = new List<BackendFileInfo>();
                }
                _loadedSetup.OrphanedFiles.Add(orphan);
                Debug.Log($"Registered orphan { orphan.id}");
            }
        }

        /// <summary>
        /// Created as an AR space, aligned to the room by QR code or by hand.
        /// </summary>
        public bool IsARSpace { get; set; }

        public bool IsQrSpace { get; set; }

        public ContentSpaceSetup.EQrCodeType QrCodeType { get; set; }

        /// <summary>
        /// Aligned again by the user after it was loaded.
        /// </summary>
        public bool ReAligned { get; set; }

        /// <summary>
        /// An AR space of the earlier kinds: quick AR, large scale AR or placed by a world anchor.
        /// </summary>
        public bool IsOldARSpace => _isQuickAR || _isLargeScaleAR || MasterAnchorExists;

        public bool IsQuickAR
        {
            get => _isQuickAR;
            set => _isQuickAR = value;
        }

        [Obsolete("LargeAR is deprecated. But LargeAR saved spaces still exist, " +
                  "so we need this bool to identify them and give user facing messages")]
        public bool IsLargeScaleAR
        {
            get => _isLargeScaleAR;
            set => _isLargeScaleAR = value;
        }

        public string WorldAnchorId
        {
            get => _worldAnchorId;
            set => _worldAnchorId = value;
        }


        public string MasterAnchorIdentifier
        {
            get => _masterAnchorIdentifier;
            set => _masterAnchorIdentifier = value;
        }

        public int AnchorSystemVersion
        {
            get => _anchorSystemVersion;
            set => _anchorSystemVersion = value;
        }

        public static event Action<ContentSpace> OnCreated;
        public static event Action<ContentSpace> OnDestroyed;

        /// <summary>
        /// Only the world anchor id counts here; MasterAnchorIdentifier is not checked.
        /// </summary>
        public bool MasterAnchorExists => !string.IsNullOrEmpty(_worldAnchorId);

        /// <summary>
        /// Unlike IsOldARSpace, a large scale AR space alone does not count as physical.
        /// </summary>
        public bool IsPhysicalSpace
        {
            get
            {
                if (MasterAnchorExists || _isQuickAR)
                    return true;
                return false;
            }
        }

        public bool UsingInches
        {
            get => _usingInches; 
            // Every assignment is pushed to the manager, even when the value does not change.
            set
            {
                _usingInches = value;
                ContentSpaceManager.Instance.UseImperialSystem(_usingInches);
            }
        }

        /// <summary>
        /// The instance becomes the latest space before its managers are added and before OnCreated
        /// fires, so static lookups already find it then. User settings arrive later through a
        /// callback; CreateNewContentSpace, and LoadContentSpace on the master client, read them
        /// and throw if they have not arrived yet.
        /// </summary>
        private void Awake()
        {
            _latestContentSpace = this;
            CreateManagers();
            
            OnCreated?.Invoke(this);
            
            SynergyStateManager.WaitForSingleton<SynergyBackendUserSettings>(this, () =>
            {
               _userSettings = SynergyStateManager.GetSingleton<SynergyBackendUserSettings>(false);
            });
        }

        /// <summary>
        /// The static reference is cleared only when it still points here, so destroying an older
        /// space does not clear a newer one.
        /// </summary>
        private void OnDestroy()
        {
            if (_latestContentSpace == this)
            {
                _latestContentSpace = null;
            }

            OnDestroyed?.Invoke(this);
        }

        /// <summary>
        /// Add separate managers and keep track of them in a generic dictionary for custom logic
        /// </summary>
        private void CreateManagers()
        {
            // A type that is already present on the GameObject is skipped and not recorded, so
            // GetManager returns null for it.
            _managers = new Dictionary<Type, Component>();

            foreach (var contentSystemModule in ManagersToAdd)
            {
                if (gameObject.GetComponent(contentSystemModule) == null)
                {
                    var managerComponent = gameObject.AddComponent(contentSystemModule);
                    if (managerComponent != null)
                        _managers.Add(contentSystemModule, managerComponent);
                }
            }
        }

        /// <summary>
        /// Returns null for any type not added by CreateManagers.
        /// </summary>
        public T GetManager<T>() where T : Component
        {
            if (_managers.ContainsKey(typeof(T)))
            {
                return _managers[typeof(T)] as T;
            }

            return null;
        }

        public ContentSpaceSetup GetLoadedSetup()
        {
            return _loadedSetup;
        }

        /// <summary>
        /// Rebuilds the setup from current state and stores it as the loaded setup, which later
        /// orphan and scenario calls then edit. Viewers marked deleted are left out.
        /// _defaultSpawnLocation must already be set by CreateNewContentSpace or LoadContentSpace,
        /// or reading its transform throws. Scenarios and orphaned files are the same list objects
        /// as in the previous loaded setup.
        /// </summary>
        public ContentSpaceSetup GetContentSpaceSetup()
        {
            SetupHierarchy();
            FillOutViewerDict();
            // The empty list is used only when nothing was loaded; a loaded setup whose
            // OrphanedFiles is null passes null on.
            List<BackendFileInfo> orphanedFiles = new List<BackendFileInfo>();
            if (_loadedSetup != null)
            {
                orphanedFiles = _loadedSetup.OrphanedFiles;
            }
            ContentSpaceSetup contentSpaceSetup = new ContentSpaceSetup();
            contentSpaceSetup = new ContentSpaceSetup()
            {
                Title = Title,
                Description = _description,
                thumbnail = Thumbnail,
                Panoramathumbnail = PanoramaThumbnail,
                Image = _image,
                DefaultSpawnPosition = _defaultSpawnLocation.transform.position,
                DefaultSpawnOrientation = _defaultSpawnLocation.transform.eulerAngles,
                EnvironmentViewers = GetEnvironmentViewerSetups(),
                PermanentContentViewers = GetContentViewerSetups(_permanentViewers),
                Scenarios = GetScenarioSpaceSetups(),
                ActiveScenario = _activeScenario,
                AnchorSystemVersion = _anchorSystemVersion,
                WorldAnchorId = _worldAnchorId,
                MasterAnchorIdentifier = _masterAnchorIdentifier,
                IsQuickAR = _isQuickAR,
                IsLargeScaleAR = _isLargeScaleAR,
                OrphanedFiles = orphanedFiles,
                UseInches =  _usingInches,
                ARSpace = IsARSpace,
                QrSpace = IsQrSpace,
                QrCodeType = QrCodeType
            };
            _loadedSetup = contentSpaceSetup;
            return _loadedSetup;
        }

        /// <summary>
        /// Builds both dictionaries only once; later calls keep the first transforms and lists even
        /// though SetupHierarchy looks up the parents again.
        /// </summary>
        private void FillOutViewerDict()
        {
            if (_viewerParentDict != null)
                return;
            _viewerParentDict = new Dictionary<ViewerCategory, Transform>()
            {
                {ViewerCategory.Environment, _environmentViewerParent.transform},
                {ViewerCategory.Permanent, _permanentContentViewerParent.transform},
                {ViewerCategory.Scenario, _scenarioSpaceParent.transform}
            };

            _viewerCollectionDict = new Dictionary<ViewerCategory, List<IContentViewer>>
            {
                {ViewerCategory.Environment, _environmentViewers},
                {ViewerCategory.Permanent, _permanentViewers},
                {ViewerCategory.Scenario, _scenarioViewers}
            };
        }

        public Vector3 GetStartPosition()
        {
            return _defaultSpawnLocation.position;
        }

        public Vector3 GetStartOrientation()
        {
            return _defaultSpawnLocation.eulerAngles;
        }

        public Vector3 GetMasterAnchorPosition()
        {
            return MasterPositionWorldMap.position;
        }

        public Vector3 GetMasterAnchorOrientation()
        {
            return MasterPositionWorldMap.eulerAngles;
        }

        /// <summary>
        /// Uses hierarchy order under the permanent parent, not the order of the viewer list;
        /// returns null when that parent has no children.
        /// </summary>
        public Transform GetFirstContent()
        {
            if (_permanentContentViewerParent.transform.childCount > 0)
                return _permanentContentViewerParent.transform.GetChild(0);
            return null;
        }

        public string GetName()
        {
            return Title;
        }

        public bool Is360Tour()
        {
            return false;
        }

        public string Description
        {
            get => _description;
            set => _description = value;
        }

        public bool IsAbandoned => _abandoned;

        /// <summary>
        /// The master client needs MasterAnchorIdentifier, and every other client needs
        /// WorldAnchorId; the Photon master flag decides which is checked.
        /// </summary>
        public bool HasEnoughDataForQuickARSpace
        {
            get
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    if (string.IsNullOrEmpty(MasterAnchorIdentifier))
                        return false;
                }
                else
                {
                    if (string.IsNullOrEmpty(WorldAnchorId))
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Spawns one viewer at a world pose. The category comes from the setup flags, and
        /// environment wins over scenario step. Scenario steps go through the spawner's scenario
        /// path and ignore parentViewerId. Other viewers go under the viewer with parentViewerId,
        /// which must already exist, or else under the category parent. Only viewers without a
        /// parent id join a category list, so nested viewers are not tracked here.
        /// </summary>
        public ContentResult IntroduceNewContentViewerWorldPos(ContentViewerSetup viewerSetup, Vector3 position, Quaternion rotation, string parentViewerId, string contentViewerId)
        {
            var loadManager = ContentSpaceManager.Instance;
            var viewerSpawner = loadManager.GetContentViewerSpawner();
            ContentResult contentResult;
            ViewerCategory category = GetCategoryFromContentViewerSetup(viewerSetup);

            if (viewerSetup.ScenarioStep)
            {
                contentResult = viewerSpawner.SpawnScenarioStep(viewerSetup, position, rotation, this, contentViewerId);
            }
            else
            {
                Transform parentTransform;
                if (!String.IsNullOrEmpty(parentViewerId))
                {
                    var parentObject = ContentViewerUniqueIdManager.GetGameObjectImmediately(parentViewerId);
                    // An unknown parent id returns null rather than a failed ContentResult, so
                    // callers must handle both.
                    if (parentObject == null)
                        return null;
                    parentTransform = parentObject.transform;
                }
                else
                {
                    parentTransform = GetViewerParent(category);
                }
                contentResult = viewerSpawner.SpawnContentViewerWorldPosition(viewerSetup, parentTransform, this, position, rotation, contentViewerId);
            }

            // A null result, or one that was not spawned, is returned unchanged and nothing is
            // tracked.
            if (contentResult?.WasSpawned != true) { return contentResult; }

            var contentViewer = contentResult.SpawnedObject.GetComponent<IContentViewer>();


            if (String.IsNullOrEmpty(parentViewerId))
            {
                // AddContentViewer ignores a null, so a spawned object without an IContentViewer
                // component is simply not tracked.
                AddContentViewer(contentViewer, category);
            }

            // Environment models get a unit scale and the exact pose passed in, and stay inactive
            // when the manager is set not to load the space's model.
            if (viewerSetup.EnvironmentViewer)
            {
                var go = contentResult.SpawnedObject;
                go.transform.localScale = Vector3.one;
                go.transform.position = position;
                go.transform.rotation = rotation;
                if (!loadManager.LoadContentSpaceModel)
                {
                    go.SetActive(false);
                }
            }

            return contentResult;
        }

        /// <summary>
        /// Records a model viewer for the file without spawning it; it only shows up in saved
        /// setups. Entries are added here and never removed in this class, so every later save
        /// includes them.
        /// </summary>
        public void AddEnvironmentViewerToSetup(BackendFileInfo fileInfo, Vector3 pos, Vector3 rot)
        {
            var setup = new ContentSetup
            {
                ContentType = ContentType.FileIndex,
                File = fileInfo
            };
            var contentViewerSetup = new ModelViewerSetup()
            {
                ContentSetups = new List<ContentSetup>()
                {
                    setup
                },
                EventToggle = false,
                Position = pos,
                Rotation = rot
            };

            _addedEnvironmentViewers.Add(contentViewerSetup);
        }

        /// <summary>
        /// A null object is not tracked, but the priority is still recomputed.
        /// </summary>
        public void StartingLoadingEnvironmentViewer(GameObject viewerGo)
        {
            if (viewerGo != null)
                _loadingEnvironmentViewers.Add(viewerGo);
            UpdateLoadPriority();
        }

        /// <summary>
        /// Whatever the outcome, the object is taken out of the loading list and placed under the
        /// environment parent. On success, the manager hears that the environment is loaded once
        /// the last pending viewer finishes, and the priority is recomputed. On failure, the whole
        /// space load is abandoned. viewerGo must not be null.
        /// </summary>
        internal void FinishedLoadingEnvironmentViewer(GameObject viewerGo, bool success, SynergyHttpError error = null)
        {
            if (_loadingEnvironmentViewers.Contains(viewerGo))
                _loadingEnvironmentViewers.Remove(viewerGo);
            viewerGo.transform.SetParent(_viewerParentDict[ViewerCategory.Environment]);

            if (success)
            {
                if (_loadingEnvironmentViewers.Count == 0)
                {
                    ContentSpaceManager.Instance.ReportEnvironmentLoaded();
                }

                UpdateLoadPriority();

                return;
            }

            AbandonLoad(error);
        }

        /// <summary>
        /// Marks the space as loading, then turns the rotation, which is given relative to the
        /// environment parent, into a world rotation. For example, with the parent turned 90° about
        /// Y and an identity localRotation, the viewer spawns turned 90°. The position is used as a
        /// world position unchanged.
        /// </summary>
        public void LoadEnvironmentViewer(BackendFileInfo fileInfo, Vector3 pos, Quaternion localRotation)
        {
            var cm = ContentSpaceManager.Instance;
            cm.State.LoadState.Set(ContentSpaceManagerState.SpaceLoadState.Loading, false);
            Quaternion rot = GetViewerParent(ViewerCategory.Environment).rotation * localRotation;
            var viewerSetup = ContentViewerSetup.WrapBackendFileInfo(fileInfo);
            viewerSetup.EnvironmentViewer = true;

            IntroduceNewContentViewerWorldPos(viewerSetup, pos, rot, null, null);
        }

        /// <summary>
        /// Each viewer not marked deleted writes a fresh setup from its current input fields, in
        /// list order.
        /// </summary>
        private List<ContentViewerSetup> GetContentViewerSetups(List<IContentViewer> viewers)
        {
            var setups = new List<ContentViewerSetup>();
            foreach (var environmentViewer in viewers)
            {
                if (!environmentViewer.MarkedDeleted)
                {
                    setups.Add(environmentViewer.GenerateSetupBasedOnInputFields());
                }
            }

            return setups;
        }

        /// <summary>
        /// Returns the loaded setup's own list, so changes made through the result change the
        /// loaded setup.
        /// </summary>
        private List<ScenarioSpaceSetup> GetScenarioSpaceSetups()
        {
            if (_loadedSetup == null)
            {
                return new List<ScenarioSpaceSetup>();
            }
            return _loadedSetup.Scenarios;
        }

        /// <summary>
        /// Live viewers come first, followed by the setups recorded by AddEnvironmentViewerToSetup.
        /// </summary>
        private List<ContentViewerSetup> GetEnvironmentViewerSetups()
        {
            var setups = GetContentViewerSetups(_environmentViewers);

            setups.AddRange(_addedEnvironmentViewers);

            return setups;
        }


        public Transform GetViewerParent(ViewerCategory category)
        {
            return _viewerParentDict[category];
        }

        /// <summary>
        /// Returns the first category whose parent contains trans. Unity's IsChildOf also matches
        /// the parent transform itself and deep children. When none matches, defaultValue is
        /// returned.
        /// </summary>
        public ViewerCategory GetViewerCategory(Transform trans, ViewerCategory defaultValue = ViewerCategory.Permanent)
        {
            foreach (var parentDictKV in _viewerParentDict)
            {
                if (trans.IsChildOf(parentDictKV.Value))
                {
                    return parentDictKV.Key;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Builds the hierarchy and dictionaries first, because every later viewer call depends on
        /// them.
        /// </summary>
        public void CreateNewContentSpace(string title, Transform defaultSpawn)
        {
            SetupHierarchy();
            FillOutViewerDict();
            Title = title;
            if (defaultSpawn != null)
                _defaultSpawnLocation = defaultSpawn;
            else
                _defaultSpawnLocation = transform;
            // Reads user settings that Awake fetches through a callback; calling this before they
            // arrive throws.
            UsingInches = _userSettings.UseInchesForMeasurements;
        }

        /// <summary>
        /// Order matters here: the hierarchy and dictionaries are built before any viewer spawns.
        /// </summary>
        public async Task LoadContentSpace(ContentSpaceSetup contentSpaceSetup)
        {
            Debug.Log("Load content space");
            SetupHierarchy();
            FillOutViewerDict();
            _loadedSetup = contentSpaceSetup;
            Title = contentSpaceSetup.Title;
            _description = contentSpaceSetup.Description;
            _image = contentSpaceSetup.Image;
            _worldAnchorId = contentSpaceSetup.WorldAnchorId;
            _masterAnchorIdentifier = contentSpaceSetup.MasterAnchorIdentifier;
            _anchorSystemVersion = contentSpaceSetup.AnchorSystemVersion;
            // The default spawn location is the space's own transform, so the next two lines move
            // and turn the whole space root and all its viewers.
            _defaultSpawnLocation = transform;
            _defaultSpawnLocation.position = contentSpaceSetup.DefaultSpawnPosition;
            _defaultSpawnLocation.eulerAngles = contentSpaceSetup.DefaultSpawnOrientation;
            _isQuickAR = contentSpaceSetup.IsQuickAR;
            _isLargeScaleAR = contentSpaceSetup.IsLargeScaleAR;
            IsARSpace = contentSpaceSetup.ARSpace;
            IsQrSpace = contentSpaceSetup.QrSpace;
            QrCodeType = contentSpaceSetup.QrCodeType;
            // The saved unit is applied first; on the master client it is then replaced by that
            // user's own setting, and the manager hears both values.
            UsingInches = contentSpaceSetup.UseInches;
            if (PhotonNetwork.IsMasterClient)
            {
                UsingInches = _userSettings.UseInchesForMeasurements;
            }
            await SpawnRelevantStartupViewers(contentSpaceSetup);
        }

        /// <summary>
        /// Builds a new list on each call, leaving out viewers marked deleted.
        /// </summary>
        public List<IContentViewer> GetActivePermanentViewers()
        {
            var validPermanentViewers = new List<IContentViewer>();
            foreach (var viewer in _permanentViewers)
            {
                if (!viewer.MarkedDeleted)
                {
                    validPermanentViewers.Add(viewer);
                }
            }

            return validPermanentViewers;
        }

        public List<IContentViewer> GetActiveEnvironmentViewers()
        {
            var validEnvironmentViewers = new List<IContentViewer>();
            foreach (var viewer in _environmentViewers)
            {
                if (!viewer.MarkedDeleted)
                {
                    validEnvironmentViewers.Add(viewer);
                }
            }

            return validEnvironmentViewers;
        }

        /// <summary>
        /// Unlike GetActiveEnvironmentViewers, this keeps deleted-marked viewers and drops any that
        /// are not ViewerRoot instances.
        /// </summary>
        public List<GameObject> GetEnvironmentList()
        {
            var v = new List<GameObject>();
            foreach (IContentViewer environmentViewer in _environmentViewers)
            {
                if (environmentViewer is ViewerRoot viewerRoot)
                {
                    v.Add(viewerRoot.gameObject);
                }
            }

            return v;
        }

        /// <summary>
        /// A measurement viewer matches when the file id of its first content setup equals
        /// handleId; viewers marked deleted are skipped, and null is returned when nothing matches.
        /// </summary>
        public GameObject GetMeasurementHandle(string handleId)
        {
            GameObject gameObjectToReturn = null;
            foreach (IContentViewer iContentViewer in _permanentViewers)
            {
                if (!iContentViewer.MarkedDeleted && iContentViewer.GetContentType() == ContentType.Measurement)
                {
                    var contentSetups = iContentViewer.GetContentSetups();
                    if (contentSetups.FirstOrDefault()?.File.id == handleId)
                    {
                        gameObjectToReturn = iContentViewer.GetTransform().gameObject;
                        break;
                    }
                }
            }
            return gameObjectToReturn;
        }

        /// <summary>
        /// Gives one pointer per saved scenario, in saved order; returns an empty list when nothing
        /// is loaded.
        /// </summary>
        public List<BackendFileInfo> GetScenarioFiles()
        {
            if (_loadedSetup == null)
                return new List<BackendFileInfo>();
            var scenarios = _loadedSetup.Scenarios;
            List<BackendFileInfo> filesList = new List<BackendFileInfo>();
            foreach (var scenario in scenarios)
            {
                filesList.Add(scenario.ScenarioPointer);
            }
            return filesList;
        }

        /// <summary>
        /// The chosen file arrives later through OnImageFileSelected.
        /// </summary>
        public void SelectImage()
        {
            ContentSpaceManager.Instance.OpenAdvancedFileBrowser(OnImageFileSelected, ContentType.Image, null, true);
        }

        /// <summary>
        /// GetContentSpaceSetup saves this id as the active scenario, and on load the master client
        /// spawns and plays it.
        /// </summary>
        public void SetActiveScenario(string activeScenario)
        {
            _activeScenario = activeScenario;
        }

        public void SetScenarioStep(int activeStep)
        {
            _activeScenarioStep = activeStep;
        }

        /// <summary>
        /// The bool argument is not read; the content type is detected from the chosen file.
        /// </summary>
        private void OnImageFileSelected(bool b, BackendFileInfo info)
        {
            var setup = new ContentSetup();
            setup.File = info;
            setup.DetectContentType();
            _image = setup;
        }

        /// <summary>
        /// Hands every permanent content setup to the loader up front, then spawns all environment
        /// viewers before any permanent viewer. The active scenario starts only on the master
        /// client and only with a non-empty id. Afterwards, all environments but one are hidden.
        /// Missing environment content is spawned locally only for quick AR and large scale AR
        /// spaces.
        /// </summary>
        private async Task SpawnRelevantStartupViewers(ContentSpaceSetup contentSpaceSetup)
        {
            var spawnLocalIfMissing = contentSpaceSetup.IsQuickAR || contentSpaceSetup.IsLargeScaleAR;
            var permanentContentSetups = new List<ContentSetup>();
            foreach (var viewerSetup in contentSpaceSetup.PermanentContentViewers)
            {
                permanentContentSetups.AddRange(viewerSetup.ContentSetups);
            }
            ContentSpaceManager.Instance.Loader.PreBookContent(permanentContentSetups, null);
            await SpawnContentViewers(contentSpaceSetup.EnvironmentViewers, ViewerCategory.Environment, spawnLocalIfMissing);
            await SpawnContentViewers(contentSpaceSetup.PermanentContentViewers, ViewerCategory.Permanent);

            if (!string.IsNullOrEmpty(contentSpaceSetup.ActiveScenario) && PhotonNetwork.IsMasterClient)
            {
                SpawnScenarioOnStartup(contentSpaceSetup);
            }

            OnlyShowOneEnvironment();
        }

        private void SpawnScenarioOnStartup(ContentSpaceSetup contentSpaceSetup)
        {
            // Once the scenario viewers are registered, the scenario manager starts playing it. No
            // error callback is passed, so a failed load never starts playback.
            LoadScenario(contentSpaceSetup.ActiveScenario, () =>
            {

                ContentSpaceManager.Instance.GetScenarioManager().StartPlayActiveScenario(true, null);
            }, null);
        }

        /// <summary>
        /// Spawns each setup under its category parent and tracks it. The category overwrites the
        /// setup's environment and scenario flags. A failure in one setup is logged and the loop
        /// goes on, so one bad viewer does not stop the others from loading.
        /// </summary>
        private async Task SpawnContentViewers(IEnumerable<ContentViewerSetup> contentViewerSetups, ViewerCategory category, bool spawnLocalIfMissing = false)
        {
            var spawner = ContentSpaceManager.Instance.GetContentViewerSpawner();
            if (category == ViewerCategory.Environment)
            {
                // Each environment batch starts with an empty loading list, so counts left from an
                // earlier load do not hold back the loaded report.
                _loadingEnvironmentViewers.Clear();
            }

            //Need to spawn procedures first, for they may have dependancies on the others.
            if (category == ViewerCategory.Permanent)
            {
                // The sort puts procedure viewers first. OrderByDescending is stable, so all other
                // viewers keep their saved order. A setup with no content setups is not treated as
                // a procedure.
                contentViewerSetups =
                    contentViewerSetups.OrderByDescending(
                    c => c.ContentSetups.FirstOrDefault()?.ContentType == ContentType.Procedure);
            }
            foreach (var setup in contentViewerSetups)
            {
                try
                {
                    setup.MigrateDrawings();
                    setup.EnvironmentViewer = category == ViewerCategory.Environment;
                    setup.ScenarioStep = category == ViewerCategory.Scenario;
                    // If the spawner returns null, this throws; the exception is caught below and
                    // that setup is skipped.
                    var viewerComponent = spawner.SpawnContentViewerFromSetup(setup,_viewerParentDict[category], this, spawnLocalIfMissing).GetComponent<IContentViewer>();
                    AddContentViewer(viewerComponent, category);

                    // Only with environment debug visuals on: a debug sphere is set up for each
                    // environment viewer.
                    if (ContentSpaceManager.Instance._environmentDebugVisuals && category == ViewerCategory.Environment)
                        Instantiate(ContentSpaceManager.Instance._envDebugObject).GetComponent<EnvDebugSphere>().
                            SetupEnvDebug(viewerComponent.GetTransform());

                    // Hands control back between viewers so that spawning is spread out rather
                    // than done in one block. It is skipped when the setup throws.
                    await Task.Yield();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// Loading runs at high priority while any environment viewer is still pending, and at low
        /// priority once the list is empty.
        /// </summary>
        public void UpdateLoadPriority()
        {
            //If there are still unknown environment viewers expected to load, we will prioritize this.
            if (_loadingEnvironmentViewers.Count == 0)
            {
                ContentSpaceManager.Instance.Loader.SetMinimumPriority(OperationPriority.Low);
            }
            else
            {
                ContentSpaceManager.Instance.Loader.SetMinimumPriority(OperationPriority.High);
            }
        }

        public void AbandonLoad(SynergyHttpError reason)
        {
            ContentSpaceManager.Instance.AbandonLoad(reason);
        }

        public void LoadScenario(BackendFileInfo scenario, Action onDone, Action<SynergyHttpError> onError = null)
        {
            LoadScenario(scenario.id, onDone, onError);
        }

        /// <summary>
        /// An empty id returns without calling onDone or onError. An id that matches no saved
        /// scenario, or no loaded setup at all, makes First throw InvalidOperationException, and
        /// onError is not called for it.
        /// </summary>
        public void LoadScenario(string id, Action onDone, Action<SynergyHttpError> onError = null)
        {
            Debug.Log("Looking for scenario " + id + " in scenarioSetups");
                if (string.IsNullOrEmpty(id))
            {
                return;
            }
            
            var sceneInfo = GetScenarioSpaceSetups().First(t => t.ScenarioPointer.id == id);
            LoadScenario(sceneInfo, onDone, onError);
        }

        /// <summary>
        /// The spawner builds the viewers under the scenario parent; they are added to the scenario
        /// list before onDone runs.
        /// </summary>
        public void ImportScenario(ContentScenarioSetup scenario, Action onDone)
        {
            ContentSpaceManager.Instance.GetContentViewerSpawner()
                               .ImportScenario(scenario, GetViewerParent(ViewerCategory.Scenario), this,
                                   scenarioViewers =>
                                   {
                                       AddContentViewers(scenarioViewers, ViewerCategory.Scenario);
                                       onDone?.Invoke();
                                   });
        }
        /// <summary>
        /// Same flow as ImportScenario, but the spawner is also given the scenario's space setup.
        /// </summary>
        public void CloneScenario(ContentScenarioSetup scenario, ScenarioSpaceSetup spaceSetup, Action onDone)
        {
            ContentSpaceManager.Instance.GetContentViewerSpawner()
                               .CloneScenario(scenario, spaceSetup, GetViewerParent(ViewerCategory.Scenario), this,
                                   scenarioViewers =>
                                   {
                                       AddContentViewers(scenarioViewers, ViewerCategory.Scenario);
                                       onDone?.Invoke();
                                   });
        }

        /// <summary>
        /// onDone runs only after the spawned viewers are in the scenario list; onError goes
        /// straight to the spawner.
        /// </summary>
        public void LoadScenario(ScenarioSpaceSetup scenario, Action onDone, Action<SynergyHttpError> onError = null)
        {
            ContentSpaceManager.Instance.GetContentViewerSpawner()
                               .SpawnScenario(scenario, GetViewerParent(ViewerCategory.Scenario), this,
                                   scenarioViewers =>
                                   {
                                       AddContentViewers(scenarioViewers, ViewerCategory.Scenario);
                                       onDone?.Invoke();
                                   }, onError);
        }

        public void DestroyAnchorWorldMap()
        {
        }

        #region Getters

        /// <summary>
        /// The getters return the live lists, including viewers marked deleted, so changing a
        /// returned list changes this space's own state.
        /// </summary>
        public List<IContentViewer> GetEnvironmentViewers()
        {
            return _environmentViewers;
        }

        public List<IContentViewer> GetPermanentViewers()
        {
            return _permanentViewers;
        }

        public List<IContentViewer> GetScenarioViewers()
        {
            return _scenarioViewers;
        }

        #endregion

        #region SETUP

        /// <summary>
        /// Finds each parent below this object, or creates it when none is found.
        /// </summary>
        private void SetupHierarchy()
        {
            _environmentViewerParent = GetContentParent<EnvironmentViewersParent>();
            _permanentContentViewerParent = GetContentParent<PermanentViewersParent>();
            _scenarioSpaceParent = GetContentParent<ScenarioSpaceParent>();
        }

        /// <summary>
        /// Keeps only the first ViewerRoot environment in list order, which is spawn order, active.
        /// For example, with three environments the second and third are deactivated.
        /// </summary>
        private void OnlyShowOneEnvironment()
        {
            var list = GetEnvironmentList();
            if (list == null || list.Count == 0) return;
            for (int i = 1; i < list.Count; i++)
            {
                list[i].SetActive(false);
            }
        }

        /// <summary>
        /// Unity's GetComponentInChildren also checks this object itself, and by default skips
        /// inactive objects, so an inactive parent leads to a new one being created. A new parent
        /// is named after the type and placed under this transform. Any exception is logged and
        /// null is returned.
        /// </summary>
        private T GetContentParent<T>() where T : Component
        {
            T go = null;

            try
            {
                go = GetComponentInChildren<T>();
                if (go == null)
                {
                    go = new GameObject(typeof(T).Name).AddComponent<T>();
                    go.transform.parent = transform;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            return go;
        }

        #endregion

        /// <summary>
        /// Builds a setup first when none exists, which needs the default spawn location set. A
        /// scenario whose pointer id is already listed is not added again. The change stays in the
        /// loaded setup and goes into the next saved setup.
        /// </summary>
        public void AddScenarioReference(ContentScenarioViewer scenario)
        {
            if (_loadedSetup == null)
            {
                _loadedSetup = GetContentSpaceSetup();
            }
            if (!_loadedSetup.Scenarios.Any(t => t.ScenarioPointer.id == scenario.GetScenarioSpaceSetup().ScenarioPointer.id))
            {
                _loadedSetup.Scenarios.Add(scenario.GetScenarioSpaceSetup());
            }
        }

        /// <summary>
        /// Removes only the first scenario whose pointer id matches; an unknown id changes nothing.
        /// </summary>
        public void RemoveScenarioReference(string scenarioId)
        {
            if (_loadedSetup == null)
            {
                _loadedSetup = GetContentSpaceSetup();
            }
            if (_loadedSetup.Scenarios.Any(t => t.ScenarioPointer.id == scenarioId))
            {
                var scenarioToRemove = _loadedSetup.Scenarios.First(t => t.ScenarioPointer.id == scenarioId);
                _loadedSetup.Scenarios.Remove(scenarioToRemove);
            }
        }

        /// <summary>
        /// Static entry point that forwards to the most recently created space; with none, the
        /// bounds are dropped and a warning is logged.
        /// </summary>
        internal static void SetContentBounds(Bounds bounds)
        {
            if (_latestContentSpace != null)
            {
                _latestContentSpace.DoSetContentBounds(bounds);
            }
            else
            {
                Debug.LogWarning("Cannot set contentbounds on not yet loaded contentspace");
            }
        }

        /// <summary>
        /// Stores the bounds, then asks every permanent and scenario viewer to check itself against
        /// them; environment viewers are not checked.
        /// </summary>
        internal void DoSetContentBounds(Bounds bounds)
        {
            _contentSizeBounds = bounds;
            _contentSizeBoundsSet = true;
            ValidateLoadedViewers(_permanentViewers);
            ValidateLoadedViewers(_scenarioViewers);
        }

        private void ValidateLoadedViewers(List<IContentViewer> viewers)
        {
            for (int i = 0; i < viewers.Count; i++)
            {
                IContentViewer destroyedContentViewer = viewers[i];
                // Null entries in the list are skipped.
                if (destroyedContentViewer == null) continue;
                destroyedContentViewer.ValidateAgainstEnvironment();
            }
        }

        /// <summary>
        /// Returns false with default bounds when there is no space or no bounds have been set yet;
        /// otherwise it gives the latest space's bounds.
        /// </summary>
        public static bool GetContentBounds(out Bounds roomBounds)
        {
            roomBounds = default;
            if (_latestContentSpace != null)
            {
                roomBounds = _latestContentSpace._contentSizeBounds;
                return _latestContentSpace._contentSizeBoundsSet;
            }

            return false;
        }

        /// <summary>
        /// Used on import when the source couldn't be located, to ensure that the imported
        /// object is not bigger than the room it's loaded in
        /// </summary>
        public static bool CanModelFitInRoom(Bounds modelBounds, Bounds roomBounds, out string tooBigMesssage)
        {
            tooBigMesssage = null;
            // Sizes are compared axis by axis, and only turns of 0° or 90° about the vertical axis
            // are tried. Example: a model of 4 x 2 x 1 in a room of 2 x 3 x 5. The height check
            // passes because 2 ≤ 3. Unturned, 4 > 2 fails, but turned, 4 ≤ 5 and 1 ≤ 2 both fit,
            // so it returns true.
            var model = modelBounds.size;
            var room = roomBounds.size;
            // Vertical range is determined by height only
            if (model.y > room.y)
            {
                tooBigMesssage = "Model dimensions " + NiceSize(model) + " too big for room. (Max " + NiceSize(room) + ")";
                return false;
            }
            // Is it too big horizontally in any rotation?
            if ((model.x > room.x || model.z > room.z) &&
                (model.x > room.z || model.z > room.x))
            {
                // Reached only when both the unturned and the 90° turned footprint are too big.
                tooBigMesssage = "Model dimensions " + NiceSize(model) + " too big for room. (Max " + NiceSize(room) + ")";
                return false;
            }

            return true;
        }

        /// <summary>
        /// One decimal per axis, formatted with the current culture; for example, (4, 2, 1) gives
        /// "4.0 x 2.0 x 1.0 m".
        /// </summary>
        private static string NiceSize(Vector3 v)
        {
            return $"{v.x:f1} x {v.y:f1} x {v.z:f1} m";
        }

        /// <summary>
        /// A null list is ignored. Null viewers, and viewers already in the category, are neither
        /// added again nor announced. The destroyed listener is then subscribed for every element
        /// of the list.
        /// </summary>
        public void AddContentViewers(List<IContentViewer> contentViewersList, ViewerCategory viewerCategory)
        {
            if (contentViewersList == null)
                return;

            var iContentViewers = _viewerCollectionDict[viewerCategory];

            foreach (IContentViewer iCV in contentViewersList)
            {
                if (iCV != null && !iContentViewers.Contains(iCV))
                {
                    iContentViewers.Add(iCV);
                    OnContentViewerAdded?.Invoke(iCV, viewerCategory);
                }
            }
            SetOnViewerDestroyedListener(contentViewersList);
        }

        /// <summary>
        /// With respawn set, the viewer is added and announced even when already listed, so the
        /// list may hold it twice. The destroyed listener is subscribed again on every call.
        /// </summary>
        public void AddContentViewer(IContentViewer iContentViewer, ViewerCategory viewerCategory, bool respawn = false)
        {
            if (iContentViewer == null)
                return;

            var iContentViewers = _viewerCollectionDict[viewerCategory];

            if (respawn || !iContentViewers.Contains(iContentViewer))
            {
                iContentViewers.Add(iContentViewer);
                OnContentViewerAdded?.Invoke(iContentViewer, viewerCategory);
            }

            SetOnViewerDestroyedListener(iContentViewer);
        }

        /// <summary>
        /// Environment is checked before scenario step, so a setup with both flags counts as
        /// environment.
        /// </summary>
        private ViewerCategory GetCategoryFromContentViewerSetup(ContentViewerSetup contentViewerSetup)
        {
            if (contentViewerSetup.EnvironmentViewer)
            {
                return ViewerCategory.Environment;
            }

            if (contentViewerSetup.ScenarioStep)
            {
                return ViewerCategory.Scenario;
            }

            return ViewerCategory.Permanent;
        }

        private void SetOnViewerDestroyedListener(List<IContentViewer> iContentViewersList)
        {
            foreach (var iContentViewer in iContentViewersList)
            {
                iContentViewer.OnDestroyed += IContentViewer_OnDestroyed;
            }
        }

        private void SetOnViewerDestroyedListener(IContentViewer iContentViewer)
        {
            iContentViewer.OnDestroyed += IContentViewer_OnDestroyed;
        }

        /// <summary>
        /// Takes the viewer out of every category list (List.Remove drops only the first occurrence
        /// in each), then passes the event on.
        /// </summary>
        private void IContentViewer_OnDestroyed(IContentViewer iContentViewer)
        {
            foreach (KeyValuePair<ViewerCategory, List<IContentViewer>> keyValuePair in _viewerCollectionDict)
            {
                keyValuePair.Value.Remove(iContentViewer);
            }

            OnContentViewerDestroyed?.Invoke(iContentViewer);
        }

        /// <summary>
        /// Skips drawings with no points, and drawings equal to one already handled, then
        /// serializes each one left; a failure is logged per drawing and the loop goes on.
        /// </summary>
        [Obsolete("Deprecated. Old system for saving drawings")]
        private void SaveDrawings()
        {
            var cachedDrawings = new List<DrawingItem>();
            foreach (DrawingItem drawing in DrawingCollection.Drawings)
            {
                if (drawing.AccumulatedPoints == null || drawing.AccumulatedPoints.Count == 0)
                {
                    continue;
                }

                var shouldSkip = false;
                foreach (DrawingItem alreadySaved in cachedDrawings)
                {
                    if (drawing.Equals(alreadySaved))
                    {
                        shouldSkip = true;
                        break;
                    }
                }

                if (shouldSkip)
                {
                    Debug.Log("Skipped drawing cause it is similar to another drawing");
                    continue;
                }

                cachedDrawings.Add(drawing);
                try
                {
                    drawing.SerializeUp();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public void SetAbandoned()
        {
            _abandoned = true;
        }

        private Transform GetMasterAnchor()
        {
            return MasterPositionWorldMap;
        }

        /// <summary>
        /// Turns a world pose into the master anchor's local frame. Example: with the anchor at (1,
        /// 0, 0), no rotation and unit scale, the world point (3, 0, 0) becomes (2, 0, 0).
        /// InverseTransformPoint also undoes the anchor's scale, and the rotation is the anchor
        /// rotation's inverse times the world rotation.
        /// </summary>
        public void TransformToMasterAnchor(
            Vector3 worldPosition,
            Quaternion worldRotation,
            out Vector3 relativePosition,
            out Quaternion relativeRotation)
        {
            var masterTransform = GetMasterAnchor();
            relativePosition = masterTransform.InverseTransformPoint(worldPosition);
            relativeRotation = Quaternion.Inverse(masterTransform.rotation) * worldRotation;
        }

        public void NotifyWorldMapChanges(Transform worldMapCenter)
        {
        }

    }
}
