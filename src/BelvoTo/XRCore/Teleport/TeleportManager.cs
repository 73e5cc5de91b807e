/*
 * Singleton that coordinates the Teleport pointers in a static list. It picks the active one,
 * shows and hides arcs, tracks per-hand active flags and moves the player through the device
 * manager. StartTeleport runs a coroutine that lerps the foot position to the target, then
 * CompleteTeleport snaps it there and raises OnTeleportComplete. TeleportAction instead sets
 * rotation and floor-snapped foot position directly, optionally after a fade.
 * TeleportInSpecifiedDirection builds a destination from the head and camera axes, rejects it on a
 * wall or missing floor, then starts a lerp that ignores raycast validity. The _teleporting flag
 * blocks new teleports and arc showing. _systemTeleportTriggered blocks the first StartTeleport
 * overload while TeleportAction runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.XRCore.Teleport
{
    public class TeleportManager : MonoSingleton<TeleportManager>
    {
        public enum TeleportDirection
        {
            Forward,
            Backward,
            Left,
            Right,
        }

        [SerializeField]
        private LayerMask _teleportLayers;

        [SerializeField]
        private LayerMask _blockingLayers;

        [SerializeField]
        private BaseXRDeviceManager _deviceManager;

        [SerializeField]
        private FadeToBlackController _fadeToBlackController;

        /// <summary>
        /// Set to every requested position before the teleporting check, so it may hold a target
        /// that was then refused.
        /// </summary>
        [HideInInspector]
        public Vector3 teleportPoint;

        public event Action<Vector3> OnTeleportComplete;

        public event Action<Vector3> OnTeleportStarted;

        public event Action OnTeleportRayActive;

        PlatformState _platformState;

        private bool _isTeleportingEnabled = true;

        /// <summary>
        /// Lerp time in seconds used when a caller passes a teleportDuration of -1 or less.
        /// </summary>
        private const float duration = 0.12f;

        private bool _teleporting;

        private Teleport _activeTeleport;

        /// <summary>
        /// Static and shared by all instances; Teleport.Awake fills it. ShowTeleportArc(hand) picks
        /// entries by index 0 and 1.
        /// </summary>
        static readonly List<Teleport> _teleports = new List<Teleport>();

        /// <summary>
        /// Set for the length of TeleportAction; ShowTeleportArc also clears it.
        /// </summary>
        bool _systemTeleportTriggered;

        private bool teleporting
        {
            get { return _teleporting; }
            set { _teleporting = value; }
        }

        bool _leftTeleportActive;
        public bool LeftTeleportActive
        { get { return _leftTeleportActive; } }
        bool _rightTeleportActive;
        public bool RightTeleportActive
        { get { return _rightTeleportActive; } }

        public bool GetIsTeleportingEnabled() => _isTeleportingEnabled;

        public void SetIsTeleportingEnabled(bool teleportingEnabled) => _isTeleportingEnabled = teleportingEnabled;

        /// <summary>
        /// _platformState stays null until the await completes, and LerpTeleport and
        /// CompleteTeleport read it.
        /// </summary>
        private async void Awake()
        {
            DontDestroyOnLoad(TeleportManager.Instance);
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);

            if (_deviceManager == null)
            {
                _deviceManager = BaseXRDeviceManager.Instance;
            }
        }

        public LayerMask GetTeleportLayers() => _teleportLayers;

        public LayerMask GetBlockingLayers() => _blockingLayers;

        /// <summary>
        /// Falls back to the first Teleport found in the scene and caches it as active; returns
        /// Vector3.zero when there is none.
        /// </summary>
        public Vector3 GetLastRaycastPosition()
        {
            if (_activeTeleport == null)
            {
                _activeTeleport = FindObjectOfType<Teleport>();
            }

            if (_activeTeleport != null)
            {
                return _activeTeleport.LastRaycastPosition;
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Returns the first registered pointer whose hand matches, or Vector3.zero if none
        /// matches.
        /// </summary>
        public Vector3 GetLastRaycastPosition(Teleport.TeleportHand handedness)
        {
            Vector3 returnPosition = Vector3.zero;

            if (_teleports != null)
            {
                foreach (Teleport tele in _teleports)
                {
                    if (tele.Hand == handedness)
                    {
                        returnPosition = tele.LastRaycastPosition;
                        break;
                    }
                }
            }

            return returnPosition;
        }

        /// <summary>
        /// Returns false when teleporting is disabled, a system teleport is running or a lerp is in
        /// progress. Otherwise it returns true, even when it only hides the arcs.
        /// </summary>
        public bool StartTeleport(Vector3 position, bool hideArcOnTeleport, float teleportDuration = -1, bool overruleRaycastValid = false)
        {
            if (!_isTeleportingEnabled || _systemTeleportTriggered) return false;
            teleportPoint = position;
            if (OnTeleportStarted != null) OnTeleportStarted(teleportPoint);

            if (teleporting) return false;

            // Evaluates as (active pointer exists and its last hit is valid) or overrule, so
            // overrule alone starts the lerp.
            if (_activeTeleport != null && _activeTeleport.LastRaycastIsValid || overruleRaycastValid)
            {
                // For example, the default -1 gives 0.12 seconds, and 0.5 gives 0.5 seconds.
                StartCoroutine(LerpTeleport(position, teleportDuration > -1 ? teleportDuration : duration, hideArcOnTeleport));
            }
            else
            {
                HideTeleportArc();
            }
            return true;
        }

        /// <summary>
        /// This overload does not check _systemTeleportTriggered. Its coroutine hides only the
        /// given hand's arc, whatever the caller wants.
        /// </summary>
        public bool StartTeleport(Vector3 position, Teleport.TeleportHand handedness, float teleportDuration = -1, bool overruleRaycastValid = false)
        {
            if (!_isTeleportingEnabled) return false;
            teleportPoint = position;
            if (OnTeleportStarted != null) OnTeleportStarted(teleportPoint);

            if (teleporting) return false;

            if (_activeTeleport != null && _activeTeleport.LastRaycastIsValid || overruleRaycastValid)
            {
                StartCoroutine(LerpTeleport(position, teleportDuration > -1 ? teleportDuration : duration, handedness));
            }
            else
            {
                HideTeleportArc();
            }
            return true;
        }

        /// <summary>
        /// Clears both hand flags and hides every arc before the optional fade. The flag keeps the
        /// first StartTeleport overload out until the move is applied.
        /// </summary>
        public async void TeleportAction(Vector3 requestedPos, Quaternion rotation, bool instant)
        {
            _leftTeleportActive = false;
            _rightTeleportActive = false;

            HideTeleportArc();

            _systemTeleportTriggered = true;
            if (!instant)
            {
                await FadeToBlack();
            }

            // If no teleport-layer floor lies within 3 units below, result is requestedPos
            // unchanged.
            GetFloorPositionAtPoint(requestedPos, out Vector3 result);

            _deviceManager.SetMoveByMoveUser();
            _deviceManager.SetAbsoluteBaseRotation(rotation);
            _deviceManager.SetFootPosition(result);

            _systemTeleportTriggered = false;
        }

        /// <summary>
        /// The list is static and initialised, so the loop runs only if an active pointer was
        /// already set. It then clears the flag and arc of every registered pointer.
        /// </summary>
        public void HideTeleportArc()
        {
            if (_teleports == null)
            {
                _activeTeleport = FindObjectOfType<Teleport>();
            }

            if (_activeTeleport != null)
            {
                foreach (var tele in _teleports)
                {
                    SetTeleportActiveBool(tele.Hand, false);
                    tele.DeactivateTeleportArc();
                }
            }
        }

        /// <summary>
        /// Same as the overload above, but limited to pointers of the given hand.
        /// </summary>
        public void HideTeleportArc(Teleport.TeleportHand handedness)
        {
            if (_teleports == null)
            {
                _activeTeleport = FindObjectOfType<Teleport>();
            }

            if (_activeTeleport != null)
            {
                foreach (var tele in _teleports)
                {
                    if (tele.Hand == handedness)
                    {
                        SetTeleportActiveBool(tele.Hand, false);
                        tele.DeactivateTeleportArc();
                    }
                }
            }
        }


        /// <summary>
        /// Only with exactly one registered pointer is the active one chosen here. Otherwise the
        /// previously active pointer's hand flag is set without activating its arc.
        /// </summary>
        public void ShowTeleportArc(bool forceInvisibleArc = false)
        {
            _systemTeleportTriggered = false;
            if (!_isTeleportingEnabled) return;

            if (teleporting) return;

            if (_teleports.Count == 1)
            {
                _activeTeleport = _teleports[0];
                _activeTeleport.ActivateTeleportArc(forceInvisibleArc);
            }

            OnTeleportRayActive?.Invoke();

            SetTeleportActiveBool(_activeTeleport.Hand, true);
        }

        private async Task FadeToBlack()
        {
            if (_fadeToBlackController != null)
            {
                await _fadeToBlackController.Fade(0.2f, 0.2f, .8f, 0.8f);
            }
        }

        /// <summary>
        /// Undefined changes neither flag.
        /// </summary>
        void SetTeleportActiveBool(Teleport.TeleportHand hand, bool value)
        {
            if (hand == Teleport.TeleportHand.Left)
                _leftTeleportActive = value;
            else if (hand == Teleport.TeleportHand.Right)
                _rightTeleportActive = value;
        }

        /// <summary>
        /// With two pointers, the one at index 0 or 1 whose hand matches becomes active. If neither
        /// matches, the previous active pointer stays. With one pointer, it delegates to the
        /// overload above, which also clears _systemTeleportTriggered and checks teleporting. With
        /// three or more, no arc is activated.
        /// </summary>
        public Teleport ShowTeleportArc(Teleport.TeleportHand hand, bool forceInvisibleArc = false)
        {
            if (!_isTeleportingEnabled) return null;

            if (_teleports.Count == 1)
            {
                ShowTeleportArc(forceInvisibleArc);
            }
            else if (_teleports.Count == 2)
            {
                if (_teleports[0].Hand == hand)
                {
                    _activeTeleport = _teleports[0];
                    _activeTeleport.ActivateTeleportArc(forceInvisibleArc);
                }
                else if (_teleports[1].Hand == hand)
                {
                    _activeTeleport = _teleports[1];
                    _activeTeleport.ActivateTeleportArc(forceInvisibleArc);
                }
            }

            OnTeleportRayActive?.Invoke();

            SetTeleportActiveBool(_activeTeleport.Hand, true);

            return _activeTeleport;
        }

        /// <summary>
        /// Each frame, step grows by deltaTime over time. Example: time 0.12 at about 0.011 seconds
        /// per frame adds about 0.093, so the lerp takes about 11 frames. The 0.001 floor keeps a
        /// time of 0 from dividing by zero; step then reaches 1 in one frame. Clamp01 makes the
        /// last frame land exactly on the destination.
        /// </summary>
        private IEnumerator LerpTeleport(Vector3 destination, float time, bool hideArcsOnTeleport)
        {
            if (hideArcsOnTeleport)
                HideTeleportArc();

            teleporting = true;
            var step = 0.0f;

            Vector3 startPosition = _deviceManager.GetFootPosition();
            while (step < 1.0f)
            {
                step += Time.deltaTime / Mathf.Max(time, 0.001f);
                step = Mathf.Clamp01(step);
                _deviceManager.SetFootPosition(Vector3.Lerp(startPosition, destination, step));

                // Check if the state has broken case for non VR devices
                if (!_platformState.IsVR.Value && _teleporting)
                {
                    _teleporting = false;
                }

                yield return null;
            }

            CompleteTeleport(destination);
        }

        private IEnumerator LerpTeleport(Vector3 destination, float time, Teleport.TeleportHand handedness)
        {
            HideTeleportArc(handedness);

            teleporting = true;
            var step = 0.0f;

            Vector3 startPosition = _deviceManager.GetFootPosition();
            while (step < 1.0f)
            {
                step += Time.deltaTime / Mathf.Max(time, 0.001f);
                step = Mathf.Clamp01(step);
                _deviceManager.SetFootPosition(Vector3.Lerp(startPosition, destination, step));

                // Check if the state has broken case for non VR devices
                if (!_platformState.IsVR.Value && _teleporting)
                {
                    _teleporting = false;
                }

                yield return null;
            }

            CompleteTeleport(destination);
        }

        /// <summary>
        /// Example: Forward with camera forward (0,0,1) gives about (0,0.0995,0.995). A distance of
        /// 2 then moves about 1.99 horizontally, and the height is reset to the head's. Wall and
        /// floor checks run before the lerp. The lerp is started with raycast validity overruled
        /// and arcs left visible.
        /// </summary>
        public void TeleportInSpecifiedDirection(TeleportDirection direction, float distance, float duration)
        {
            if (_teleports.Count > 0)
            {
                Vector3 head = _deviceManager.GetHeadPosition();
                Vector3 worldDirection = GetTeleportDirection(direction);
                var destinationPosition = (head + worldDirection * distance).WithY(head.y);

                if (HasWallOrRailingInBetween(head, destinationPosition))
                    return;

                Vector3 floorPosition;
                if (!GetFloorPositionAtPoint(destinationPosition, out floorPosition))
                    return;

                StartTeleport(floorPosition, false, duration, true);
            }
        }

        private bool HasWallOrRailingInBetween(Vector3 headPosition, Vector3 destinationPosition)
        {
            // Only the horizontal offset is swept; its magnitude is the cast distance.
            Vector3 worldDirection = (destinationPosition - headPosition).WithY(0);
            Vector3 dir = worldDirection.normalized;

            Vector3 point;
            if (!GetFloorPositionAtPoint(headPosition, out point))
                return false;

            Vector3 point1 = headPosition;
            // The capsule spans from the head down to 0.7 above the floor, but at least 0.01 below
            // the head. Example: head 1.7 over floor 0 gives 0.7; head 0.5 gives 0.49. With no
            // floor found, the path is never reported as blocked.
            Vector3 point2 = headPosition.WithY(Mathf.Min(point.y + .7f, point1.y - .01f));

            if (Physics.CapsuleCast(point1, point2, .01f, dir, out RaycastHit hit, worldDirection.magnitude))
            {
                // OR-ing the hit layer's bit leaves the mask unchanged only when that bit is
                // already set. For example, layer 8 adds 256 only if it is missing. Only the first
                // hit is tested.
                if ((_blockingLayers.value | (1 << hit.collider.gameObject.layer)) == _blockingLayers.value)
                {
                    return true;
                }
            }

            return false;
        }

        private bool GetFloorPositionAtPoint(Vector3 point, out Vector3 floorPosition)
        {
            // The ray is cast with no layer mask, so the first collider within 3 units decides. If
            // it is not on a teleport layer, the call fails.
            if (Physics.Raycast(new Ray(point, Vector3.down), out RaycastHit hit, 3f))
            {
                if ((_teleportLayers.value | (1 << hit.collider.gameObject.layer)) == _teleportLayers.value)
                {
                    floorPosition = hit.point;
                    return true;
                }
            }

            // On failure the caller receives the input point itself.
            floorPosition = point;
            return false;
        }

        private void CompleteTeleport(Vector3 destination)
        {
            _deviceManager.SetFootPosition(destination);
            if (_platformState.IsVR)
                _teleporting = false;

            OnTeleportComplete?.Invoke(destination);
        }

        /// <summary>
        /// The y component is forced to 0.1 before normalising. For a camera looking straight down,
        /// the horizontal part is zero and the result is straight up. The caller then resets the
        /// height, so the destination is the head position itself.
        /// </summary>
        private Vector3 GetTeleportDirection(TeleportDirection direction)
        {
            Vector3 worldDirection = new Vector3();

            switch (direction)
            {
                case TeleportDirection.Backward:
                    worldDirection = BaseXRDeviceManager.Instance.CameraRigCamera.transform.forward * -1;
                    break;
                case TeleportDirection.Forward:
                    worldDirection = BaseXRDeviceManager.Instance.CameraRigCamera.transform.forward;
                    break;
                case TeleportDirection.Left:
                    worldDirection = BaseXRDeviceManager.Instance.CameraRigCamera.transform.right * -1;
                    break;
                case TeleportDirection.Right:
                    worldDirection = BaseXRDeviceManager.Instance.CameraRigCamera.transform.right;
                    break;
            }

            worldDirection.y = 0.1f;
            worldDirection.Normalize();

            return worldDirection;
        }

        /// <summary>
        /// Called from Teleport.Awake; the list does not check for duplicates.
        /// </summary>
        public static void RegisterTeleport(Teleport teleport)
        {
            _teleports.Add(teleport);
        }

        public static void UnregisterTeleport(Teleport teleport)
        {
            _teleports.Remove(teleport);
        }

        /// <summary>
        /// Returns the floor position below the player's head position.
        /// </summary>
        /// <returns>True if the floor is hit, false otherwise.</returns>
        public bool GetFloorPositionAtPlayersHead(out Vector3 floorPosition)
        {
            // The downward ray starts at the head, so a floor more than 3 units below it is not
            // found.
            return GetFloorPositionAtPoint(_deviceManager.GetHeadPosition(), out floorPosition);
        }
    }
}
