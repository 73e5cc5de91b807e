/*
 * Loads a model into the viewer and sizes its collision, either as a movable model or as an
 * environment scene. Setup binds the ViewerRoot and creates the layer and animation states. When
 * metadata bounds exist, it also sizes the placeholder and checks that the model fits the room.
 * LoadContent registers the loading with ContentSpaceManager and calls ContentReady. For normal
 * models ContentReady puts the model under a pivot and builds a floor-aligned box collider. For
 * environments it parents the model directly, remembers its scene name and adds mesh colliders
 * over several frames. FinishLoadingProcedure then applies layer visibility, ends the loading
 * registration, adds animation UI and calls the success or error callback.
 * GetSpecificContentViewerSetup copies the live layer and animation state back into the
 * ModelViewerSetup it returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Ktx;
using Modules.VeltaRio.Scripts;
using Paroxe.PDFRenderer;
using Synergy.SynergyAppState;
using UnityEngine;
using Synergy.StateManager;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.Utilities;
using BelvoTo.ContentSystem.UI;
using BelvoTo.InternalBackend;
using BelvoTo.utilities;
using BelvoTo.Utilities;
using BelvoTo.Utilities.Physics;

namespace BelvoTo.ContentSystem.Viewers
{
    public class ModelViewer : MonoBehaviour, IViewer
    {
        /// <summary>
        /// Size reported while there is no collider. Setup overwrites it from metadata bounds, and
        /// a too-big model restores it from _defaultMissingContentSize.
        /// </summary>
        [SerializeField] private Vector3 _missingModelContentSize;
        [SerializeField] private Vector3 _minContentSize;
        /// <summary>
        /// When true, the box collider grows to at least _minContentSize and the pivot is shifted
        /// so the model still rests on the collider floor.
        /// </summary>
        [SerializeField] private bool _extendBoundsToMinSize = false;

        public string EnvironmentSceneName => _sceneName;

        private bool _shouldShowContent = true;
        /// <summary>
        /// Created on the ViewerRoot the first time it is read; this needs _viewerRoot, so it works
        /// only after Setup.
        /// </summary>
        private ModelViewerSetup ModelViewerSetup
        {
            get
            {
                if (_viewerRoot.ContentViewerSetup == null) 
                    _viewerRoot.ContentViewerSetup = new ModelViewerSetup();
                return _viewerRoot.ContentViewerSetup as ModelViewerSetup;
            }
        }
        
        [Header("UI Prefabs")] 
        [SerializeField] private GameObject _animationControllerUIPrefab;

        [Header("References")] 
        [SerializeField] private bool _setActiveOnLoad = true;
        private Action _onContentLoadFinished;

        public Action OnAnimationUIAdded;
        private Action<SynergyHttpError> _onContentError;

        private ContentAnimationControlUI _animationUI;
        private Transform _contentParent;
        private ContentSetup _contentSetup;

        private Vector3 _defaultMissingContentSize;
        /// <summary>
        /// Set by DestroyViewer so that a ContentReady arriving later destroys the delivered model
        /// instead of showing it.
        /// </summary>
        private bool _markedDeleted;
        private GameObject _modelGameObject;
        private string _sceneName;
        /// <summary>
        /// Set only for non-environment models; while it holds the default value,
        /// ValidateAgainstEnvironment does nothing.
        /// </summary>
        private Bounds _actualModelBounds;

        private GameObject _modelColliderObject;
        
        public BoxCollider ContentCollider { get; private set; }
        public int Layer => gameObject.layer;
        public bool IsEnvironmentViewer { get; private set; }
        public bool IsEnvironmentLocked { get; private set; }
        /// <summary>
        /// Searches the children each time it is read.
        /// </summary>
        public bool HasAnimation => GetComponentInChildren<Animation>() != null;
        public bool contentShown
        {
            get => _shouldShowContent;
            set
            {
                _shouldShowContent = value;
                // The true argument includes inactive children, so renderers hidden earlier can be
                // re-activated.
                foreach (Renderer rendererComponent in gameObject.GetComponentsInChildren<Renderer>(true))
                {
                    rendererComponent.gameObject.SetActive( value);
                }
                if (ContentCollider != null )
                    ContentCollider.enabled = value; 
            }
        }
        
        public Vector3 MinContentSize => _minContentSize;
        private ViewerRoot _viewerRoot;
        
        public ModelLayerState ModelLayerState { get; private set; }
        public ModelAnimationState ModelAnimationState { get; private set; }
        
        //Update States
        public void UpdateViewerStates()
        {
            UpdateModelLayerModel();
            UpdateAnimationStates();
        }
        
        private void UpdateViewerStates(bool updateModelLayerModel)
        {
            if(updateModelLayerModel)
                UpdateModelLayerModel();
            UpdateAnimationStates();
        }

        private void UpdateModelLayerModel()
        {
            // Returns early when there is no state or handler, or the model isn't built yet; the
            // previously stored layer data is then kept.
            if (ModelLayerState == null || ModelLayerState.CallbackHandler == null)
            {
                return;
            }
            if (!ModelLayerState.HasBuiltModel.Value)
            {
                return;
            }
            ModelViewerSetup.ModelLayerModel = ModelLayerState.CallbackHandler.GetCompressedModelLayerModel();
            ModelViewerSetup.SimplifiedModelLayerModel = ModelLayerState.CallbackHandler.GetModelLayerDictionary();

        }
        
        private void UpdateAnimationStates()
        {
            // Animation values are copied only once FinishLoadingProcedure has created the
            // animation UI, i.e. for models that have an Animation.
            if (_animationUI == null)
                return;
            
            ModelViewerSetup.AnimationClip = ModelAnimationState.Clip;
            ModelViewerSetup.AnimationProgress = ModelAnimationState.Progress;
            ModelViewerSetup.AnimationReverse = ModelAnimationState.Reverse;
            ModelViewerSetup.AnimationState = ModelAnimationState.PlayState;
            ModelViewerSetup.AnimationWrapMode = ModelAnimationState.WrapMode;
        }
        
        public ContentViewerSetup GetSpecificContentViewerSetup()
        {
            UpdateViewerStates();

            return ModelViewerSetup;
        }
        
        /// <summary>
        /// Lets a caller refresh the animation state without rebuilding the layer model data.
        /// </summary>
        public ContentViewerSetup GetSpecificContentViewerSetup(bool updateModelLayerUi)
        {
            UpdateViewerStates(updateModelLayerUi);

            return ModelViewerSetup;
        }

        public void Setup(Transform contentParent, IContentViewer contentViewer, ContentSetup contentSetup,
            out SynergyHttpError setupError)
        {
            setupError = null;
            
            var viewerRoot = contentViewer as ViewerRoot;

            if (viewerRoot == null)
            {
                Debug.LogError("'IContentViewer' instance must be of Type 'ViewerRoot'.");
                return;
            }
            _viewerRoot = viewerRoot;
            // The states are created only once, so a repeated Setup keeps the existing ones.
            if (ModelLayerState == null )
            {
                ModelLayerState = new ModelLayerState();
                ModelLayerState.Publish(false);
            }
            if (ModelAnimationState == null)
            {
                ModelAnimationState = new ModelAnimationState();
                ModelAnimationState.Publish(false);
            }

            _contentParent = contentParent;
            _contentSetup = contentSetup;

            // Read directly, not through the lazy getter, so a ContentViewerSetup must already
            // exist on the root.
            var contentViewerSetup = _viewerRoot.ContentViewerSetup;
            IsEnvironmentViewer = contentViewerSetup.EnvironmentViewer;
            IsEnvironmentLocked = contentViewerSetup.EnvironmentLocked;

            // Keeps the serialized placeholder size so a too-big model can fall back to it.
            _defaultMissingContentSize = _missingModelContentSize;

            // Without metadata bounds the placeholder keeps its serialized size; the real bounds
            // are measured later in ContentReady.
            if (contentSetup.File.MetaData.ModelMetaData?.Bounds == null)
            {
                return;
            }

            // Passing a null model is fine here because metadata bounds exist, and only the
            // no-metadata branch of GetModelBounds touches the model.
            var bounds = GetBoundsAndValidate(null, contentSetup, out var tooBigMessage);

            if (tooBigMessage == null)
            {
                // Example: bounds (0.2, 1.5, 0.3) with a minimum of (0.5, 0.5, 0.5) gives a
                // placeholder of (0.5, 1.5, 0.5).
                _missingModelContentSize = Vector3.Max(bounds.size, _minContentSize);
            }
            else if (!IsEnvironmentViewer)
            {
                // Environment viewers never get a size error here.
                setupError = new SynergyHttpError(SynergyErrorStatus.ModelSizeOutOfBounds, tooBigMessage, true);
            }
        }

        public void LoadContent(ContentSetup setup, Action contentLoadedSuccessfully, Action<SynergyHttpError> contentLoadError)
        {
            if (IsEnvironmentLocked)
            {
                // For a locked environment with animation playing, any wrap mode other than the
                // four listed (for example Once) is replaced by Loop.
                if (ModelViewerSetup.AnimationState)
                {
                    switch (ModelViewerSetup.AnimationWrapMode)
                    {
                        case WrapMode.ClampForever:
                        case WrapMode.Loop:
                        case WrapMode.PingPong:
                        case WrapMode.Default:
                            // Ok.
                            break;
                        default:
                            ModelViewerSetup.AnimationWrapMode = WrapMode.Loop;
                            break;
                    }
                }
            }

            _onContentLoadFinished = contentLoadedSuccessfully;
            _onContentError = contentLoadError;

            // Every path ends this registration: FinishLoadingProcedure, the deleted branch of
            // ContentReady, and DestroyViewer.
            MonoSingleton<ContentSpaceManager>.Instance.RegisterModelLoading(this);
            if (!IsEnvironmentViewer)
            {
                // Non-environment content is turned 180 degrees around Y under its parent.
                _contentParent.localRotation = Quaternion.Euler(0, 180, 0);
            }
            
            ContentReady(setup);
        }

        public bool Is3DViewer() => true;
        
        public virtual bool HasBackfacingBackground() => false;

        public Vector3 GetContentSize() => 
            ContentCollider == null 
                ? _missingModelContentSize 
                : ContentCollider.size;
        
        public Vector3 GetBoundsSize() => GetContentSize();

        public bool IsDrawable() => false;

        private void ContentReady(ContentSetup contentSetup)
        {
            _sceneName = null;
            
            // The viewer was destroyed while loading: the model is discarded and the loading
            // registration is released with no callback.
            if (_markedDeleted)
            {
                if (contentSetup.Model != null)
                {
                    CleanupModel();
                    Destroy(contentSetup.Model);
                }
                
                MonoSingleton<ContentSpaceManager>.Instance.UnregisterModelLoading(this);
                return;
            }
            
            _modelGameObject = contentSetup.Model;
            if (_modelGameObject == null)
            {
                // A missing model goes through the normal finish path, so the error callback fires
                // and the registration is released.
                FinishLoadingProcedure(new SynergyHttpError(SynergyErrorStatus.CouldNotReadFile,
                    "Failed to load model.", true));
                return;
            }

            _modelGameObject.SetActive(_setActiveOnLoad);
            _modelGameObject.layer = gameObject.layer;
          
            // Stays true unless an active environment viewer must wait for its collider coroutine
            // to finish.
            bool hasFinished = true;
            if (!IsEnvironmentViewer)
            {
                // Without metadata this detaches the model and resets its transform to measure
                // world-space bounds.
                _actualModelBounds = GetBoundsAndValidate(_modelGameObject, contentSetup, out var tooBigMessage);

                if (tooBigMessage != null)
                {
                    // Rejected models fall back to the default placeholder and drop any collider
                    // before reporting the size error.
                    _missingModelContentSize = _defaultMissingContentSize;
                    if (ContentCollider != null)
                    {
                        Destroy(ContentCollider);
                        ContentCollider = null;
                    }
                    FinishLoadingProcedure(new SynergyHttpError(SynergyErrorStatus.ModelSizeOutOfBounds,
                        tooBigMessage, true));
                    return;
                }

                // The pivot carries the offset that centres the model, while the collider sits on
                // a separate sibling object.
                Transform pivot = new GameObject("Pivot").transform;
                pivot.SetParent(transform, false);

                _modelGameObject.transform.SetParent(pivot, false);

                _modelColliderObject = new GameObject("ModelCollider");
                _modelColliderObject.transform.SetParent(transform, false);
                _modelColliderObject.layer = gameObject.layer;

                ContentCollider = MonoSingleton<ColliderAdditionController>.Instance
                    .SetupCollider(_modelColliderObject, _actualModelBounds);

                if (_extendBoundsToMinSize)
                {
                    ContentCollider.size = Vector3.Max(ContentCollider.size, _minContentSize);
                }

                // Raising the center by half the height puts the collider's bottom at the local
                // origin.
                ContentCollider.center = new Vector3(0, ContentCollider.size.y * 0.5f, 0);

                // Example: bounds center y 0.4 and height 1 give a collider center y of 0.5, so
                // the pivot y is -0.4 + 0.5 = 0.1. The model's bottom (0.4 - 0.5 = -0.1) then
                // lands at 0.
                Vector3 pivotOffset = -_actualModelBounds.center;
                pivotOffset.y += ContentCollider.center.y;
                if (_extendBoundsToMinSize)
                {
                    // Example: a model 0.2 high with a minimum height of 0.5 gets collider center
                    // y 0.25. Without this step the model would float centred, with its bottom at
                    // 0.15. The two lines move it down 0.25 - 0.1 = 0.15, so its bottom sits at 0.
                    if (ContentCollider.size.y <= _minContentSize.y)
                    { 
                        // Move floor to below origin.
                        pivotOffset.y -= ContentCollider.size.y * 0.5f;
                        pivotOffset.y += _actualModelBounds.size.y * 0.5f;
                    }
                }
                
                
                pivot.localPosition = pivotOffset;
            }
            else
            {
                // The scene name is kept so DestroyViewer can unload the scene later.
                BundleModelReference bundleModelReference = _modelGameObject.GetComponentInChildren<BundleModelReference>();
                if (bundleModelReference != null)
                {
                    _sceneName = bundleModelReference.SceneName;
                }
                _modelGameObject.transform.SetParent(transform);
                _modelGameObject.transform.localPosition = Vector3.zero;
                _modelGameObject.transform.localRotation = Quaternion.identity;
                _modelGameObject.transform.localScale = Vector3.one;

                
                LightingStateHelper.UpdateLightStateAfterLoad();
                

                // An active environment viewer finishes from the collider coroutine instead.
                if (gameObject.activeInHierarchy)
                {
                    hasFinished = false;
                }
            }

          

            if (IsEnvironmentViewer || IsEnvironmentLocked)
            {
                StartCoroutine(AddMeshCollidersLazily(contentSetup, IsEnvironmentLocked, IsEnvironmentViewer));
                // Unity does not run coroutines on an inactive GameObject, so in that case loading
                // finishes right away.
                hasFinished = !gameObject.activeInHierarchy;

                //Disable for scales , should be enabled for initial raycasts 
                 if (_modelColliderObject != null)
                 {
                     // The box collider object is turned off once mesh colliders are being added.
                     _modelColliderObject.SetActive(false);
                 }

            }

            if (hasFinished)
            {
                FinishLoadingProcedure();
            }
        
        }

        /// <summary>
        /// Logs the lightmap mode and each lightmap's textures, for diagnostics only.
        /// </summary>
        private void DebugLightmapState()
        {
            LightmapData[] lightMaps = LightmapSettings.lightmaps;
            StringBuilder reportb = new StringBuilder();
            reportb.Append("LightmapMode " + LightmapSettings.lightmapsMode.ToString() + " legacy " + LightmapSettings.lightmapsModeLegacy.ToString() +"\n");
            reportb.Append(lightMaps.Length.ToString() + " lightmaps\n");
            for (int i = 0; i < lightMaps.Length; i++)
            {
                var l = lightMaps[i];

                reportb.Append("   Lm " + i.ToString() + "\t"
                               + "color " + DescribeTex(l.lightmapColor) 
                               + " dir " + DescribeTex(l.lightmapDir) 
                               + " legacy " + DescribeTex(l.lightmapColor) 
                               + " shadow " + DescribeTex(l.shadowMask)
                               + "\n"
                    );

            }
            Debug.Log(reportb);
        }

        /// <summary>
        /// Gives "NULL" for a missing texture, otherwise width x height and format.
        /// </summary>
        string DescribeTex(Texture2D tex)
        {
            if (tex == null)
                return "NULL";
            return (tex.width.ToString() + "x" + tex.height.ToString() + " "
                    + tex.format.ToString());
        }
        
        /// <summary>
        /// tooBigMessage stays null when the model fits or no content bounds are known; the bounds
        /// are returned either way.
        /// </summary>
        private static Bounds GetBoundsAndValidate(GameObject model, ContentSetup contentSetup, out string tooBigMessage)
        {
            tooBigMessage = null;
            var modelBounds = GetModelBounds(model, contentSetup.File);

            if (ContentSpace.GetContentBounds(out var environmentBounds))
            {
                ContentSpace.CanModelFitInRoom(modelBounds, environmentBounds, out tooBigMessage);
                return modelBounds;
            }

            return modelBounds;
        }
        
        /// <summary>
        /// Metadata bounds are preferred. Otherwise the model is moved to the scene root at the
        /// origin with no rotation before measuring, so model must then be non-null.
        /// </summary>
        private static Bounds GetModelBounds(GameObject model, BackendFileInfo fileInfo)
        {
            var metaData = fileInfo.MetaData;

            Bounds modelBounds;
            if (metaData?.ModelMetaData?.Bounds != null)
            {
                modelBounds = fileInfo.MetaData.ModelMetaData.Bounds.Value;
            }
            else
            {
                model.transform.SetParent(null);
                model.transform.position = Vector3.zero;
                model.transform.rotation = Quaternion.identity;
                modelBounds = ColliderUtilities.GetBounds(model);
            }

            return modelBounds;
        }


        public virtual void ValidateAgainstEnvironment()
        {
            // Acts only when a loaded model's bounds are known, content bounds exist and the model
            // doesn't fit.
            if (_modelGameObject == null 
                || _contentSetup == null
                || _actualModelBounds == default 
                || !ContentSpace.GetContentBounds(out var environmentBounds) ||
                ContentSpace.CanModelFitInRoom(_actualModelBounds, environmentBounds, out var tooBigMessage))
            {
                return;
            }
            
            // Only the reference is cleared; the finish path then destroys the model and reports
            // the size error.
            ContentCollider = null;
            FinishLoadingProcedure(new SynergyHttpError(SynergyErrorStatus.ModelSizeOutOfBounds, tooBigMessage, true));
        }

        private IEnumerator AddMeshCollidersLazily(ContentSetup contentSetup, bool makeTeleportable, bool isScan)
        {
            // Renderers are collected first, then colliders are added one per frame, which spreads
            // the cost of building them.
            var entryList = new List<(string id, Renderer renderer, MeshFilter mesh)>();
            
            GameObjectExtension.RunThroughRendererHierarchy(transform, (id, parentId, parentTransform, nodeTransform, renderer) =>
            {
                if (renderer == null)
                {
                    return;
                }

                var mesh = renderer.gameObject.GetComponent<MeshFilter>();
                if (mesh == null)
                {
                    return;
                }
                
                entryList.Add((id, renderer, mesh));
            });
            
            foreach (var entry in entryList)
            {
                var id = entry.id;
                var nodeRenderer = entry.renderer;
                var mesh = entry.mesh;
                
                // For scans, meshes whose triangle index array has fewer than 100 entries get no
                // collider.
                if (isScan && mesh.mesh.triangles.Length < 100) 
                {
                    continue;
                }
                
                var simplifiedModelLayerModel = ModelViewerSetup.SimplifiedModelLayerModel;

                var canCollide = true;
                // If the dictionary exists but lacks this id, TryGetValue sets canCollide to
                // false, so only listed ids can get colliders.
                if (simplifiedModelLayerModel != null)
                    simplifiedModelLayerModel.TryGetValue(id, out canCollide);

                if (canCollide)
                {
                    nodeRenderer.gameObject.AddComponent<MeshCollider>();
                    
                    if (makeTeleportable)
                    {
                        // Locked environments put every collider-bearing renderer on the
                        // TeleportSurface layer.
                        nodeRenderer.gameObject.layer = LayerMask.NameToLayer("TeleportSurface");;
                    }

                    yield return new WaitForEndOfFrame();
                }
            }

            FinishLoadingProcedure();
        }

        private void FinishLoadingProcedure(SynergyHttpError synergyHttpError = null)
        {
            if (_modelGameObject != null)
            {
                GameObjectExtension.RunThroughRendererHierarchy(transform, (id, parentId, parentTransform, nodeTransform, nodeRenderer) =>
                {
                    if (nodeRenderer == null)
                    {
                        return;
                    }
                    
                    // The TryGetValue rule from the coroutine also holds here: an id missing from
                    // an existing dictionary is hidden.
                    if (IsEnvironmentLocked)
                    {
                        var simplifiedModelLayerModel = ModelViewerSetup.SimplifiedModelLayerModel;
                        
                        bool visibilityState = true;
                        if (simplifiedModelLayerModel != null)
                            simplifiedModelLayerModel.TryGetValue(id, out visibilityState);
                        nodeRenderer.enabled = visibilityState;
                    }
                    else
                    {
                        nodeRenderer.enabled = true;
                    }
                });

                // Re-applies the current show flag over the renderer changes just made.
                contentShown = _shouldShowContent;
            }
            else
            {
                // Reached when the model never arrived or was already cleaned up; it reads the
                // first content setup's title.
                Debug.Log("FinishLoadingProcedure modelGO NULL of " + _viewerRoot.ContentViewerSetup.ContentSetups[0].File.GetDisplayTitle() );
            }
            MonoSingleton<ContentSpaceManager>.Instance.UnregisterModelLoading(this);

            
            transform.localPosition = Vector3.zero;

            // On error the model is destroyed before the error callback, so the callback sees no
            // model.
            if (synergyHttpError != null)
            {
                CleanupModel();
                _onContentError.Invoke(synergyHttpError);
            }
            else
            {
                //Setup animationUI
                if (HasAnimation)
                {
                    GameObject animationUiObject = _viewerRoot.AddCustomContentUiObject(_animationControllerUIPrefab);
                    _animationUI = animationUiObject.GetComponent<ContentAnimationControlUI>();
                    SetupModelAnimationState();

                    OnAnimationUIAdded?.Invoke();
                    _animationUI.SetEnvironmentLocked(IsEnvironmentLocked);
                }
                
                _onContentLoadFinished.Invoke();
            }
        }

        private void SetupModelAnimationState()
        {
            // Seeds the state from the stored setup with SetWithoutNotify inside one CallbackAsOne
            // call, then hands it to the UI.
            SynergyStateManager.CallbackAsOne(() =>
            {
                ModelAnimationState.PlayState.SetWithoutNotify(ModelViewerSetup.AnimationState);
                ModelAnimationState.Progress.SetWithoutNotify(ModelViewerSetup.AnimationProgress);
                ModelAnimationState.Reverse.SetWithoutNotify(ModelViewerSetup.AnimationReverse);
                ModelAnimationState.Clip.SetWithoutNotify(ModelViewerSetup.AnimationClip);
                ModelAnimationState.WrapMode.SetWithoutNotify(ModelViewerSetup.AnimationWrapMode);
            });
            _animationUI.InjectModelAnimationState(ModelAnimationState);
        }

        public void DestroyViewer()
        {
            if (PlatformState.IsQuitting)
                return;
            
            CleanupModel();
            // Makes a ContentReady that is still in flight discard its model.
            _markedDeleted = true;
            
            if (MonoSingleton<ContentSpaceManager>.SafeInstance != null)
            {
                MonoSingleton<ContentSpaceManager>.SafeInstance.UnregisterModelLoading(this);
            }

            // Environment viewers also unload the scene their bundle referenced.
            if (IsEnvironmentViewer && _sceneName != null)
            {
                Debug.Log("Detected need to unload  scene " + _sceneName);
                ModelViewerUtility.UnloadScene(_sceneName);
                _sceneName = null;
            }

            ContentSystemManager.DoGarbageCollect();
        }

        private void CleanupModel()
        {
            // Nothing is destroyed while quitting; otherwise the model is destroyed and its
            // reference cleared.
            if (PlatformState.IsQuitting)
            {
                return;
            }
            Debug.Log("CleanupModel of " + _viewerRoot.ContentViewerSetup.ContentSetups[0].File.GetDisplayTitle() );
            Destroy(_modelGameObject);
            _modelGameObject = null;
        }
    }
}
