/*
 * Keeps a world-space panel floating in front of the XR camera at a set distance, following the
 * view lazily and pulling in when scenery blocks it. In each LateUpdate, unless pinned, the panel
 * keeps its current direction from the camera while it stays within an angle of the view
 * direction. Once it is outside that angle, it is drawn toward the point straight ahead, and
 * faster the further off it is. Five rays from the camera to the panel's centre and corners
 * shorten the distance on a hit and turn the panel to the hit surface, and position and rotation
 * ease toward these targets. When the feet option is on, a separate anchor object positioned near
 * the user's feet replaces the straight-ahead point.
 */
using UnityEngine;
using BelvoTo.Utilities;
using BelvoTo.XRCore;

namespace VRMeetingRoom.UI
{
    /// <summary>
    /// A script which constantly positions a world space UI in front of the user
    /// If anything is in the way it is moved closer to the user and turned to face the hit surface
    /// </summary>
    public class SmoothWorldSpaceUI : MonoBehaviour
    {
        /// <summary>
        /// The property below fills this from the XR device manager on first use, so
        /// BaseXRDeviceManager.Instance must exist by then.
        /// </summary>
        private Transform _rawCameraTransform;

        private Transform _cameraTransform
        {
            get
            {
                if (_rawCameraTransform == null)
                {
                    _rawCameraTransform = BaseXRDeviceManager.Instance.CameraRigCamera.transform;
                }

                return _rawCameraTransform;
            }
        }

        /// <summary>
        /// The object whose rotation is driven; when unset, RotationTarget falls back to this game
        /// object.
        /// </summary>
        [TooltipAttribute("Optional")]
        [SerializeField]
        private GameObject _rotationTarget;

        /// <summary>
        /// Radius of the sphere around the camera on which the panel is placed, and the ray length
        /// before its 10% margin.
        /// </summary>
        [SerializeField]
        private float _forwardDistance = 1f;

        [SerializeField]
        private float _maxCameraAngle = 30f;

        /// <summary>
        /// Used instead of _maxCameraAngle when running in the editor.
        /// </summary>
        [SerializeField]
        private float _maxCameraAngleEditor = 20f;

        /// <summary>
        /// Multiplied by deltaTime each frame; Vector3.Lerp clamps t to 1, so at 60 fps the
        /// position covers about 83% of the gap per frame, and at frame times of 0.02 s or more it
        /// snaps.
        /// </summary>
        private const float PositionLerpSpeed = 50f;
        /// <summary>
        /// At 60 fps the rotation covers about a quarter of the remaining turn per frame.
        /// </summary>
        private const float RotationLerpSpeed = 15f;
        
        /// <summary>
        /// A mask of 0 matches no layer, so no occlusion is detected until layers are set.
        /// </summary>
        [SerializeField]
        private LayerMask _raycastLayerMask = 0;

        [SerializeField]
        private bool _drawDebugRaysInEditor;

        /// <summary>
        /// Kept across frames; _finalRotation changes only when the panel is outside the angle or a
        /// ray hits, and otherwise the last target is held.
        /// </summary>
        private Vector3 _finalPosition = Vector3.zero;
        private Quaternion _finalRotation = Quaternion.identity;

        [Header("Pin Button")]
        [SerializeField]
        private UnityEngine.UI.Image _pinButtonImage;
        [SerializeField]
        private Sprite _pinNormal;
        [SerializeField]
        private Sprite _pinPinned;

        [Header("Pin keyboard to your base transform")]
        [SerializeField]
        private bool _setKeyboardToFeet;

        /// <summary>
        /// When set, the next LateUpdate applies _finalRotation at once and then clears the flag,
        /// giving a one-frame snap.
        /// </summary>
        private bool _blockLerpRotation;
        /// <summary>
        /// Created at runtime at the scene root rather than as a child of this object, so OnDestroy
        /// removes it.
        /// </summary>
        private GameObject _keyboardCameraAnchor;

        private GameObject RotationTarget
        {
            get
            {
                if (_rotationTarget == null)
                {
                    _rotationTarget = gameObject;
                }

                return _rotationTarget;
            }
        }

        private void Start()
        {
            // The anchor must exist before SetCameraTransform, because the reset reads it through
            // SetCameraAnchor and GetDesiredPosition.
            CreateAnchor();
            SetCameraTransform();
            if (_rotationTarget == null)
            {
                _rotationTarget = gameObject;
            }
        }
        
        private void CreateAnchor()
        {
            _keyboardCameraAnchor = new GameObject("KeyboardCameraAnchor");

        }

        private void SetCameraTransform()
        {
            _rawCameraTransform = BaseXRDeviceManager.Instance.CameraRigCamera.transform;
            // Snaps the panel straight into place so it does not ease in from its authored
            // position.
            ResetToDesiredPosition();
        }
        private void OnEnable()
        {
            // On first enable OnEnable runs before Start, so the camera is not cached yet and
            // Start performs the first snap; later enables snap the panel back in front of the
            // user.
            if (_rawCameraTransform == null)
            {
                return;
            }

            ResetToDesiredPosition();
        }

        private bool _isPinned = false;

        private void OnDisable()
        {
            // A panel left pinned across a disable would stay frozen on the next enable; unpinning
            // also resets the pin sprite.
            if (_isPinned)
            {
                TogglePin();
            }
        }

        private void OnDestroy() {
            if (_keyboardCameraAnchor != null)
            {
                Destroy(_keyboardCameraAnchor);
            }
        }

        private void LateUpdate()
        {
            if (_cameraTransform == null)
            {
                return;
            }

            if (_isPinned)
            {
                return;
            }

            // The anchor is refreshed on every unpinned frame so that feet placement follows the
            // user.
            SetCameraAnchor();

            // Despite its name this is the camera's forward vector, so angle measures how far the
            // panel sits off the line of sight.
            Vector3 cameraUp = _cameraTransform.forward;
            Vector3 desiredDirection = (transform.position - _cameraTransform.position).normalized;

            float angle = Vector3.Angle(cameraUp, desiredDirection);
            float maxAngle = _maxCameraAngle;
            if (Application.isEditor)
            {
                maxAngle = _maxCameraAngleEditor;
            }

            // Scales the catch-up rate with how far off the panel is: with maxAngle 30 and the
            // panel 45 degrees off, lerpT is 1.5, and at 60 fps about 0.025 of the way toward the
            // desired point is taken per frame.
            float lerpT = angle / maxAngle; // This will feel similar to lerpt = deltaTime * lerpT

            if (angle > maxAngle)
            {
                _finalPosition = CalculateFinalDesiredPosition(Time.deltaTime * lerpT);
            }
            else
            {
                // Inside the angle the panel keeps its direction and only its distance is reset to
                // _forwardDistance, so small head turns do not move it sideways.
                _finalPosition = _cameraTransform.position + desiredDirection * _forwardDistance;
            }

            RaycastHit hit;
            bool didHit;
            // The raycast may pull the target closer than _forwardDistance and reports the nearest
            // hit.
            _finalPosition = Raycast(_finalPosition, out hit, out didHit);
            transform.position = Vector3.Lerp(transform.position, _finalPosition,
                                              Time.deltaTime * PositionLerpSpeed);

            if (angle > maxAngle || didHit)
            {
                if (didHit)
                {
                    // Points the panel's forward into the hit surface, matching
                    // GetDesiredRotation, where forward points away from the camera.
                    _finalRotation = Quaternion.LookRotation(-hit.normal);
                }
                else
                {
                    _finalRotation = GetDesiredRotation();
                }
            }

            if (_blockLerpRotation)
            {
                RotationTarget.transform.rotation = _finalRotation;
                SetBlockLerpRotation(false);
            }
            else
            {
                RotationTarget.transform.rotation = Quaternion.Lerp(RotationTarget.transform.rotation,
                                                                    _finalRotation, Time.deltaTime * RotationLerpSpeed);
            }
        }

        private void SetCameraAnchor()
        {
            // Adds the camera's full forward vector, including its vertical part, so looking 30
            // degrees down puts the anchor about 0.87 units ahead horizontally; the height is then
            // fixed at 1.
            Vector3 camPos = BaseXRDeviceManager.Instance.GetFootPosition() + _cameraTransform.forward; 
            if (_keyboardCameraAnchor == null)
            {
                CreateAnchor();
            }

            _keyboardCameraAnchor.transform.position = new Vector3(camPos.x, 1, camPos.z);

        }

        private Vector3 CalculateFinalDesiredPosition(float lerpT)
        {
            Vector3 desiredPosition = GetDesiredPosition();
            // Moves a fraction lerpT of the way from the current position toward the desired one
            // and keeps only the direction from the camera; Vector3.Lerp clamps lerpT, and a value
            // of 1 gives the exact desired direction.
            Vector3 desiredDirectionLerped = (Vector3.Lerp(transform.position, desiredPosition, lerpT) - _cameraTransform.position)
                .normalized;
            // Re-projects onto the _forwardDistance sphere, so in feet mode the anchor supplies
            // only a direction here and, for a RectTransform, Raycast then sets the height.
            Vector3 finalDesiredPosition = _cameraTransform.position + desiredDirectionLerped * _forwardDistance;

            return finalDesiredPosition;
        }

        private Vector3 Raycast(Vector3 currentResult, out RaycastHit hit, out bool didHit)
        {
            hit = new RaycastHit();
            didHit = false;
            var rt = transform as RectTransform;
            // Objects that are not a RectTransform skip both occlusion and feet height.
            if (rt == null)
            {
                return currentResult;
            }

            float closestHit = _forwardDistance;
            // Half the rect size in world units, giving the centre and four corners to cast
            // towards.
            float xStep = rt.sizeDelta.x * 0.5f * rt.lossyScale.x;
            float yStep = rt.sizeDelta.y * 0.5f * rt.lossyScale.y;
            Vector3[] points = new Vector3[]
            {
                new Vector3(0, 0, 0),
                new Vector3(-xStep, yStep, 0),
                new Vector3(xStep, yStep, 0),
                new Vector3(-xStep, -yStep, 0),
                new Vector3(xStep, -yStep, 0),
            };

            RaycastHit hitInfo;
            Ray ray;
            // Rays reach 10% past _forwardDistance, but hits beyond _forwardDistance fail the
            // distance check below and leave the result unchanged.
            float distance = closestHit * 1.1f;
            float finalClosestDist = closestHit;
            foreach (Vector3 point in points)
            {
                // The corners are placed around the current position using the camera-facing
                // rotation, not around currentResult.
                Vector3 startPoint = transform.position + GetDesiredRotation() * point;
                Vector3 endPoint = _cameraTransform.position;
                Vector3 randDir = (startPoint - endPoint).normalized;
                ray = new Ray(endPoint, randDir);
                if (Physics.Raycast(ray, out hitInfo, distance, _raycastLayerMask))
                {
                    float dist = Vector3.Distance(_cameraTransform.position, hitInfo.point);
                    if (dist < finalClosestDist)
                    {
                        finalClosestDist = dist;
                        hit = hitInfo;
                        didHit = true;
                        DebugRay(ray, distance, Color.red);
                    }
                    else
                    {
                        DebugRay(ray, distance, Color.yellow);
                    }
                }
                else
                {
                    DebugRay(ray, distance, Color.green);
                }
            }

            // Example: with _forwardDistance 1 and the nearest hit at 0.6, ratio is 0.6, which
            // places the target 0.6 units from the camera along its own direction, that is, at the
            // hit distance.
            if (finalClosestDist < closestHit)
            {
                float ratio = finalClosestDist / closestHit;
                Vector3 directionNormalized = (currentResult - _cameraTransform.position).normalized;
                currentResult = _cameraTransform.position + directionNormalized * closestHit * ratio;
            }

            if (_setKeyboardToFeet)
            {
                // Feet mode overrides only the height, using the anchor's fixed height of 1.
                currentResult.y = _keyboardCameraAnchor.transform.position.y;
            }
            
            return currentResult;
        }

        private void DebugRay(Ray ray, float distance, Color color)
        {
        }

        private void ResetToDesiredPosition()
        {
            SetCameraAnchor();
            // A lerpT of 1 means no easing: the result is the full desired direction at
            // _forwardDistance.
            _finalPosition = CalculateFinalDesiredPosition(1);
            transform.position = _finalPosition;
            _finalRotation = GetDesiredRotation();
            RotationTarget.transform.rotation = _finalRotation;
        }

        /// <summary>
        /// While pinned, LateUpdate returns early and the panel stays where it is; the sprite is
        /// swapped only when an image is assigned.
        /// </summary>
        public void TogglePin()
        {
            _isPinned = !_isPinned;
            if (_pinButtonImage == null)
            {
                return;
            }

            if (_isPinned)
            {
                _pinButtonImage.sprite = _pinPinned;
            }
            else
            {
                _pinButtonImage.sprite = _pinNormal;
            }
        }

        public void SetRotationTarget(GameObject target, bool retainRotation = false)
        {
            _rotationTarget = target;
            // Keeps the current placement; otherwise the panel is snapped at once to face the user
            // from the new target.
            if (retainRotation)
            {
                return;
            }
            ResetToDesiredPosition();
        }

        public void SetBlockLerpRotation(bool block)
        {
            _blockLerpRotation = block;
        }

        private Vector3 GetDesiredPosition()
        {
            if (_setKeyboardToFeet)
            {
                // Feet mode targets the anchor; otherwise the target is the point _forwardDistance
                // straight ahead of the camera.
                return _keyboardCameraAnchor.transform.position;
            }

            return _cameraTransform.position + _cameraTransform.forward * _forwardDistance;
        }

        private Quaternion GetDesiredRotation()
        {
            // The panel's forward points from the camera through the panel's current position.
            Vector3 desiredDirection = (transform.position - _cameraTransform.position).normalized;
            return Quaternion.LookRotation(desiredDirection);
        }
    }
}
