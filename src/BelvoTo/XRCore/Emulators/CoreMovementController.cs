/*
 * Moves an XR rig's head and foot transforms and keeps the foot on floor geometry found by physics
 * raycasts. The FloorRaycastSettings entries have their masks merged to find any floor, and the
 * layer of the collider hit picks which entry governs later probes through
 * _currentFloorRaycastSettings. Callers place the rig with SetFootPosition, SetRotation,
 * SetLookDirection or RestorePose; SetFootPosition snaps onto the floor unless fly mode is on.
 * Speed, fly mode and the enabled flag are held here for subclasses, which also use
 * GetCollisionCorrectedPosition and HasFloorAtPosition while moving.
 */
#region Header
using System;
using Synergy.SynergyAppState;
using UnityEngine;

#endregion

namespace BelvoTo.XRCore.Emulators
{
    public class CoreMovementController : MonoBehaviour
    {
        #region Constants

        /// <summary>
        /// Vertical distance in meters above and below the foot from which MoveToFloor starts its
        /// down and up raycasts.
        /// </summary>
        protected const float SET_POSITION_Y_RAYCAST_ORIGIN_OFFSET = 1f;

        #endregion

        #region Editor fields

        [Header("Collision")]
        [SerializeField]
        protected float _collisionRadius = 0.3f;
        [SerializeField]
        protected LayerMask _collisionLayerMask = default(LayerMask);
        [SerializeField]
        protected float _collisionHeightAboveFloor = 1.5f;

        /// <summary>
        /// Indexed by SpeedIndex; the default index 2 selects 3.5 m/s and index 0 stands still.
        /// </summary>
        [Header("Movement speed")]
        [Tooltip("Movement speed in meters per second")]
        [SerializeField]
        protected float[] _speeds = {0.0f, 2.0f, 3.5f, 5.0f};
        [Tooltip("Rotation speed in degrees per second")]
        [SerializeField]
        protected float _rotationSpeed;

        /// <summary>
        /// Head height above the foot is kept within this range; Awake starts it at the midpoint,
        /// 1.7 m with these defaults.
        /// </summary>
        [Header("Head height")]
        [Tooltip("Minimum height from raycast point in meters")]
        [SerializeField]
        protected float _minHeadHeight = 1.5f;
        [Tooltip("Maximum height from raycast point in meters")]
        [SerializeField]
        protected float _maxHeadHeight = 1.9f;

        [Header("Raycast settings")]
        [SerializeField]
        protected FloorRaycastSettings[] _floorRaycastSettings;

        /// <summary>
        /// Optional; when left unassigned the HeadTransform and FootTransform getters fill these in
        /// on first use.
        /// </summary>
        [SerializeField]
        private Transform _headTransform;
        [SerializeField]
        private Transform _footTransform;

        #endregion

        #region Private and protected fields

        protected bool _flying;

        protected int _speedIndex = 2;
        /// <summary>
        /// Set by SetCustomSpeed; while true, Speed ignores SpeedIndex and _speeds.
        /// </summary>
        protected bool _customSpeedsAllowed = false;
        protected float _customSpeed = 0;

        /// <summary>
        /// Settings of the floor last hit by a floor raycast; while null, HasFloorAtPosition
        /// reports floor everywhere.
        /// </summary>
        protected FloorRaycastSettings _currentFloorRaycastSettings;
        /// <summary>
        /// Head height above the foot in meters, changed by subclasses within _minHeadHeight and
        /// _maxHeadHeight.
        /// </summary>
        protected float _currentHeadHeight;

        #endregion

        #region Public fields and properties

        public bool IsEnabled { get; private set; } = true;

        /// <summary>
        /// Falls back to this component's own transform and caches it.
        /// </summary>
        public Transform HeadTransform
        {
            get
            {
                if (_headTransform == null)
                {
                    _headTransform = transform;
                }
                return _headTransform;
            }
        }

        /// <summary>
        /// Falls back to the head's parent, so by default moving the foot carries the head with it.
        /// </summary>
        public Transform FootTransform
        {
            get
            {
                if (_footTransform == null)
                {
                    _footTransform = HeadTransform.parent;
                }
                return _footTransform;
            }
        }

        public bool FlyMode
        {
            get => _flying;
            set
            {
                _flying = value;
                OnFlyModeChanged?.Invoke(_flying);
            }
        }

        /// <summary>
        /// Stored without a range check; an out-of-range index makes Speed return 0.
        /// </summary>
        public int SpeedIndex
        {
            get => _speedIndex;
            set
            {
                _speedIndex = value;
                OnSpeedChanged?.Invoke(_speedIndex);
            }
        }

        /// <summary>
        /// Resolves in order: the custom speed if set, then _speeds[SpeedIndex] if the index is in
        /// range, else 0; e.g. index 2 of the defaults gives 3.5 m/s and index 7 gives 0.
        /// </summary>
        public float Speed
        {
            get
            {
                if (_customSpeedsAllowed)
                {
                    return _customSpeed;
                }
                if (_speedIndex >= 0 && _speedIndex < _speeds.Length)
                {
                    return _speeds[_speedIndex];
                }
                return 0.0f;
            }
        }

        #endregion

        #region Events

        public event Action<bool> OnFlyModeChanged;
        public event Action<int> OnSpeedChanged;

        #endregion

        #region Public methods

        /// <summary>
        /// From this call on, Speed returns customSpeed regardless of SpeedIndex; nothing in this
        /// class clears the flag again.
        /// </summary>
        public void SetCustomSpeed(float customSpeed)
        {
            _customSpeedsAllowed = true;
            _customSpeed = customSpeed;
        }

        #endregion

        #region Unity methods

        /// <summary>
        /// Subclasses must call base.Awake so the head height starts at the middle of its range.
        /// </summary>
        protected virtual void Awake()
        {
            _currentHeadHeight = (_minHeadHeight + _maxHeadHeight) * 0.5f;

        }

        /// <summary>
        /// Only toggles IsEnabled; FlyWalkController reads the flag to ignore movement input while
        /// disabled.
        /// </summary>
        public virtual void Enable()
        {

            IsEnabled = true;
        }

        public virtual void Disable()
        {

            IsEnabled = false;
        }
        #endregion

        #region Pose methods

        /// <summary>
        /// Captures world-space transforms; without a main camera the camera fields become the
        /// origin and identity rotation.
        /// </summary>
        public Pose GetCurrentPose()
        {
            return new Pose
            {
                FootPosition = FootTransform.position,
                FootRotation = FootTransform.rotation,
                HeadPosition = HeadTransform.position,
                HeadRotation = HeadTransform.rotation,
                CameraPosition = Camera.main ? Camera.main.transform.position : Vector3.zero,
                CameraRotation = Camera.main ? Camera.main.transform.rotation : Quaternion.identity
            };
        }

        /// <summary>
        /// A null pose is ignored. The foot is set before the head so that, when the head is a
        /// child of the foot, moving the foot does not shift the restored head; the main camera is
        /// also forced back to perspective.
        /// </summary>
        public void RestorePose(Pose pose)
        {
            if (pose == null)
            {
                return;
            }
            FootTransform.position = pose.FootPosition;
            FootTransform.rotation = pose.FootRotation;
            HeadTransform.position = pose.HeadPosition;
            HeadTransform.rotation = pose.HeadRotation;
            if (Camera.main != null)
            {
                Camera.main.transform.position = pose.CameraPosition;
                Camera.main.transform.rotation = pose.CameraRotation;
                Camera.main.orthographic = false;
            }
        }


        public void SetRotation(Quaternion rotation)
        {
            HeadTransform.rotation = rotation;
        }

        public void SetLookDirection(Vector3 lookDirection)
        {
            HeadTransform.rotation = Quaternion.LookRotation(lookDirection, Vector3.up);
        }

        /// <summary>
        /// Outside fly mode MoveToFloor then moves the point onto the floor hit above or below it,
        /// if any.
        /// </summary>
        public void SetFootPosition(Vector3 position)
        {
            FootTransform.position = position;
            if (!FlyMode)
            {
                MoveToFloor();
            }
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Tries a downward ray from 1 m above the foot, then an upward ray from 1 m below for when
        /// the foot is under or inside floor geometry, both on every floor layer at unlimited
        /// range. On a hit the foot moves to the hit point and that layer's settings become
        /// current; after two misses the foot stays put.
        /// </summary>
        protected void MoveToFloor()
        {
            LayerMask mergedLayerMask = GetMergedFloorRaycastLayerMask();
            Vector3 newPosition = FootTransform.position;
            bool raycastSucceeded;
            RaycastHit hit;
            raycastSucceeded = Physics.Raycast(newPosition + Vector3.up * SET_POSITION_Y_RAYCAST_ORIGIN_OFFSET, Vector3.down, out hit, Mathf.Infinity, mergedLayerMask);
            if (!raycastSucceeded)
            {
                raycastSucceeded = Physics.Raycast(newPosition - Vector3.up * SET_POSITION_Y_RAYCAST_ORIGIN_OFFSET, Vector3.up, out hit, Mathf.Infinity, mergedLayerMask);
            }
            if (raycastSucceeded)
            {
                _currentFloorRaycastSettings = GetFloorRaycastSettingsFromLayer(hit.collider.gameObject.layer);
                newPosition = hit.point;
            }
            FootTransform.position = newPosition;
        }

        /// <summary>
        /// Sphere-casts at _collisionHeightAboveFloor along the move, 0.01 m longer than the move
        /// itself. On a hit the move slides along the wall, e.g. move (1,0,1) against normal
        /// (-1,0,0) becomes (0,0,1); if the slid move is blocked too the old position is kept, and
        /// with no hit the requested position is returned.
        /// </summary>
        protected Vector3 GetCollisionCorrectedPosition(Vector3 newPosition, Vector3 oldPosition)
        {
            Vector3 moveDirection = newPosition - oldPosition;
            float moveDistance = moveDirection.magnitude + 0.01f;

            RaycastHit sphereCastHit;
            if (Physics.SphereCast(new Ray(oldPosition + Vector3.up * _collisionHeightAboveFloor, moveDirection.normalized), _collisionRadius, out sphereCastHit, moveDistance, _collisionLayerMask, QueryTriggerInteraction.Ignore))
            {
                Vector3 normal = sphereCastHit.normal;
                // Flattening the normal means only the horizontal part of the move is cut, so any
                // vertical change in the move survives the slide.
                normal.y = 0.0f;
                normal.Normalize();

                moveDirection -= Vector3.Dot(moveDirection, normal) * normal; // Subtract collision normal from move direction
                moveDistance = moveDirection.magnitude + 0.01f;

                if (Physics.SphereCast(new Ray(oldPosition + Vector3.up * _collisionHeightAboveFloor, moveDirection.normalized), _collisionRadius, out sphereCastHit, moveDistance, _collisionLayerMask, QueryTriggerInteraction.Ignore))
                {
                    return oldPosition;
                }
                return oldPosition + moveDirection;
            }
            return newPosition;
        }

        /// <summary>
        /// Probes straight down from the configured offset above the position, for the configured
        /// distance and layers of the active floor.
        /// </summary>
        protected bool HasFloorAtPosition(Vector3 position)
        {
            if (_currentFloorRaycastSettings == null)
            {
                return true;
            }
            Vector3 raycastStart = position;
            raycastStart.y += _currentFloorRaycastSettings.raycastOriginYOffset;
            RaycastHit hit;
            return Physics.Raycast(raycastStart, Vector3.down, out hit, _currentFloorRaycastSettings.raycastDistance, _currentFloorRaycastSettings.layerMask);
        }

        /// <summary>
        /// ORs every entry's mask; an empty array gives mask 0, which no raycast can hit.
        /// </summary>
        protected LayerMask GetMergedFloorRaycastLayerMask()
        {
            LayerMask mergedLayerMask = new LayerMask();
            foreach (FloorRaycastSettings raycastSettings in _floorRaycastSettings)
            {
                mergedLayerMask |= raycastSettings.layerMask;
            }
            return mergedLayerMask;
        }

        /// <summary>
        /// Turns the layer number into its bit and returns the first entry whose mask already
        /// contains it, e.g. layer 8 is bit 256 and a mask of 768 (layers 8 and 9) is unchanged by
        /// OR-ing it in. With no match the current settings are kept.
        /// </summary>
        protected FloorRaycastSettings GetFloorRaycastSettingsFromLayer(int layer)
        {
            layer = 1 << layer;
            foreach (FloorRaycastSettings raycastSettings in _floorRaycastSettings)
            {
                if ((raycastSettings.layerMask | layer) == raycastSettings.layerMask)
                {
                    return raycastSettings;
                }
            }
            return _currentFloorRaycastSettings;
        }

        #endregion

        #region Protected data classes

        /// <summary>
        /// Probe parameters for one group of floor layers; invalidSphereCastRadius is used by
        /// FlyWalkController to regain a floor after a plain raycast misses.
        /// </summary>
        [Serializable]
        protected class FloorRaycastSettings
        {
            [Tooltip("LayerMask for raycasts")]
            public LayerMask layerMask        = default(LayerMask);
            [Tooltip("The Y offset applied to the raycast position")]
            public float     raycastOriginYOffset;
            [Tooltip("The raycast distance")]
            public float     raycastDistance;
            [Tooltip("The radius of the spherecast made when the normal raycast fails.")]
            public float     invalidSphereCastRadius = 1;
        }

        #endregion

        #region Pose data class

        /// <summary>
        /// Snapshot of foot, head and main camera world transforms exchanged by GetCurrentPose and
        /// RestorePose.
        /// </summary>
        public class Pose
        {
            public Vector3 FootPosition;
            public Quaternion FootRotation;
            public Vector3 HeadPosition;
            public Quaternion HeadRotation;
            public Vector3 CameraPosition;
            public Quaternion CameraRotation;
        }
        #endregion
    }
}
