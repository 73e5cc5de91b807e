using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.Math;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Keeps an id-to-viewer lookup and queues callbacks for viewers that have not spawned yet, so
    /// callers can wait on an id before its viewer exists.
    /// </summary>
    public class ContentViewerSpawner : MonoBehaviour
    {
        /// <summary>
        /// Keyed by IContentViewer.UniqueID. An entry is dropped when its viewer raises
        /// OnDestroyed.
        /// </summary>
        private readonly Dictionary<string, (GameObject, IContentViewer)> _viewerLookup =
            new Dictionary<string, (GameObject, IContentViewer)>();

        /// <summary>
        /// Callbacks wait here until RegisterViewer sees a viewer with the matching id. They then
        /// run once and the list is removed.
        /// </summary>
        private readonly Dictionary<string, List<Action<(GameObject, IContentViewer)>>> _onSpawnCallbackLookup =
            new Dictionary<string, List<Action<(GameObject, IContentViewer)>>>();

        #region Prefabs
        [Header("Prefabs")]
        [SerializeField] private GameObject _generalViewerPrefab;
        [SerializeField] private GameObject _simpleViewerRootPrefab;
        [Header("Viewer Prefabs")]
        [SerializeField] private GameObject _drawingViewerPrefab;
        [SerializeField] private GameObject _animationViewerPrefab;
        [SerializeField] private GameObject _scenarioViewer;
        [Header("Scenario Spawner")]
        [SerializeField] private BelvoTo.ContentSystem.Scenarios.ContentScenarioManager _scenarioManager;
        [SerializeField] private ContentSystemManager _contentSystemManager;
        [Header("Viewer UI Prefabs")]
        public GameObject UiRootPrefab;
        public GameObject GeneralViewerUI;
        public GameObject ErrorUiPrefab;
        public GameObject NotSupportedUiPrefab;
        public GameObject Ui2DBackgroundPrefab;
        public GameObject UiLoadingIndicatorPrefab;
        public GameObject InfoPanelUiPrefab;
        public GameObject ModelLayerUiPrefab;
        public List<GameObject> UiObjectPrefabs;

        #endregion
        #region Settings
        [Header("Options")]
        [SerializeField] private ContentSystemStaticSettngs.RenderPipeline _renderPipeline;
        #endregion

        private DestroyContentViewerAction _destroyContentViewerMethod;

        /// <summary>
        /// Add the relevant viewer to the given parent depending on the content type passed into the function
        /// </summary>
        /// <param name="_contentParent"> Parent to attach the viewer object to </param>
        /// <param name="contentType"> The type of content which determines which viewer should be use</param>
        /// <returns> The instantiated viewer </returns>
        internal IViewer AddContentViewer(Transform _contentParent, ContentType contentType)
        {
            // Only Drawing and Animation have viewer prefabs here. Every other content type gets
            // null, so callers must check the result.
            switch (contentType)
            {
                case ContentType.Drawing:
                    return Instantiate(_drawingViewerPrefab, _contentParent, false).GetComponent<IViewer>();
                case ContentType.Animation:
                    return Instantiate(_animationViewerPrefab, _contentParent, false).GetComponent<IViewer>();
            }

            return null;
        }

        public List<byte[]> Drawings { get; set; }

        public void RegisterForViewerSpawnCallback(string viewerId,
            Action<(GameObject, IContentViewer)> onViewerSpawned)
        {
            var viewer = GetViewer(viewerId);
            // A default tuple means no viewer is registered under this id yet. The callback is
            // queued instead of being run.
            if (viewer.Item1 == null)
            {
                if (_onSpawnCallbackLookup.ContainsKey(viewerId))
                {
                    _onSpawnCallbackLookup[viewerId].Add(onViewerSpawned);
                    return;
                }

                _onSpawnCallbackLookup.Add(viewerId, new List<Action<(GameObject, IContentViewer)>>() { onViewerSpawned });
                return;
            }

            // The viewer already exists, so the callback runs at once and is never stored.
            onViewerSpawned(viewer);
        }

        /// <summary>
        /// Called in spawn functions to avoid code duplication. Gets the relevant prefab based on the content type
        /// </summary>
        /// <param name="contentType"> Spawned content type </param>
        /// <returns> A GameObject of the prefab that should be spawned </returns>
        private GameObject GetRelevantViewerPrefab(ContentType contentType)
        {
            // Drawing and Animation use the lighter root prefab. Every other type, including
            // Undefined, falls back to the general viewer prefab.
            switch (contentType)
            {
                case ContentType.Drawing:
                case ContentType.Animation:
                    return _simpleViewerRootPrefab;
                default:
                    return _generalViewerPrefab;
            }
        }

        /// <summary>
        /// Register the baseViewer for accessing it via UUID - Can be used to request a ContentViewer and get the object it is attached to without using the ContentSpaceManager
        /// </summary>
        /// <param name="viewer"> Viewer to register </param>
        /// <param name="go"> Parent object viewer is attached to </param>
        private void RegisterViewer(IContentViewer viewer, GameObject go)
        {
            (GameObject, IContentViewer) viewerRef = (go, viewer);
            // A duplicate id replaces the earlier entry instead of throwing. The earlier
            // GameObject stays in the scene but can no longer be found through this lookup.
            if (_viewerLookup.ContainsKey(viewer.UniqueID))
            {
                Debug.LogWarning($"Viewer with unique ID: {viewer.UniqueID} already exists on GO", _viewerLookup[viewer.UniqueID].Item1);
                Debug.LogWarning("New viewer will overwrite previous GO - New Viewer GO", go);
                _viewerLookup[viewer.UniqueID] = viewerRef;
            }
            else
            {
                _viewerLookup.Add(viewer.UniqueID, viewerRef);
            }

            // Removal is by id, so if a replaced viewer is destroyed later, it also removes the
            // newer viewer that shares its id.
            viewer.OnDestroyed += v => { _viewerLookup.Remove(v.UniqueID); };
            if (_onSpawnCallbackLookup.TryGetValue(viewer.UniqueID, out var callbacks))
            {
                // Callbacks run in the order they were registered. A null entry is skipped.
                foreach (var callback in callbacks)
                {
                    callback?.Invoke(viewerRef);
                }

                // The queue is removed before it is cleared, so a later registration for the same
                // id starts a fresh list.
                _onSpawnCallbackLookup.Remove(viewer.UniqueID);
                callbacks.Clear();
            }
        }

        /// <summary>
        /// Public function to get a viewer object and IContentViewer by UUID
        /// </summary>
        /// <param name="byId"> UUID of the viewer to get </param>
        /// <returns> Tuple for the ContentViewer and the object it is attached to </returns>
        public (GameObject, IContentViewer) GetViewer(string byId)
        {
            // An unknown id returns (null, null) rather than throwing.
            // RegisterForViewerSpawnCallback relies on this.
            _viewerLookup.TryGetValue(byId, out var retVal);
            return retVal;
        }

        public void Initialize()
        {
            ContentSystemStaticSettngs.CurrentRenderPipeline = _renderPipeline;
            ResetDestroyContentViewerMethod();
        }

        /// <summary>
        /// Generalized function used to spawn a viewer base object and add a viewer to it.
        /// </summary>
        /// <param name="contentViewerSetup"> Use SetupConverter.ToViewerSetup to create a setup from the input fields on the content to spawn </param>
        /// <param name="parent"> Parent to attach the spawned object to </param>
        /// <param name="contentSpace"> The contentSpace to attach the spawned Viewer too </param>
        /// <param name="spawnLocalMissing"> If true, only spawn object if it does not already exist </param>
        /// <returns> The spawned GameObject </returns>
        public GameObject SpawnContentViewerFromSetup(ContentViewerSetup contentViewerSetup, Transform parent,
            ContentSpace contentSpace, bool spawnLocalMissing = false)
        {
            // The incoming id is saved before it is rewritten, because the "-1" check further down
            // has to test the value the caller passed in.
            string oldUniquePrefix = contentViewerSetup.UniqueId;

            // Creating unique ids in the event that they are null or -1 which is the default value when the ContentScenario is created
            int intId;
            // Only numeric ids are rewritten. For example, id "7" with 2 content setups at
            // scenario index 3 becomes "ContentViewerSetup_7-2-3". An id that is not numeric is
            // kept as it is.
            if (int.TryParse(contentViewerSetup.UniqueId, out intId))
            {
                string uniquePrefix = "_" + (intId).ToString() + "-" + contentViewerSetup.ContentSetups.Count.ToString() + "-" + contentViewerSetup.ScenarioIndex.ToString();
                contentViewerSetup.UniqueId = contentViewerSetup.GetType().Name + uniquePrefix;
            }

            bool needsToSpawn = false;
            if (spawnLocalMissing)
            {
                // needsToSpawn can be true only when spawnLocalMissing is set. Otherwise the
                // object always goes through the network path.
                needsToSpawn = ContentViewerUniqueIdManager.GetGameObjectImmediately(contentViewerSetup.UniqueId) == null;
            }

            // ContentSetups must hold at least one entry. Only the first entry decides which
            // prefab is used.
            GameObject prefabtospawn = GetRelevantViewerPrefab(contentViewerSetup.ContentSetups[0].ContentType);
            GameObject SpawnedContentViewer = null;
            if (spawnLocalMissing && needsToSpawn)
            {
                SpawnedContentViewer = SpawnLocalIfMissing(prefabtospawn, parent);
            }
            else
            { 
                // On a non-master client this does not instantiate anything. It looks up an object
                // already spawned under this id, so the id must match the master's.
                SpawnedContentViewer = InstantiateNetworkObject(prefabtospawn, parent, contentViewerSetup.UniqueId);
            }

            // The error is logged and null is returned when no object was found or created.
            if (SpawnedContentViewer == null)
            {
                Debug.LogError("Failed to Instantiate/Find GameObject for " + prefabtospawn.name + " - " + contentViewerSetup.UniqueId);
                return null;
            }

            IContentViewer baseViewer = SpawnedContentViewer.GetComponent<IContentViewer>();
            baseViewer.IsScenarioStep = contentViewerSetup.ScenarioStep;
            PlaceContentViewer(SpawnedContentViewer.transform, contentViewerSetup);
            // "-1" marks a setup with no assigned id. It then takes the id generated for the
            // spawned object; any other id is registered as given.
            if (oldUniquePrefix == "-1")
            {
                contentViewerSetup.UniqueId = ContentViewerUniqueIdManager.GetUniqueId(SpawnedContentViewer);
            }
            else
            {
                ContentViewerUniqueIdManager.Register(contentViewerSetup.UniqueId, SpawnedContentViewer);
            }

            // Initialize runs before RegisterViewer, so the viewer's UniqueID is final by the time
            // queued callbacks see it.
            baseViewer.Initialize(contentViewerSetup, this, contentSpace);
            RegisterViewer(baseViewer, SpawnedContentViewer);
            // Child setups are spawned recursively under this viewer, always without the
            // spawnLocalMissing option.
            foreach (var childSetup in contentViewerSetup.ChildViewerSetups)
            {
                SpawnContentViewerFromSetup(childSetup, SpawnedContentViewer.transform, contentSpace);
            }
            return SpawnedContentViewer;
        }

        private GameObject InstantiateNetworkObject(GameObject prefabtospawn, Transform parent, string uniqueId, Vector3 position = new(), Quaternion rotation = new Quaternion())
        {
            // Returns null when not in a Photon room. Callers then fail on the null object.
            if (!PhotonNetwork.InRoom)
            {
                return null;
            }

            if (PhotonNetwork.IsMasterClient)
            {
                if (prefabtospawn == null)
                {
                    return null;
                }
                // Room objects are created by prefab name, so the prefab must be findable by that
                // name for PUN to instantiate it.
                GameObject SpawnedObject = PhotonNetwork.InstantiateRoomObject(prefabtospawn.name, position, rotation);
                if (parent != null)
                {
                    SpawnedObject.transform.SetParent(parent);
                }
                return SpawnedObject;
            }
            else
            {
                // Non-master clients only reuse the object the master created, keeping its world
                // pose when it is reparented.
                var photonView = ContentViewerUniqueIdManager.GetGameObjectImmediately(uniqueId);
                if (photonView == null)
                {
                    return null;
                }
                // SetParent with true keeps the object's world position.
                photonView.transform.SetParent(parent, true);
                return photonView;
            }
        }

        private GameObject SpawnLocalIfMissing(GameObject prefabtospawn, Transform parent, Vector3 position = new(), Quaternion rotation = new Quaternion())
        {
            // This creates a local object that is never sent over the network. SetParent without a
            // flag keeps the world pose, which PlaceContentViewer then replaces with local values.
            GameObject SpawnedContentViewer = Instantiate(prefabtospawn, position, rotation);
            if (parent != null)
            {
                SpawnedContentViewer.transform.SetParent(parent);
            }
            return SpawnedContentViewer;
        }

        /// <summary>
        /// Function to spawn up a viewer setup from a world position in a specific content space
        /// </summary>
        /// <param name="viewerSetup">Setup for the content to be spawned</param>
        /// <param name="parent">Intended parent for the content</param>
        /// <param name="contentSpace">The content space where the content should be spawned</param>
        /// <param name="pos">The world position to place the content at</param>
        /// <param name="contentViewerId">If set, the content will spawn with set ID. Used by Scenariomanager</param>
        /// <param name="worldRotation"> World rotation to set when spawning up the content</param>
        /// <returns>ContentResult that contains spawn object and a flag if it was originally spawned up or if it was grabbed from a local list</returns>
        public ContentResult SpawnContentViewerWorldPosition(ContentViewerSetup viewerSetup, Transform parent, ContentSpace contentSpace, Vector3 pos, Quaternion worldRotation, string contentViewerId = null)
        {
            ContentType type = ContentType.Undefined;
            // A missing setup, content entry, file or extension leaves the type Undefined, which
            // selects the general viewer prefab.
            if (!string.IsNullOrEmpty(viewerSetup?.ContentSetups[0]?.File?.fileExtension))
            {
                type = FileUtilities.GetContentTypeFromFileExtension(viewerSetup.ContentSetups[0].File.fileExtension);
            }

            GameObject prefabtospawn = GetRelevantViewerPrefab(type);
            GameObject SpawnedContentViewer = InstantiateNetworkObject(prefabtospawn, parent, contentViewerId, pos, worldRotation);
            if (SpawnedContentViewer == null)
            {
                Debug.LogError("Failed to Instantiate/Find GameObject for " + prefabtospawn.name);
                return null;
            }

            IContentViewer cv = SpawnedContentViewer.GetComponent<IContentViewer>();
            cv.IsScenarioStep = viewerSetup.ScenarioStep;

            // With no id given, a generated id is used. If the given id already exists, UniqueID
            // is left untouched.
            if (string.IsNullOrWhiteSpace(contentViewerId))
            {
                cv.UniqueID = ContentViewerUniqueIdManager.GetUniqueId(SpawnedContentViewer);
            }
            else if (!ContentViewerUniqueIdManager.ObjectExists(contentViewerId))
            {
                ContentViewerUniqueIdManager.Register(contentViewerId, SpawnedContentViewer);
                cv.UniqueID = contentViewerId;
            }
            
            cv.Initialize(viewerSetup, this, contentSpace);
            RegisterViewer(cv, SpawnedContentViewer);

            return new ContentResult(SpawnedContentViewer);
        }

        /// <summary>
        /// Default function that destroys a content viewer based on its prefab
        /// </summary>
        /// <param name="prefabToDestroy">ContentViewer to destroy</param>
        private void DestroyContentViewer(GameObject prefabToDestroy)
        {
            Destroy(prefabToDestroy);
        }

        /// <summary>
        /// Function to place a content viewer based on the rotation, scale and position set in the content viewer
        /// </summary>
        /// <param name="transform">Transform of attached GameObject</param>
        /// <param name="contentViewerSetup">Setup for content</param>
        private static void PlaceContentViewer(Transform transform, ContentViewerSetup contentViewerSetup)
        {
            Debug.Log("placing " + transform.name + " at " + contentViewerSetup.Position + " rot " + contentViewerSetup.Rotation);
            // Position, rotation and scale are applied as local values relative to the parent.
            // Invalid values fall back to zero, identity and one.
            transform.localPosition = contentViewerSetup.Position.ValidateOrDefault(Vector3.zero);
            transform.localRotation = QuaternionUtil.ValidateOrDefault(Quaternion.Euler(contentViewerSetup.Rotation), Quaternion.identity);
            transform.localScale = contentViewerSetup.Scale.ValidateOrDefault(Vector3.one);
        }

        /// <summary>
        /// Spawn a scenario by using the ScenarioSpaceSetup.ScenarioPointer file
        /// Loads the scenario from the filereference and adds the scenario step IContentViewers to the scenario in order
        /// </summary>
        /// <param name="scenarioSpaceSetup">Setup for the contentSpace that contains the scenario file pointer</param>
        /// <param name="parent">Intended parent for the scenario</param>
        /// <param name="contentSpace">The intended content space for the scenario to reside in</param>
        /// <param name="onDone">Callback when scenario has been loaded and is ready</param>
        /// <param name="onError">Callback for error state if scenario failed to load</param>
        public void SpawnScenario(ScenarioSpaceSetup scenarioSpaceSetup, Transform parent, ContentSpace contentSpace, Action<List<IContentViewer>> onDone, Action<SynergyHttpError> onError = null)
        {
            var pointer = scenarioSpaceSetup.ScenarioPointer;

            var contentSpaceManager = MonoSingleton<ContentSpaceManager>.Instance;
            var loadingSystem = contentSpaceManager.Loader;
            loadingSystem.GetScenario(pointer, OperationPriority.Medium, (contentScenarioSetup, onStepsStartedDownload) =>
            {
                // The returned scenario is imported first. The viewer then loads its title and
                // space setup through the callback.
                DoImportScenario(contentScenarioSetup, parent, contentSpace, (viewer) => { viewer.LoadScenarioSetup(contentScenarioSetup.Title, scenarioSpaceSetup); },
                    onDone);
            }, onError);
        }

        /// <summary>
        /// Spawn a scenario by using the ContentScenarioSetup  
        /// Loads the scenario from the filereference and adds the scenario step IContentViewers to the scenario in order
        /// </summary>
        /// <param name="scenarioContentSetup">Setup to clone from</param>
        /// <param name="scenarioSpaceSetup">Setup for the contentSpace that contains the scenario pointer</param>
        /// <param name="parent">Intended parent for the scenario</param>
        /// <param name="contentSpace">The intended content space for the scenario to reside in</param>
        /// <param name="onDone">Callback when scenario has been loaded and is ready</param>
        public void CloneScenario(ContentScenarioSetup scenarioContentSetup, ScenarioSpaceSetup scenarioSpaceSetup,
                Transform parent, ContentSpace contentSpace, Action<List<IContentViewer>> onDone)
        {
            DoImportScenario(scenarioContentSetup, parent, contentSpace, (viewer) => { viewer.LoadScenarioSetup(scenarioContentSetup.Title, scenarioSpaceSetup); }, onDone);
        }

        /// <summary>
        /// Loads the scenario from a scenario setup object directly instead of loading from the filereference
        /// </summary>
        /// <param name="scenarioSetup">Setup of the scenario that is loaded</param>
        /// <param name="parent">Parent scenario should have</param>
        /// <param name="contentSpace">Content space to load this scenario into</param>
        /// <param name="onDone">Callback function when scenario has been loaded and is ready</param>
        public void ImportScenario(ContentScenarioSetup scenarioSetup, Transform parent, ContentSpace contentSpace, Action<List<IContentViewer>> onDone)
        {
            DoImportScenario(scenarioSetup, parent, contentSpace, (viewer) => { viewer.Title = scenarioSetup.Title; }, onDone);
        }

        internal void DoImportScenario(ContentScenarioSetup scenarioSetup, Transform parent, ContentSpace contentSpace, Action<ContentScenarioViewer> viewerInit, Action<List<IContentViewer>> onDone)
        {
            var scenarioGo = Instantiate(_scenarioViewer);
            scenarioGo.transform.SetParent(parent, false);
            var scenarioViewer = scenarioGo.GetComponent<ContentScenarioViewer>();
            // viewerInit runs before AddScenario, so the scenario is titled before the manager
            // sees it.
            viewerInit(scenarioViewer);
            _scenarioManager.AddScenario(scenarioViewer);
            // The newly added scenario is hidden while its steps are spawned.
            _scenarioManager.GetCurrentScenario().gameObject.SetActive(false);

            var spawnedViewers = new List<IContentViewer>();
            foreach (var stepViewerSetup in scenarioSetup.ScenarioViewers)
            {
                // A step that fails is logged and skipped, so onDone can receive fewer viewers
                // than there are setups.
                try
                {
                    var obj = SpawnScenarioStep(stepViewerSetup, contentSpace);
                    spawnedViewers.Add(obj.GetComponent<IContentViewer>());
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            // The setups are sorted only after spawning, so the steps were added in stored order,
            // not by ScenarioIndex.
            scenarioSetup.ScenarioViewers = scenarioSetup.ScenarioViewers.OrderBy(x => x.ScenarioIndex).ToList();

            if (onDone != null) onDone(spawnedViewers);
        }

        public void SpawnEmptyScenario(string title, Transform parent)
        {
            var scenarioGo = Instantiate(_scenarioViewer);
            scenarioGo.transform.SetParent(parent, false);
            var scenarioViewer = scenarioGo.GetComponent<ContentScenarioViewer>();

            scenarioViewer.NewScenarioSetup(title);

            _scenarioManager.AddScenario(scenarioViewer);
        }

        /// <summary>
        /// Spawn a scenario step from the setup
        /// If the unique id already exists in the current scene, it just adds that object to the current scenario
        /// </summary>
        /// <param name="stepSetup">ContentViewerSetup of the object to instantiated</param>
        /// <param name="contentSpace">Content space to spawn step into</param>
        /// <returns>The spawned scenario step as a GO</returns>
        public GameObject SpawnScenarioStep(ContentViewerSetup stepSetup, ContentSpace contentSpace)
        {
            GameObject scenarioStep;

            // A step whose id already exists is reused rather than spawned again. It is
            // initialized only when it cannot yet produce a setup from its input fields.
            if (ContentViewerUniqueIdManager.ObjectExists(stepSetup.UniqueId))
            {
                scenarioStep = ContentViewerUniqueIdManager.GetGameObjectImmediately(stepSetup.UniqueId);
                var cv = scenarioStep.GetComponent<IContentViewer>();
                cv.IsScenarioStep = true;
                Debug.Log("Getting ready to init existing viewer. Adding to local list");
                if (cv.GenerateSetupBasedOnInputFields() == null)
                {
                    cv.Initialize(stepSetup, this, contentSpace);
                }
                _scenarioManager.AddScenarioStep(scenarioStep, false);
            }
            else
            {
                Debug.Log("Spawning new step contentviewer. Adding to local");
                stepSetup.ScenarioStep = true;
                scenarioStep = SpawnContentViewerFromSetup(stepSetup, MonoSingleton<ContentSpaceManager>.Instance.CurrentContentSpace.GetViewerParent(ViewerCategory.Scenario), contentSpace);
                _scenarioManager.AddScenarioStep(scenarioStep, false);
            }

            // Steps built from stored setups are always locked.
            DoSpawnScenarioStep(scenarioStep, true);

            return scenarioStep;
        }

        /// <summary>
        /// Spawn a system wide content viewer setup as a Scenario Step
        /// </summary>
        /// <param name="viewerSetup">Setup for the content</param>
        /// <param name="position">World position where the content should be positioned ideally</param>
        /// <param name="rotation">World rotation where the content should be positioned ideally</param>
        /// <param name="contentSpace">ContentSpace where the content will be spawned into</param>
        /// <param name="contentViewerId">If set and it exists, spawn that eisting content instead</param>
        /// <param name="scenario">The scenario to add the content to, defaults to current in scene</param>
        /// <param name="scenarioIndex">Defines which order the content should spawn in for scenarios</param>
        /// <returns>A ContentResult object with the GO and a flag if it is newly spawned or grabbed locally</returns>
        public ContentResult SpawnScenarioStep(ContentViewerSetup viewerSetup, Vector3 position, Quaternion rotation, ContentSpace contentSpace, string contentViewerId, ContentScenarioViewer scenario = null, int scenarioIndex = 0)
        {
            Debug.Log("SpawnScenarioStep cvId " + contentViewerId + " scenarioIndex " + scenarioIndex);

            if (scenario == null)
            {
                scenario = _scenarioManager.GetCurrentScenario();
            }
            // The active scenario collapses before the new step spawns.
            _scenarioManager.CollapseActiveScenario();

            // Currently spawns up onthe viewer parent
            var parent = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.GetViewerParent(ViewerCategory.Scenario);

            viewerSetup.ScenarioStep = true;
            ContentResult result = SpawnContentViewerWorldPosition(viewerSetup, parent, contentSpace, position, rotation, contentViewerId);

            // WasSpawned being false means an existing object was reused. That object is assumed
            // to already be a scenario step, so no step is added. A null result spawned nothing.
            if (result?.WasSpawned != true)
            {
                // Only added from local list if it was already spawned. Therefore no reason to do any scenario stuff because it will already be added and set beforehand
                return result;
            }

            var newStep = result.SpawnedObject;
            newStep.GetComponent<IContentViewer>().ScenarioIndex = scenarioIndex;

            _scenarioManager.AddScenarioStep(newStep, true);

            // Steps added here are left unlocked, unlike imported steps.
            DoSpawnScenarioStep(newStep, false);

            return result;
        }

        /// <summary>
        /// Lock or Unlocks the Viewer - Used in scenario to be able to make sure the player gets locked to the first content and unlocks it if 
        /// they want to grab it later
        /// </summary>
        private void DoSpawnScenarioStep(GameObject contentViewer, bool lockViewer)
        {
            var cv = contentViewer.GetComponent<IContentViewer>();
            cv.LockViewer(lockViewer);
        }
        /// <summary>
        /// Set's a func as the method to use when destroying a content viewer
        /// </summary>
        /// <param name="newMethod">The new method that accepts a ContentViewer as a parameter</param>
        public void SetDestroyContentViewerMethod(DestroyContentViewerAction newMethod)
        {
            _destroyContentViewerMethod = newMethod;
        }

        public delegate void DestroyContentViewerAction(GameObject prefabToDestroy);

        /// <summary>
        /// Reset destroy method
        /// </summary>
        public void ResetDestroyContentViewerMethod()
        {
            // The default destroy method is only a local Destroy. A networked destroy needs
            // SetDestroyContentViewerMethod.
            _destroyContentViewerMethod = DestroyContentViewer;
        }

        /// <summary>
        /// Network destroy the gameobject
        /// </summary>
        /// <param name="gameObject">GameObject to Destroy</param>
        public void NetworkDestroyContentViewer(GameObject gameObject)
        {
            // Calls whichever method was set last. Before Initialize or a reset this field is
            // null.
            _destroyContentViewerMethod(gameObject);
        }
    }
}
