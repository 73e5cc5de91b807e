/*
 * Turns per-frame movement and rotation input into foot and head motion, walking on detected
 * floors or flying freely. ApplyMovement advances a probe point (_targetFloorRaycastPosition) by
 * the input, SingleRaycastCheck snaps it to the floor or falls back to GotoNearestSurface,
 * CheckForCollision slides it along walls, and the foot then steps toward the result by at most a
 * capped distance per frame. SetFloorPosition seeds these targets in Awake and whenever the foot
 * is moved from outside. Leaving fly mode snaps the rig to the nearest surface through the
 * OnFlyModeChanged subscription held while enabled.
 */
#region Header
using System;
using Synergy.SynergyAppState;
using UnityEngine;

#endregion

namespace BelvoTo.XRCore.Emulators
{
    public class FlyWalkController : CoreMovementController
    {
        #region Inspector fields

        [Tooltip("Transform position SmoothDamp.smoothTime in seconds")]
        [SerializeField]
        protected float _smoothTime = 0.3f;
        /// <summary>
        /// Multiplier on the frame's travel distance that caps how far the foot may move per frame,
        /// so a jump to a distant floor target is spread over several frames.
        /// </summary>
        [SerializeField]
        protected float _extraSpeedWhenSwitching = 3f;

        /// <summary>
        /// Ignored while the session is in physical-space mode, where a lost floor keeps the
        /// current height.
        /// </summary>
        [Tooltip("The camera can only walk over valid surfaces. When false, the camera can move at the same Y position until a valid surface is detected.")]
        public bool onlyWalkOnSurface = true;
        [Tooltip("When the transform's position is changed from outside, should it animate there or not.")]
        public bool animateWhenPositionChanged = true;

        [Header("Horizontal collision")]
        [SerializeField]
        protected bool _checkForHorizontalCollision = true;
        #endregion

        #region Private and protected fields

        protected Vector3 _forwardDirectionVector;
        protected Vector3 _rightDirectionVector;
        protected Vector3 _upDirectionVector;

        /// <summary>
        /// World-space direction and scale of the current input, zeroed when a collision corrects
        /// the move.
        /// </summary>
        protected Vector3 _velocityVector;

        protected Vector3 _lastGoodRaycastPosition = Vector3.zero;

        /// <summary>
        /// _targetFloorRaycastPosition is the probe point that input advances; _targetFloorPosition
        /// is the floor found for it, and _currentFloorPosition is what the foot steps toward.
        /// </summary>
        protected Vector3 _targetFloorPosition;
        protected Vector3 _currentFloorPosition;
        protected Vector3 _targetFloorRaycastPosition; // where the raycast actually hits the world

        /// <summary>
        /// Chooses the probe for the next SingleRaycastCheck: a thin ray while the last probe hit,
        /// a wider sphere cast after a miss.
        /// </summary>
        protected bool _raycastValid = true;

        /// <summary>
        /// Null until the session-state singleton arrives; until then the rig is treated as not
        /// world-locked.
        /// </summary>
        SynergySessionState _synergySessionState;

        #endregion

        #region Unity methods

        /// <summary>
        /// Fresh settings with an empty mask and zero distance are installed before the first
        /// SetFloorPosition, which replaces them if its ray hits a floor; the session state is
        /// filled in later by the callback.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _currentFloorRaycastSettings = new FloorRaycastSettings();
            SetFloorPosition(HeadTransform.position, false);
            UpdateHeadHeight();
            global::Synergy.StateManager.SynergyStateManager.WaitForSingleton<global::Synergy.SynergyAppState.SynergySessionState>(this, () =>
            {

                _synergySessionState = global::Synergy.StateManager.SynergyStateManager.GetSingleton<global::Synergy.SynergyAppState.SynergySessionState>(false);
            });
        }

        /// <summary>
        /// Subscribed here and removed in OnDisable so the handler is not added twice across enable
        /// cycles.
        /// </summary>
        protected virtual void OnEnable()
        {
            Reset();
            OnFlyModeChanged += FlyModeChanged;
        }

        protected void OnDisable()
        {
            OnFlyModeChanged -= FlyModeChanged;
        }

        #endregion

        #region Protected methods
        /// <summary>
        /// Re-bases the last good floor point on the current probe point each time the component is
        /// enabled.
        /// </summary>
        protected void Reset()
        {
            _lastGoodRaycastPosition = _targetFloorRaycastPosition;
        }

        /// <summary>
        /// Keeps the head at _currentHeadHeight above the foot, leaving its x and z alone.
        /// </summary>
        protected void UpdateHeadHeight()
        {
            Vector3 headPosition = HeadTransform.position;
            headPosition.y = FootTransform.position.y + _currentHeadHeight;
            HeadTransform.position = headPosition;
        }

        /// <summary>
        /// Meant to run once per frame, since travel is Speed times Time.deltaTime; e.g. 3.5 m/s at
        /// 0.02 s gives 0.07 m.
        /// </summary>
        protected void ApplyMovement(Vector3 movementChange, float speedScale = 1.0f)
        {
            float deltaTime = Time.deltaTime;
            RefreshDirectionVectors();

            // A foot moved by other code since the last call re-seeds the floor targets; with
            // animation on, the foot then walks there under the step cap below.
            if (FootTransform.hasChanged)
            {
                SetFloorPosition(FootTransform.position, animateWhenPositionChanged);
            }

            float moveDist = Speed * deltaTime;
            // Vertical input changes head height even while walking: 1.7 m with y = 1 and 0.07 m
            // travel becomes 1.77 m, then clamped to the range.
            _currentHeadHeight = Mathf.Clamp(_currentHeadHeight + moveDist * movementChange.y, _minHeadHeight, _maxHeadHeight);

            if (!_flying)
            {
                movementChange.y = 0;
            }
            if (!IsEnabled)
            {
                movementChange = Vector3.zero;
            }

            // Keeps the input's direction but scales it by its largest axis, so diagonal (1,0,1)
            // moves at the same rate as (1,0,0) instead of about 1.41 times faster.
            Vector3 normalizedMovementChange = movementChange.normalized * Mathf.Max(Mathf.Abs(movementChange.x), Mathf.Abs(movementChange.y), Mathf.Abs(movementChange.z)) * speedScale;
            _velocityVector = _forwardDirectionVector * normalizedMovementChange.z
                            + _rightDirectionVector   * normalizedMovementChange.x
                            + _upDirectionVector      * normalizedMovementChange.y;

            Vector3 moveDirection = _velocityVector * moveDist;
            // Only the probe point moves here; SingleRaycastCheck decides where the floor under it
            // is.
            _targetFloorRaycastPosition += moveDirection;

            Vector3 oldTargetFloorPosition = _targetFloorPosition;
            SingleRaycastCheck();
            // On a correction the probe is pulled back to the corrected point so the next frame
            // continues from there.
            if (CheckForCollision(ref _targetFloorPosition, oldTargetFloorPosition))
            {
                _targetFloorRaycastPosition = _targetFloorPosition;
            }

            _currentFloorPosition = _targetFloorPosition;

            Vector3 newPosition = _currentFloorPosition;

            // if flying, directly use the velocity
            if (_flying)
            {
                newPosition = FootTransform.position + moveDirection;
            }

            // Clamp the movement speed if using automatic floor recogntion
            Vector3 diff = newPosition - FootTransform.position;
            // E.g. 0.07 m travel times the default 3 allows 0.21 m per frame; with zero speed the
            // foot does not move at all.
            float maxOffset = moveDist * _extraSpeedWhenSwitching;
            if (diff.magnitude > maxOffset)
            {
                newPosition = FootTransform.position + diff.normalized * maxOffset;
            }

            FootTransform.position = newPosition;
            UpdateHeadHeight();
            // Cleared after this class's own write so the next call does not take it for an
            // outside move.
            FootTransform.hasChanged = false;
        }

        /// <summary>
        /// X input turns yaw and y input pitch, with positive y tilting up; roll is reset to zero.
        /// </summary>
        protected void ApplyRotation(Vector2 rotationChange)
        {
            Vector3 newRotation = new Vector3(-rotationChange.y, rotationChange.x, 0);
            Vector3 currentRotation = HeadTransform.eulerAngles;
            // eulerAngles.x comes back in 0..360, so it is mapped to -180..180 before clamping,
            // e.g. 350 becomes -10 instead of clamping to 90.
            float pitch = NormalizeAngle(currentRotation.x + newRotation.x);
            pitch = Mathf.Clamp(pitch, -90, 90);
            currentRotation = new Vector3(pitch, currentRotation.y + newRotation.y, 0f);
            HeadTransform.eulerAngles = currentRotation;
        }

        /// <summary>
        /// Shifts by whole turns until in range, e.g. 270 gives -90 and -200 gives 160.
        /// </summary>
        private float NormalizeAngle(float angle)
        {
            while (angle > 180)
            {
                angle -= 360;
            }
            while (angle < -180)
            {
                angle += 360;
            }
            return angle;
        }


        /// <summary>
        /// Probes down from 1 m above the point, then up from 1 m below when it lies under a floor;
        /// a hit makes that floor point and its layer's settings current, a miss keeps the given
        /// point. Without animate the foot jumps there at once; otherwise later ApplyMovement calls
        /// bring it there step by step.
        /// </summary>
        private void SetFloorPosition(Vector3 position, bool animate)
        {
            LayerMask mergedLayerMask = GetMergedFloorRaycastLayerMask();

            // set focus so that we know some future point we want to move the camera to
            _targetFloorPosition = position;
            Vector3 raycastStart = _targetFloorPosition;
            raycastStart.y++;
            RaycastHit hit;
            _raycastValid = Physics.Raycast(raycastStart, Vector3.down, out hit, Mathf.Infinity, mergedLayerMask);

            if (!_raycastValid) // if the raycast didn't hit, that is because we are inside a floor object (like an elevator, for example)
            {
                raycastStart = _targetFloorPosition;
                raycastStart.y--;
                _raycastValid = Physics.Raycast(raycastStart, Vector3.up, out hit, Mathf.Infinity, mergedLayerMask);
            }

            if (_raycastValid) // if we hit something, set the focus position from the raycast point
            {
                _currentFloorRaycastSettings = GetFloorRaycastSettingsFromLayer(hit.collider.gameObject.layer);
                _targetFloorRaycastPosition = hit.point;
                _targetFloorPosition = _targetFloorRaycastPosition;
            }
            else
            {
                _targetFloorRaycastPosition = _targetFloorPosition;
            }
            _lastGoodRaycastPosition = _targetFloorPosition;
            if (!animate)
            {
                _currentFloorPosition = _targetFloorPosition;
                FootTransform.position = _currentFloorPosition;
            }
            // Marks this write as internal so ApplyMovement does not re-seed from it.
            FootTransform.hasChanged = false;
        }

        /// <summary>
        /// Right is Cross(up, forward), which on Unity's left-handed axes points to the head's
        /// right.
        /// </summary>
        protected void RefreshDirectionVectors()
        {
            _forwardDirectionVector = HeadTransform.forward;
            _upDirectionVector = HeadTransform.up;
            if (!_flying)
            {
            // zero out the y value so walking is always level along the floor
              _forwardDirectionVector.y = 0;
              _upDirectionVector = Vector3.up;

            // normalize the vector so we don't move slower when looking down
              _forwardDirectionVector.Normalize();
            }

            _rightDirectionVector = Vector3.Cross(_upDirectionVector, _forwardDirectionVector);
        }

        /// <summary>
        /// Probes from the configured offset above the probe point with the current floor settings.
        /// A hit snaps all targets to the floor; a miss either searches for the nearest surface or,
        /// when surface-only walking is off or the session is world-locked, keeps moving at the
        /// probe's height.
        /// </summary>
        private void SingleRaycastCheck()
        {
            // If we are in worldlocking mode, we don't want to snap to furniture, etc
            bool isWorldlocked = _synergySessionState != null && _synergySessionState.CurrentSpaceType.Value == SynergySessionState.SpaceType.PhysicalSpace;

            RaycastHit hit;
            Vector3 raycastStart = _targetFloorRaycastPosition;
            raycastStart.y += _currentFloorRaycastSettings.raycastOriginYOffset;
            if (_raycastValid)
            {
                _raycastValid = Physics.Raycast(raycastStart, Vector3.down, out hit, _currentFloorRaycastSettings.raycastDistance, _currentFloorRaycastSettings.layerMask);
            }
            else
            {
                _raycastValid = Physics.SphereCast(raycastStart,
                                                   _currentFloorRaycastSettings.invalidSphereCastRadius,
                                                   Vector3.down,
                                                   out hit,
                                                   _currentFloorRaycastSettings.raycastDistance,
                                                   _currentFloorRaycastSettings.layerMask);
            }

            if (_raycastValid)
            {
                _lastGoodRaycastPosition = hit.point;
                _targetFloorRaycastPosition = hit.point;
                _targetFloorPosition = hit.point;
            }
            else
            {
                if (onlyWalkOnSurface && !isWorldlocked)
                {
                    GotoNearestSurface();
                }
                else
                {
                    _lastGoodRaycastPosition  = _targetFloorPosition = _targetFloorRaycastPosition;
                }
            }
        }

        /// <summary>
        /// Returns true only when the collision helper changed the position, and then also stops
        /// the velocity.
        /// </summary>
        private bool CheckForCollision(ref Vector3 newPosition, Vector3 oldPosition)
        {
            if (_checkForHorizontalCollision)
            {
                Vector3 correctedPosition = GetCollisionCorrectedPosition(newPosition, oldPosition);
                if (correctedPosition != newPosition)
                {
                    _velocityVector = Vector3.zero;
                    newPosition = correctedPosition;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the switch to walking acts, dropping the rig onto the nearest surface below.
        /// </summary>
        private void FlyModeChanged(bool flyMode)
        {
            if (!flyMode)
            {
                GotoNearestSurface();
            }
        }

        /// <summary>
        /// First a ray down from 1 m above the foot; if it misses, sphere casts from 1, 3 and 5 m
        /// above with radii 1 to 11 in steps of 2, lowest start and smallest radius first, 18 tries
        /// in all. The first hit becomes every target and all misses leave them unchanged; the foot
        /// itself is moved later by ApplyMovement.
        /// </summary>
        private void GotoNearestSurface()
        {
            RaycastHit hit;
            if (Physics.Raycast(FootTransform.position + Vector3.up, Vector3.down, out hit, float.MaxValue, _currentFloorRaycastSettings.layerMask))
            {
                _lastGoodRaycastPosition = hit.point;
                _targetFloorRaycastPosition = hit.point;
                _targetFloorPosition = hit.point;
            }
            else
            {
                for (int yOffset = 1; yOffset <= 5; yOffset += 2)
                {
                    for (int sphereRadius = 1; sphereRadius <= 11; sphereRadius += 2)
                    {
                        if (Physics.SphereCast(FootTransform.position + Vector3.up * yOffset, sphereRadius, Vector3.down, out hit, float.MaxValue, _currentFloorRaycastSettings.layerMask))
                        {
                            _lastGoodRaycastPosition = hit.point;
                            _targetFloorRaycastPosition = hit.point;
                            _targetFloorPosition = hit.point;
                            return;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
