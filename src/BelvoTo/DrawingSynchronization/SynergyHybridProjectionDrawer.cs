/*
 * Draws strokes that either stick to a 2D content surface or, when the tracer starts away from any
 * valid surface, float freely in 3D with a pipe shape and a separate material.
 * SetForcedDrawingState is the entry point: when a stroke starts it tests the tracer position,
 * picks 2D or 3D mode, refuses forbidden targets with fade popups, and swaps shape and material
 * through UpdateState. While points are traced, the ValidatePosition and GetPointRotation
 * overrides let 3D points through unchanged, and the first points after each new extruder spawn a
 * 3D drawing viewer. Reparent moves a 2D stroke's container under a drawing viewer of the hit
 * content and holds that viewer's owner lock until tracing stops or another viewer is hit.
 */
using System.Collections.Generic;
using Synergy.Common.Multiplayer;
using Synergy.Modules.PopupSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSystem;
using BelvoTo.DrawingSystem.Implementations;
using BelvoTo.Utilities;
using Material = UnityEngine.Material;

namespace BelvoTo.DrawingSynchronization {
    public class SynergyHybridProjectionDrawer : SurfaceProjectionDrawer
    {

        /// <summary>
        /// Set when a forced drawing starts off any valid surface; it switches ValidatePosition and
        /// GetPointRotation to free 3D behaviour and keeps its value after the stroke ends until
        /// the next start or ForceStopDrawing.
        /// </summary>
        private bool _3DMode;
        private bool _ForcedDrawing;
        private IContentViewer _3DHolder;

        private ExtrudeShape _3dShape;
        private ExtrudeShape _defaultShape;
        
        
        /// <summary>
        /// Records which shape and material pair was last pushed to the base class, so UpdateState
        /// can skip swaps that change nothing; unlike _3DMode it persists between strokes.
        /// </summary>
        private bool _currentShape3D;
        private SynergyDrawingIndicator _synergyDrawingIndicator;
        /// <summary>
        /// When false, a start away from any surface is refused and a popup explains which content
        /// type or missing surface caused it.
        /// </summary>
        private bool _allow3D;
        private Material _3DMaterial;
        private Material _2DMaterial;
        /// <summary>
        /// Viewer whose owner lock this drawer currently holds; Reparent replaces it and
        /// OnStopTracing releases it.
        /// </summary>
        private NetworkedViewerController _lockedViewer;

        public bool Is3DMode => _3DMode;


        /// <summary>
        /// Rotates a stroke direction 90 degrees about world Y to get an up vector, e.g. a
        /// direction of (1,0,0) gets an up of (0,0,-1).
        /// </summary>
        private readonly Quaternion _lookNormalizer = Quaternion.Euler(0,90,0);

        private SynergyPopup _2DOnlyAllowedPopup;
        private SynergyPopup _3DNotAllowedPopup;
        private SynergyPopup _IotNotAllowedPopup;
        private SynergyPopup _scenarioNotAllowedPopup;
        private SynergyPopup _PortalNotAllowedPopup;
        private SynergyPopup _viewerLockedPopup;

        public SynergyHybridProjectionDrawer(
            Transform tracer,
            ExtrudeShape shape,
            float distanceThresholdInMeters,
            float colliderThreshold,
            Material material = null,
            bool reparentOnStopTrace = false,
            Material indicatorLineMaterial = null,
            Material drawingMaterial3D = null,
            Transform parentAnchor = null) : 
            base(
                tracer, 
                shape, 
                distanceThresholdInMeters, 
                colliderThreshold, 
                material, 
                reparentOnStopTrace,
                indicatorLineMaterial, 
                parentAnchor)
        {
            _defaultShape = shape;
            // The pipe uses the same thickness as the 2D shape, so a stroke keeps its width when
            // the mode changes.
            _3dShape = ExtrudeShape.GetShape(DrawShapeType.Pipe, _defaultShape.Thickness);

            _2DMaterial = material;
            _3DMaterial = drawingMaterial3D;
            
            // ExtruderCreated raises a flag that the next PointsAdded consumes, so
            // CreateNew3DDrawing runs at most once per extruder, and only once that extruder
            // actually receives points.
            OnPointsAdded += PointsAdded;
            OnNewExtruderCreated += ExtruderCreated;
            
        }

        
        private bool _createNew;
        private void ExtruderCreated(PointExtruder obj) {
            _createNew = true;
        }

        private void PointsAdded(List<OrientedPoint> obj) {
            if (!_createNew) return;
            _createNew = false;
            
            // Only forced 3D strokes get a viewer here; 2D strokes get theirs in Reparent.
            if (_3DMode && _ForcedDrawing) {
                CreateNew3DDrawing();
            }
        }

        internal void SetAllow3D(bool allow3D) {
            _allow3D = allow3D;
        }

        protected override bool _addCollider => true;
        protected override int _colliderLayer => LayerMask.NameToLayer("Drawing");

        public void SetMaterial (Material _2d, Material _3d){
            _3DMaterial = _3d;
            _2DMaterial = _2d;
            // Applies whichever material matches the shape currently in use, so new materials take
            // effect without waiting for a mode change.
            base.SetMaterial(_currentShape3D ? _3DMaterial: _2DMaterial);
        }
        
        /// <summary>
        /// Returns whether forced drawing is on afterwards, so false means the start was refused;
        /// asking for the current state returns at once with no side effects.
        /// </summary>
        public bool SetForcedDrawingState(bool on) {
            if (on == _ForcedDrawing) {
                return _ForcedDrawing;
            }

            _ForcedDrawing = on;

            var commonSettings = new PopupSettings {
                MessageType = PopupManager.MessageType.message
            };
            
            if (on) {
                bool validPosition = IsPositionValid(_tracer.position, out var surface, true);
                // Failing the surface test is what selects 3D mode; a valid surface leads to the
                // 2D checks below.
                _3DMode = !validPosition;
                if (_3DMode) {
                    var temp = EventSystem.current.currentSelectedGameObject;
                    // If the event system's selected object sits on the "UI" layer, the start is
                    // refused without any popup.
                    if(temp!=null && temp.layer == LayerMask.NameToLayer("UI")) {
                        ForceStopDrawing();
                        return false;
                    }
                    if (_allow3D) {
                        // Even with 3D allowed locally, the shared session state can forbid it for
                        // everyone.
                        if (!ContentSpaceManager
                            .GetManager<SharedSessionStateManager>()
                            .State.ThreeDeeDrawingAllowed) {
                            ForceStopDrawing();
                            if (!_3DNotAllowedPopup) {
                                _3DNotAllowedPopup = PopupManager.Instance.CallFadePopup(new PopupSettings {
                                    Message = "3D drawing not allowed",
                                    MessageType = PopupManager.MessageType.message,
                                });
                            }
                            
                            return false;
                        }

                        // When already on the pipe shape only a fresh extruder is started;
                        // otherwise UpdateState swaps in the pipe shape and 3D material.
                        if (!_currentShape3D) {
                            UpdateState(true);
                        }
                        else {
                            StartNewExtruder();
                        }
                    }
                    else {
                        // 3D is not allowed here, so the stroke is stopped and a popup names the
                        // reason: the type of content hit, or that no surface was hit.
                        ForceStopDrawing();
                        if (surface != null) {
                            var viewer = surface.GetComponentInParent<ContentDrawingUI>().GetRootViewer();
                            try {
                                // A viewer that is not a ViewerRoot makes test null, so reading
                                // MediaType throws and the catch only logs.
                                var test = viewer as ViewerRoot;
                                Debug.Log("type: " + test.MediaType.ToString());
                                // Only IoT dashboards, models and portals have a message; other
                                // content types refuse silently. The model case shares its popup
                                // field with the session refusal above, so either one suppresses
                                // the other.
                                if (test.MediaType == ContentType.IotDashboard && !_IotNotAllowedPopup) {
                                    commonSettings.Message = "You can't draw on IoT dashboards";
                                    _IotNotAllowedPopup = PopupManager.Instance.CallFadePopup(commonSettings);
                                }
                                
                                if (test.MediaType == ContentType.Model && !_3DNotAllowedPopup ) {
                                    commonSettings.Message = "You can't draw on 3D models";
                                    _3DNotAllowedPopup = PopupManager.Instance.CallFadePopup(commonSettings);
                                }

                                if (test.MediaType == ContentType.Portal && !_PortalNotAllowedPopup ) {
                                    commonSettings.Message = "You can't draw on portals";
                                    _PortalNotAllowedPopup = PopupManager.Instance.CallFadePopup(commonSettings);
                                }
                                
                            }
                            catch {
                                Debug.Log("viewer does not have viewer root");
                            }
                        }
                       else {
                           if (!_2DOnlyAllowedPopup ) {
                               commonSettings.Message = "PC can only draw on 2D viewers";
                               _2DOnlyAllowedPopup = PopupManager.Instance.CallFadePopup(commonSettings);
                           }
                        }
                    }
                }
                else {
                    
                    // A surface that is not drawable, such as one on a locked viewer, refuses the
                    // start before any other 2D check.
                    if (DrawingPenTip.IsSurfaceDrawable(surface) == false) 
                    {
                        ForceStopDrawing();
                        if (!_viewerLockedPopup) {
                            commonSettings.Message = "This Viewer is locked";
                            _viewerLockedPopup = PopupManager.Instance.CallFadePopup(commonSettings);
                        }
                        return false;
                    }


                    if (surface != null) {
                        var viewer = surface.GetComponentInParent<ContentDrawingUI>().GetRootViewer();
                        try {
                            var test = (viewer as ViewerRoot);
                            // Scenario steps refuse drawing even when the surface itself is
                            // drawable.
                            if (test.IsScenarioStep) {
                                if (!_scenarioNotAllowedPopup ) {
                                    commonSettings.Message = "You can't draw on scenario steps";
                                    _scenarioNotAllowedPopup = PopupManager.Instance.CallFadePopup(commonSettings);
                                }
                                ForceStopDrawing();
                                return false;
                            }
                        }
                        catch {
                            Debug.Log("viewer does not have viewer root");
                        }
                    }
                    // Returns to the flat shape and 2D material if the previous stroke was 3D.
                    UpdateState(false);
                }
            }
            else {
                // Ending a stroke starts a fresh extruder so the next stroke does not continue
                // this one.
                StartNewExtruder();
                UpdateState(_currentShape3D);
            }

            return _ForcedDrawing;
        }
        
        
        /// <summary>
        /// Clears only the mode flags; the shape and material last applied stay in place.
        /// </summary>
        private void ForceStopDrawing() {
            _3DMode = false;
            _ForcedDrawing = false;
        }

        /// <summary>
        /// Chooses the pipe shape with the 3D material, or the original shape with the 2D material,
        /// and hands both to the base class together.
        /// </summary>
        private void UpdateState(bool _3d) {
            if (_currentShape3D == _3d) return;
            _currentShape3D = _3d;

            ExtrudeShape shape;
            Material material;
            if (_3d) {
                shape = _3dShape;
                material = _3DMaterial;
            }
            else {
                shape = _defaultShape;
                material = _2DMaterial;
            }
            
            base.SetShapeAndMaterial(shape,material);
        }

        

        void CreateNew3DDrawing() {
            var pos = Vector3.zero;
            var rot = Quaternion.identity;
            // The container is read before spawning because the callback may run later, after the
            // base class has moved on to another container.
            var drawingContainer = base.GetDrawingContainer();
            // Spawns a drawing viewer at the world origin with identity rotation, then reparents
            // the stroke container under it in the callback.
            DrawingSystem.Instance.SpawnDrawing(pos, rot, "" ,
                (viewer) => {
                    ReparentNew3DDrawing(viewer, drawingContainer);
                });
        }
        
        void ReparentNew3DDrawing(IContentViewer contentViewer , GameObject drawingContainer) {
            var mono = contentViewer as MonoBehaviour;
            var rootTransform = mono.transform;
            
            // The viewer root is reset to the origin pose before reparenting, matching the pose it
            // was spawned with.
            rootTransform.position = Vector3.zero;
            rootTransform.rotation = Quaternion.identity;
            
            ReparentDrawingToSpecific(mono.transform, drawingContainer);
        }
        
        void ReparentNew2DDrawing(IContentViewer contentViewer, GameObject container) {
            var mono = contentViewer as MonoBehaviour;
            ReparentDrawingToSpecific(mono.transform, container);
        }

        public override void SetDrawingIndicatorColor(Color color) {
            base.SetDrawingIndicatorColor(color);
            if (_synergyDrawingIndicator != null) _synergyDrawingIndicator.SetColor(color);
        }
        
        internal void SetDrawingIndicatorTracing(bool tracing) {
            if (_synergyDrawingIndicator != null) _synergyDrawingIndicator.SetTracing(tracing);
        }
        
        protected override GameObject CreateDrawingIndicator(
            Transform tracer, 
            ExtrudeShape shape, 
            Material pointMaterial, 
            Material lineMaterial)
        {
            // Clearing first keeps at most one indicator and one SynergyDrawingIndicator alive at
            // a time.
            if (_drawingIndicator != null) ClearDrawingIndicator();
            
            var indicator = base.CreateDrawingIndicator(tracer, shape, pointMaterial, lineMaterial);
            // The extra indicator is added only when a line material is given, with a fixed width
            // of .005.
            if (lineMaterial != null) {
                _synergyDrawingIndicator = indicator.AddComponent<SynergyDrawingIndicator>();
                _synergyDrawingIndicator.Init(indicator.transform, tracer.parent, pointMaterial, lineMaterial, .005f);
            }

            return indicator;
        }
        
        protected override void ClearDrawingIndicator() {
            if (_synergyDrawingIndicator != null) {
                // Cleanup runs before the component is destroyed, and the field is nulled so the
                // colour and tracing setters skip it afterwards.
                _synergyDrawingIndicator.CleanupBeforeDestroy();
                UnityEngine.Object.Destroy(_synergyDrawingIndicator);
                _synergyDrawingIndicator = null;
            }

            base.ClearDrawingIndicator();
        }

        protected override bool ValidatePosition(Vector3 position, out Vector3 currentPosition) {
            // In 3D mode every position is accepted unchanged, since there is no surface to
            // project onto.
            if (_3DMode) {
                currentPosition = position;
                return true;
            }
            else {
                return base.ValidatePosition(position, out currentPosition);
            }
        }

        protected override Quaternion GetPointRotation(Vector3 currentDirection) {
            if (_3DMode) {
                // Looks along the stroke direction with the rotated up vector from
                // _lookNormalizer; 2D mode keeps the base rotation.
                var rotation  = Quaternion.LookRotation(currentDirection, _lookNormalizer * currentDirection);
                return rotation;
            }
            return base.GetPointRotation(currentDirection);
        }
        

        protected override void Reparent(Projection2DSurface newParentSurface)
        {
            // A null surface leaves the container where it is.
            if (newParentSurface != null) 
            {
                GameObject drawingContainer = GetDrawingContainer();
                if (drawingContainer == null) return;
                
                var viewer = newParentSurface.GetComponentInParent<ContentDrawingUI>().GetRootViewer();

                ViewerRoot viewerRoot;
                if ((viewerRoot = viewer as ViewerRoot) != null) {
                    // On moving to another viewer, the old lock is released before the new one is
                    // grabbed, e.g. going from viewer A to viewer B releases A then locks B;
                    // staying on the same viewer grabs nothing new.
                    if (_lockedViewer != null && _lockedViewer != viewerRoot) {
                        _lockedViewer.ReleaseOwnerLock();
                        _lockedViewer = null;
                    }

                    if (_lockedViewer != viewerRoot) {
                        _lockedViewer = viewerRoot.GetComponent<NetworkedViewerController>().GrabOwnerLock();
                    }
                }

                var rootTransform = (viewer as MonoBehaviour).transform;
                
                // A container already under this viewer's root needs no move.
                if (drawingContainer.transform.IsChildOf(rootTransform)) return;

                var viewerID = viewer.UniqueID;
                // An existing drawing viewer under the root is reused; only when none exists is a
                // new one spawned at the root's pose with the root viewer's ID.
                var existingDrawingViewer = rootTransform.GetComponentInChildren<DrawingViewer>();
                if (existingDrawingViewer != null) {
                    Debug.Log("Reparent to existing Viewer");
                    ReparentNew2DDrawing(existingDrawingViewer.GetComponentInParent<SimpleViewerRoot>(), GetDrawingContainer());
                    viewerRoot?.BoundsVisibilityUpdated(false);
                    return;
                }

                // Captured now so the callback reparents this stroke's container even if it runs
                // later.
                var container = GetDrawingContainer();
                Debug.Log("Spawning new Viewer");
                DrawingSystem.Instance.SpawnDrawing(rootTransform.position, rootTransform.rotation, viewerID,
                    (simpleViewer) => {
                        var viewerTransform = ((MonoBehaviour)simpleViewer).transform;
                        viewerTransform.position = rootTransform.position;
                        viewerTransform.rotation = rootTransform.rotation;
                        
                        ReparentNew2DDrawing(simpleViewer, container);
                        viewerRoot?.BoundsVisibilityUpdated(false);
                    });
            }
        }

        /// <summary>
        /// The owner lock lasts only while tracing, so it is released here as well as when Reparent
        /// switches viewers.
        /// </summary>
        protected override void OnStopTracing() {
            base.OnStopTracing();
            
            if (_lockedViewer != null) {
                _lockedViewer.ReleaseOwnerLock();
                _lockedViewer = null;
            }
        }
    }
}
