/*
 * Turns keyboard and touch input into teleports every frame. Pressing the teleport key shows the
 * arc, and releasing it teleports to the TeleportManager's last raycast point. For touch, one
 * finger is tracked from Began to Ended, and it counts as a tap if it stayed within the pixel
 * threshold and did not start over UI. Two taps within the double-tap delay raycast the second
 * tap's screen point against the TeleportSurface layer and teleport to the hit.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.Utilities;
using BelvoTo.XRCore.Teleport;

namespace Synergy.PC
{
    public class PCLocomotionManager : MonoBehaviour
    {
        [SerializeField]
        private KeyCode _teleportKey = KeyCode.Space;
        [Header("Touch Teleport")]
        [SerializeField]
        private float _doubleTapMaxDelay = 0.35f;
        [SerializeField]
        private float _tapMoveThresholdPixels = 25f;
        [SerializeField]
        private float _physicsRayDistance = 1000f;
        [SerializeField]
        private Camera _raycastCamera;

        /// <summary>
        /// The -999 start means the first tap never counts as a second one: at now = 5 the gap is
        /// 1004 s, far above the delay.
        /// </summary>
        private float _lastTapTime = -999f;
        /// <summary>
        /// A value of -1 marks that no finger is being tracked.
        /// </summary>
        private int _activeFingerId = -1;
        private int _teleportSurfaceLayerMask;
        private const float TeleportDuration = 0.12f;
        
        private Vector2 _lastTapScreenPosition;
        private Vector2 _touchStartPosition;
        private bool _touchMovedTooFar;
        private bool _touchStartedOverUi;

        private void Awake()
        {
            // Only colliders on the TeleportSurface layer can be hit by the touch raycast.
            _teleportSurfaceLayerMask = LayerMask.GetMask("TeleportSurface");

            if (_raycastCamera == null)
            {
                _raycastCamera = Camera.main;
            }
        }

        private void Update()
        {
            HandleKeyboardTeleport();
            HandleTouchTeleport();
        }

        private void HandleKeyboardTeleport()
        {
            if (Input.GetKeyDown(_teleportKey))
            {
                TeleportManager.Instance.ShowTeleportArc(false);
            }
            if (Input.GetKeyUp(_teleportKey))
            {
                // Every teleport started by this component uses this same short duration.
                TeleportManager.Instance.StartTeleport(
                    TeleportManager.Instance.GetLastRaycastPosition(), true, TeleportDuration);
            }
        }

        private void HandleTouchTeleport()
        {
            if (Input.touchCount <= 0)
            {
                return;
            }

            for (var i = 0; i < Input.touchCount; i++)
            {
                var touch = Input.GetTouch(i);

                switch (touch.phase)
                {
                    case TouchPhase.Began:
                    {
                        // A newly began finger replaces the tracked one, so only the most recent
                        // touch can become a tap.
                        _activeFingerId = touch.fingerId;
                        _touchStartPosition = touch.position;
                        _touchMovedTooFar = false;
                        _touchStartedOverUi = IsTouchOverUi(touch);
                        break;
                    }
                    case TouchPhase.Moved:
                    case TouchPhase.Stationary:
                    {
                        if (touch.fingerId == _activeFingerId)
                        {
                            // Distance is measured from the start point, not from the last frame.
                            // A 30-pixel drag against the 25-pixel threshold marks the touch as
                            // too far even if the finger comes back.
                            var moveDistance = Vector2.Distance(_touchStartPosition, touch.position);
                            if (moveDistance > _tapMoveThresholdPixels)
                            {
                                _touchMovedTooFar = true;
                            }
                        }

                        break;
                    }
                    case TouchPhase.Ended:
                    {
                        if (touch.fingerId != _activeFingerId)
                        {
                            break;
                        }

                        // Touches that began over UI are left to the UI and never count toward a
                        // double tap.
                        if (!_touchMovedTooFar && !_touchStartedOverUi)
                        {
                            TryHandleDoubleTapTeleport(touch.position);
                        }

                        ResetTouchState(touch.fingerId);
                    
                        break;
                    }
                    case TouchPhase.Canceled:
                    {
                        if (touch.fingerId == _activeFingerId)
                        {
                            ResetTouchState(touch.fingerId);
                        }

                        break;
                    }
                }
            }
        }

        private void TryHandleDoubleTapTeleport(Vector2 screenPosition)
        {
            var now = Time.unscaledTime;
            // Taps at 10.00 s and 10.30 s give a gap of 0.30, which is within 0.35, so the second
            // tap teleports. A tap at 10.40 s would instead become a new first tap.
            var isSecondTap = now - _lastTapTime <= _doubleTapMaxDelay;

            if (isSecondTap)
            {
                if (TryGetTeleportSurfaceHit(screenPosition, out var hit))
                {
                    TeleportManager.Instance.StartTeleport(hit.point, true, TeleportDuration, true);
                }

                // The pair is reset whether or not the ray hit, so a third quick tap starts a new
                // pair instead of teleporting again.
                _lastTapTime = -999f;
                _lastTapScreenPosition = Vector2.zero;
                return;
            }

            _lastTapTime = now;
            _lastTapScreenPosition = screenPosition;
        }

        private bool TryGetTeleportSurfaceHit(Vector2 screenPosition, out RaycastHit hit)
        {
            hit = default;
            // Falls back to the main camera when the serialized camera is gone.
            var cameraForRay = _raycastCamera != null ? _raycastCamera : Camera.main;
            if (cameraForRay == null)
            {
                return false;
            }

            var ray = cameraForRay.ScreenPointToRay(screenPosition);
            return Physics.Raycast(ray, out hit, _physicsRayDistance, _teleportSurfaceLayerMask);
        }

        private bool IsTouchOverUi(Touch touch)
        {
            return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(touch.fingerId);
        }

        private void ResetTouchState(int fingerId)
        {
            // Ignores calls for a finger that is no longer the tracked one.
            if (fingerId != _activeFingerId)
            {
                return;
            }
            _activeFingerId = -1;
            _touchStartPosition = Vector2.zero;
            _touchMovedTooFar = false;
            _touchStartedOverUi = false;
        }
    }
}
