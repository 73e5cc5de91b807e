/*
 * Builds a line mesh by following a tracer Transform each frame and feeding pairs of oriented
 * points into a PointExtruder. Tracing moves through three handlers subscribed one at a time to
 * UnitySystem.OnUpdate: FindFirstPosition anchors a start point, FindFirstDirection waits until
 * the tracer has moved far enough to give a direction, and Update then stretches the end point,
 * adding a new node when the direction changes. Subclasses supply point rotation and position
 * validation. Changing shape or material, or calling Reset, releases the current extruder and
 * starts a new one, optionally giving each new one a material copy with a higher render queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.UnityHook;
using BelvoTo.UnityReferences;

namespace BelvoTo.DrawingSystem
{
    
    public abstract class BaseTransformDrawBehaviour
    {
        /// <summary>
        /// Raised from the base constructor before any field is set, so handlers receive an
        /// instance that has no tracer, shape or extruder yet.
        /// </summary>
        public static event Action<BaseTransformDrawBehaviour> OnInstanceCreated;
        public         Action<List<OrientedPoint>>        OnPointsAdded;
        public         Action<PointExtruder>              OnNewExtruderCreated; 
        public         Action<Transform>                  OnReparent;
        public         Action                             OnReset;
        public         Action<PointExtruder>              OnExtruderReleased;
        
        private const float MinDrawDistanceInMeters = 0.001f;
        /// <summary>
        /// 0.001 m squared gives 0.000001; comparing squared lengths avoids a square root.
        /// </summary>
        private const float MinSqrDrawDistance      = MinDrawDistanceInMeters * MinDrawDistanceInMeters;
        /// <summary>
        /// Directions are unit vectors, so their dot product is at most 1; only a direction
        /// matching the previous one exactly reaches 1 and extends the current segment, and any
        /// other turn starts a new node.
        /// </summary>
        private const float CurveDotThreshold       = 1;
        
        private const int InternalPointCount = 2;

        protected readonly Transform _tracer;

        protected PointExtruder _extruder;
        
        private Material              _material;
        private Material              _renderQueueBaseMaterial;
        private Material              _renderQueueCopyMaterial;

        /// <summary>
        /// Tells the drawer that he should start drawing, but only once he has
        /// found his first draw position.
        /// </summary>
        private          bool                 _isTracing;
        private          bool                 _pauseUpdate;
        private readonly bool                 _autoDestroy;
        /// <summary>
        /// Always holds exactly two entries: index 0 is the current start point and index 1 the
        /// current end point, passed together to the extruder.
        /// </summary>
        private readonly List<OrientedPoint>  _internalPoints = new List<OrientedPoint>(InternalPointCount);
        private readonly Transform            _parentAnchor;

        /// <summary>
        /// Drawing while the tracer position validates; Yielding after a failed validation, which
        /// makes the next valid frame restart at FindFirstPosition.
        /// </summary>
        private DrawState                             _curState = DrawState.Drawing;
        /// <summary>
        /// Added to the base material's render queue for the next extruder, then raised by one.
        /// </summary>
        private int                                   _renderQueueIncrement;
        private bool                                  _doIncrementRenderQueue;
        private ExtrudeShape       _shape;
        private Vector3                               _previousDrawDir;
        private OrientedPoint                         CurrentStartPoint
        {
            set => _internalPoints[0] = value;
            get => _internalPoints[0];
        }

        public PointExtruder CurrentExtruder => _extruder;

        private OrientedPoint                         CurrentEndPoint
        {
            set => _internalPoints[1] = value;
            get => _internalPoints[1];
        }

        public bool IsTracing
        {
            // Reports false while paused, even if tracing was started.
            get => _isTracing && !_pauseUpdate;
            private set => _isTracing = value;
        }

        public bool PauseUpdate
        {
            set
            {
                if (_pauseUpdate == value)
                    return;

                _pauseUpdate = value;

                // Unpausing restarts from FindFirstPosition, so the line resumes from a fresh
                // start point instead of joining to where the tracer was before the pause.
                if (!value)
                    SetUpdateAction(FindFirstPosition);
                else
                    SetNoUpdateAction();
            }
            get => _pauseUpdate;
        }

        /// <summary>
        /// The single handler currently subscribed to UnitySystem.OnUpdate, kept so it can be
        /// unsubscribed.
        /// </summary>
        private UnitySystem.MonoSystemEventHandler _currentSubbedAction;

        /// <summary>
        /// Subclasses override these to make each new extruder build a collider on the given layer.
        /// </summary>
        protected virtual bool _addCollider   => false;
        protected virtual int  _colliderLayer => 0;

        protected BaseTransformDrawBehaviour(Transform tracer, ExtrudeShape shape, Material material = null,
                                             bool autoDestroyEmptyObjects = true, Transform withParentAnchor = null)
        {
            OnInstanceCreated?.Invoke(this);
            
            // Filling both slots with null lets the index-based properties assign into the list;
            // without it the first set would throw.
            for (int i = 0; i < InternalPointCount; i++)
            {
                _internalPoints.Add(null);
            }

            _parentAnchor = withParentAnchor;
            _tracer       = tracer;
            _shape        = shape;
            _material     = material;
            _autoDestroy  = autoDestroyEmptyObjects;
            // _isTracing is still false here, so FindFirstPosition returns without effect each
            // frame until StartTracing is called.
            StartNewExtruder();
            SetUpdateAction(FindFirstPosition);
        }

        protected void SetShapeAndMaterial(ExtrudeShape shape, Material material)
        {
            // The shape is set without reset so that the material change below performs the only
            // extruder restart.
            SetShape(shape, false);
            SetMaterial(material);
        }

        protected void SetRenderOrderState(bool manageRenderQueue, int initialIncrement = 0)
        {
            // Takes effect at the next StartNewExtruder.
            _doIncrementRenderQueue = manageRenderQueue;
            _renderQueueIncrement   = initialIncrement;
        }

        protected void SetMaterial(Material material, bool reset = true)
        {
            _material = material;

            if (!reset)
                return;

            // IsTracing is read before StopTracing clears it, so tracing resumes on the new
            // extruder only if it was running and not paused.
            bool wasTracing = IsTracing;
            StopTracing();
            StartNewExtruder();

            if (wasTracing)
                StartTracing();
        }

        protected void SetShape(ExtrudeShape newShape, bool reset = true)
        {
            _shape = newShape;

            if (!reset)
                return;

            bool wasTracing = IsTracing;
            StopTracing();
            StartNewExtruder();

            if (wasTracing)
                StartTracing();
        }

        /// <summary>
        /// Uses a material from PointExtruder.CreateFallbackMaterial for the given color and no
        /// parent anchor.
        /// </summary>
        protected BaseTransformDrawBehaviour(Transform tracer, ExtrudeShape shape, Color col, bool autoDestroyEmptyObjects = true) : this(tracer, shape,
                                                    PointExtruder.CreateFallbackMaterial(col),
                                                    autoDestroyEmptyObjects, null) {}

        /// <summary>
        /// Receives the normalized direction from the start point to the tracer.
        /// </summary>
        protected abstract Quaternion GetPointRotation(Vector3 currentDirection);

        /// <summary>
        /// Receives the tracer's world position; returning false skips the frame, otherwise the out
        /// value is the position drawn at.
        /// </summary>
        protected abstract bool ValidatePosition(Vector3 position, out Vector3 currentPosition);

        public void StartNewExtruder()
        {
            // Releasing raises ExtruderReleased, which may destroy the old container if it is
            // empty.
            if (_extruder != null)
                _extruder.Release();

            if (_doIncrementRenderQueue)
            {
                // A material that differs from the last copy is a newly set one and becomes the
                // base; otherwise the existing base is copied again so offsets do not stack across
                // copies. Example: base queue 3000 and initial increment 0 give 3000, then 3001,
                // then 3002.
                if (_material != _renderQueueCopyMaterial)
                    _renderQueueBaseMaterial = _material;
                _material               = new Material(_renderQueueBaseMaterial);
                _material.renderQueue  += _renderQueueIncrement;
                _renderQueueIncrement  += 1;
                _renderQueueCopyMaterial = _material;
            }

            _extruder = new PointExtruder(_shape, _material, _parentAnchor, _addCollider,
                                          _colliderLayer, _parentAnchor != null);
            _extruder.OnPointsAdded += OnPointsAddedToExtruder;
            _extruder.OnReleased += ExtruderReleased;
            OnNewExtruderCreated?.Invoke(_extruder);
        }

        private void ExtruderReleased(PointExtruder extruder)
        {
            OnExtruderReleased?.Invoke(extruder);
            
            // Only empty drawings are destroyed, so an extruder that received points keeps its
            // container.
            if (_autoDestroy && extruder.IsEmpty())
            {
                var go = extruder.GetDrawingContainer();
                if (go != null)
                    UnityEngine.Object.Destroy(go);
            }
        }

        private void OnPointsAddedToExtruder(List<OrientedPoint> orientedPoints)
        {
            OnPointsAdded?.Invoke(orientedPoints);
        }

        private void SetNoUpdateAction()
        {
            if (_currentSubbedAction != null)
            {
                UnitySystem.OnUpdate -= _currentSubbedAction;
                _currentSubbedAction = null;
            }
        }

        private void SetUpdateAction(UnitySystem.MonoSystemEventHandler action)
        {
            // Unsubscribing first keeps at most one handler running; while paused nothing is
            // subscribed.
            SetNoUpdateAction();
            if (_pauseUpdate)
                return;

            if (action != null)
            {
                _currentSubbedAction =  action;
                UnitySystem.OnUpdate += _currentSubbedAction;
            }
        }

        private void GenerateNewPoints(bool nodeConnection)
        {
            // Refreshes the segment just finished before the pair is replaced.
            _extruder.UpdatePoints(InternalPointCount);

            // The new start point sits on the old end point and carries nodeConnection; the end
            // point starts at the same place, and the appended pair is stretched by the next
            // Update.
            CurrentStartPoint = new OrientedPoint(CurrentEndPoint.Position, CurrentEndPoint.Rotation, nodeConnection);
            CurrentEndPoint   = new OrientedPoint(CurrentEndPoint.Position, CurrentEndPoint.Rotation, true); 

            _extruder.AddPointsFromWorldSpace(_internalPoints);
        }

        private void FindFirstDirection()
        {
            if (!Validate())
                return;

            if (!ValidatePosition(_tracer.position, out var currentPos))
                return;

            // Measured from the anchored start point, not from the previous frame, so slow
            // movement accumulates until it passes the 1 mm threshold.
            _previousDrawDir = currentPos - CurrentStartPoint.Position;

            if (_previousDrawDir.sqrMagnitude > MinSqrDrawDistance)
            {
                _previousDrawDir     = _previousDrawDir.normalized;
                var tracerRot        = GetPointRotation(_previousDrawDir);
                CurrentStartPoint.Set(tracerRot);
                CurrentStartPoint.Set(false);
                CurrentEndPoint      = new OrientedPoint(currentPos, tracerRot, true);
                // The first segment is appended to the extruder, and from now on Update handles
                // each frame.
                _extruder.AddPointsFromWorldSpace(_internalPoints);
                SetUpdateAction(Update);
            }
        }

        private void FindFirstPosition()
        {
            if (!Validate())
                return;

            if (!ValidatePosition(_tracer.position, out var currentPos))
                return;

            // Both points start at the tracer position with identity rotation, which is replaced
            // once a direction is known.
            CurrentStartPoint    = new OrientedPoint(currentPos, QuaternionReferences.Identity, true);
            CurrentEndPoint      = new OrientedPoint(currentPos, QuaternionReferences.Identity, true);
            SetUpdateAction(FindFirstDirection);
        }

        private bool Validate()
        {
            // Unity's == treats destroyed objects as null, so a destroyed tracer or drawing
            // container stops tracing instead of drawing into nothing.
            if (_tracer == null || _extruder.GetDrawingContainer() == null)
            {
                StopTracing();
                return false;
            }

            return IsTracing;
        }

        private enum DrawState
        {
            Yielding, Drawing
        }

        private void Update()
        {
            if (!ValidateCurrentPosition(out var currentPosition))
                return;

            // Example: start at (0,0,0) and tracer at (0,0,0.0005) give a squared length of
            // 0.00000025, below 0.000001, so the frame is skipped.
            var posDelta                = currentPosition - CurrentStartPoint.Position;

            // if we are not long enough, drop out going further
            if (posDelta.sqrMagnitude < MinSqrDrawDistance)
                return;

            posDelta = posDelta.normalized;

            var newDrawPointRot = GetPointRotation(posDelta);

            // The end point follows the tracer, and both points take the rotation of the
            // start-to-tracer direction.
            CurrentEndPoint.Set(currentPosition);
            CurrentStartPoint.Set(newDrawPointRot);
            CurrentEndPoint.Set(newDrawPointRot);
            
            var dot = Vector3.Dot(posDelta, _previousDrawDir);
            if (dot < CurveDotThreshold) // Set a new node
            {
                // A turn leaves the current segment in place and starts a new pair at the current
                // end point; the new direction becomes the reference for the next comparison.
                GenerateNewPoints(true);
                _previousDrawDir = posDelta;
            }
            else // curve line
                _extruder.UpdatePoints(InternalPointCount - 1);

            _extruder.Draw();
        }


        private bool ValidateCurrentPosition(out Vector3 validatedPosition)
        {
            // Zero is assigned first so the out parameter has a value when Validate fails.
            validatedPosition = Vector3References.Zero;
            if (!Validate())
                return false;
            
            //Do yield to work again from zero
            if (!ValidatePosition(_tracer.position, out validatedPosition) || !IsTracing)
            {
                _curState = DrawState.Yielding;
                return false;
            }
            else if(_curState == DrawState.Yielding)
            {
                _curState = DrawState.Drawing;
                SetUpdateAction(FindFirstPosition);
                return false;
            }

            return true;
        }
        
        public void Reset(bool ignoreCallback = false)
        {
            // OnReset fires before the old extruder is released; tracing restarts even if it was
            // stopped.
            if (!ignoreCallback)
                OnReset?.Invoke();
            
            StopTracing();
            StartNewExtruder();
            StartTracing();
        }

        public void StopTracing()
        {
            IsTracing = false;
            SetNoUpdateAction();
            OnStopTracing();
        }
        
        protected virtual void OnStopTracing() {}
        
        public void StartTracing()
        {
            // Prevents re-subscribing and re-raising OnStartTracing; while paused IsTracing is
            // false, so the call proceeds.
            if(IsTracing)
                return;
            
            IsTracing = true;
            SetUpdateAction(FindFirstPosition);
            OnStartTracing();
        }
        
        protected virtual void OnStartTracing() {}


        public GameObject GetDrawingContainer() => _extruder.GetDrawingContainer();

        public List<List<OrientedPoint>> GetAllPoints() => _extruder.GetAllPoints();

        public PointExtruder GetCurrentExtruder() => _extruder;

        public void ReparentDrawingTo(Transform newParent) =>
            ReparentDrawingToSpecific(newParent, GetDrawingContainer());
        
        public void ReparentDrawingToSpecific(Transform newParent, GameObject drawObject)
        {
            // A missing container means the drawing is gone, so a fresh extruder and tracing start
            // instead of reparenting.
            if (drawObject == null)
            {
                Reset();
                return;
            }

            var container = drawObject.transform;
            // IsChildOf is also true when the container is newParent itself or deeper below it;
            // then nothing changes and OnReparent is not raised.
            if (container.IsChildOf(newParent))
                return;

            ReparentWithDrawingContainer(newParent, container);
            OnReparent?.Invoke(newParent);
        }

        public static GameObject ReparentWithDrawingContainer(Transform simpleRootViewerTransform, Transform drawingContainer)
        {
            GameObject containerKeeper;

            // Reuses a DrawingObject found on the new parent or below it, so reparented drawings
            // share one keeper.
            var drawingObject =
                simpleRootViewerTransform.GetComponentInChildren<DrawingObject>();
            
            if (drawingObject != null)
                containerKeeper = drawingObject.gameObject;
            else
            {
                // A new keeper takes the parent's world pose so its local space matches the
                // parent.
                containerKeeper = new GameObject("DrawingContainerKeeper");
                containerKeeper.transform.position = simpleRootViewerTransform.transform.position;
                containerKeeper.transform.rotation = simpleRootViewerTransform.transform.rotation;
                containerKeeper.AddComponent<DrawingObject>();
            }

            if (containerKeeper.transform.parent != simpleRootViewerTransform)
                containerKeeper.transform.SetParent(simpleRootViewerTransform);

            // The container keeps its world pose, so the drawing stays where it is.
            drawingContainer.SetParent(containerKeeper.transform, true);
            return containerKeeper;
        }
    }
}
