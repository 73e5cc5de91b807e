/*
 * Turns one MRTK two-axis input action into three thumbstick gestures per controller: push forward
 * to aim a teleport arc and release to jump to its target, flick sideways to snap-rotate, and pull
 * back to hop a fixed distance. OnEnable registers the component as a global input handler and
 * caches the teleport and device singletons. Every matching OnInputChanged event then passes the
 * same stick vector through the teleport, nudge and backward steps in that order. Each gesture
 * keeps a separate latch per hand that is set in the activation band and cleared only in the
 * release band, so one push fires once. SetLocomotionAllowed gates all of it and mirrors the
 * choice into a shared movement lock.
 */
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using Microsoft.MixedReality.Toolkit;
using Microsoft.MixedReality.Toolkit.Input;
using BelvoTo.XRCore.Teleport;
using Handedness = Microsoft.MixedReality.Toolkit.Utilities.Handedness;
using TeleportHand = BelvoTo.XRCore.Teleport.Teleport.TeleportHand;

namespace VRMeetingRoom
{
    public class MRTKLocomotionManager : MonoBehaviour, IMixedRealityInputActionHandler, IMixedRealityInputHandler<Vector2>
    {
        [Header("Teleport Input Configuration")]
        [SerializeField] private float _lowerTeleportActivationThreshold = 0.85f;
        [SerializeField] private float _upperTeleportActivationThreshold = 1.0f;
        /// <summary>
        /// A latched forward teleport fires when y falls into [0, 0.5]. A nudge unlatches when x
        /// falls back inside 0.5 of centre, and a backward hop unlatches once y rises above -0.5.
        /// The gap between 0.5 and 0.85 keeps jitter near the threshold from re-triggering.
        /// </summary>
        [SerializeField] private float _releaseDeadzone = 0.5f;
        [SerializeField] private MixedRealityInputAction _teleportAction;
        /// <summary>
        /// Passed to both the aimed teleport and the backward hop.
        /// </summary>
        const float _teleportDuration = 0.12f;
        /// <summary>
        /// Lower edge of the forward-teleport release range: with the stick below zero, a pending
        /// teleport neither fires nor is cancelled.
        /// </summary>
        private const float _thumbstickZeroPoint = 0.0f;
        /// <summary>
        /// Per-hand latch that is true while the arc is shown and a release will teleport.
        /// </summary>
        private bool _teleportingRightController;
        private bool _teleportingLeftController;

        [Header("Nudge Input Configuration")]
        [SerializeField] private float _nudgeDegrees = 45.0f;
        private bool _nudgingRightController;
        private bool _nudgingLeftController;
        /// <summary>
        /// Last nudge sign per hand, +1 or -1, which chooses the release test that applies while
        /// latched.
        /// </summary>
        private int _rightNudgeDirection;
        private int _leftNudgeDirection;

        [Header("Thumbstick Backwards Teleport Configuration")]
        [SerializeField] private TeleportManager.TeleportDirection _thumbstickBackwardTeleportDirection = TeleportManager.TeleportDirection.Backward;
        [SerializeField] private float _thumbstickBackwardTeleportDistance = 1.5f;
        /// <summary>
        /// Per-hand latches for the backward hop.
        /// </summary>
        private bool _teleportSidewaysRightController;
        private bool _teleportSidewaysLeftController;

        private TeleportManager _teleportManager;
        private BaseXRDeviceManager _deviceManager;
        private NavigationInputState _navigationInputState;

        /// <summary>
        /// Starts true, so locomotion works before any call to SetLocomotionAllowed.
        /// </summary>
        private bool _isLocomotionAllowed = true;

        /// <summary>
        /// Handlers are registered before the await, so input can arrive while
        /// _navigationInputState is still null. Only SetLocomotionAllowed reads that field, and it
        /// checks for null.
        /// </summary>
        private async void OnEnable()
        {
            CoreServices.InputSystem?.RegisterHandler<IMixedRealityInputActionHandler>(this);
            CoreServices.InputSystem?.RegisterHandler<IMixedRealityInputHandler<Vector2>>(this);
            _teleportManager = MonoSingleton<TeleportManager>.Instance;
            _deviceManager = MonoSingleton<BaseXRDeviceManager>.Instance;

            _navigationInputState = await SynergyStateManager.GetSingletonAsync<NavigationInputState>(this);
        }

        private void OnDisable()
        {
            CoreServices.InputSystem?.UnregisterHandler<IMixedRealityInputActionHandler>(this);
            CoreServices.InputSystem?.UnregisterHandler<IMixedRealityInputHandler<Vector2>>(this);
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        /// <summary>
        /// Sets the local gate and locks or unlocks the shared MovementLock under this component's
        /// key, so other code sees the same restriction. If this is called before the state has
        /// loaded, only the local flag changes.
        /// </summary>
        public void SetLocomotionAllowed(bool allowed)
        {
            _isLocomotionAllowed = allowed;
            _navigationInputState?.MovementLock.SetLockedForKey(this, !allowed);
        }

        /// <summary>
        /// Required by IMixedRealityInputActionHandler; this component reacts only to Vector2
        /// changes.
        /// </summary>
        public void OnActionStarted(BaseInputEventData eventData)
        {
        }

        public void OnActionEnded(BaseInputEventData eventData)
        {
        }

        public void OnInputChanged(InputEventData<Vector2> eventData)
        {
            // While input is blocked, the latches and any arc already shown keep their state until
            // input is allowed again.
            if (!_isLocomotionAllowed)
            {
                return;
            }

            // Only the configured action is handled; other Vector2 inputs are ignored.
            if (eventData.MixedRealityInputAction == _teleportAction)
            {
                TeleportHand xrCoreHandedness = DetermineXrCoreHandedness(eventData);
                // Events without a single left or right hand are dropped before any latch is
                // touched.
                if (xrCoreHandedness == TeleportHand.Undefined)
                {
                    return;
                }

                Vector2 inputData = eventData.InputData;

                // All three steps see the same vector. Their activation bands do not overlap:
                // forward needs y > 0.85, backward needs y < -0.85, and the nudges need |x| >
                // 0.85.
                Teleport(inputData, xrCoreHandedness);
                Nudge(inputData, xrCoreHandedness);
                ThumbstickBackwardTeleport(inputData, xrCoreHandedness);
            }
        }

        private void Teleport(Vector2 inputData, TeleportHand xrCoreHandedness)
        {
            if (xrCoreHandedness == TeleportHand.Left)
            {
                DoTeleport(inputData, xrCoreHandedness, ref _teleportingLeftController);
            }
            else if (xrCoreHandedness == TeleportHand.Right)
            {
                DoTeleport(inputData, xrCoreHandedness, ref _teleportingRightController);
            }
        }

        private void DoTeleport(Vector2 inputData, TeleportHand xrCoreHandedness, ref bool teleportFlag)
        {
            // Example: y=0.9 with no latch shows the arc and latches. A later y=0.3 teleports to
            // the last raycast hit and clears the latch. A y of 0.7 does nothing in either state.
            if (inputData.y > _lowerTeleportActivationThreshold && inputData.y <= _upperTeleportActivationThreshold &&
                !teleportFlag)
            {
                _teleportManager.ShowTeleportArc(xrCoreHandedness, false);
                teleportFlag = true;
            }
            else if ((inputData.y <= _releaseDeadzone && inputData.y >= _thumbstickZeroPoint) &&
                     teleportFlag)
            {
                // The target is whatever the arc's raycast last reported for this hand, read at
                // release time.
                _teleportManager.StartTeleport(_teleportManager.GetLastRaycastPosition(xrCoreHandedness), xrCoreHandedness,
                    _teleportDuration, false);
                _teleportManager.HideTeleportArc(xrCoreHandedness);
                teleportFlag = false;
            }
        }

        private void Nudge(Vector2 inputData, TeleportHand xrCoreHandedness)
        {
            if (xrCoreHandedness == TeleportHand.Left)
            {
                DoNudge(inputData, ref _leftNudgeDirection, ref _nudgingLeftController);
            }
            else if (xrCoreHandedness == TeleportHand.Right)
            {
                DoNudge(inputData, ref _rightNudgeDirection, ref _nudgingRightController);
            }
        }

        private void DoNudge(Vector2 inputData, ref int nudgeDirection, ref bool nudgeFlag)
        {
            // Example: x=0.9 rotates the rig by +45 degrees once. Holding x=0.95 does nothing more
            // until x drops below 0.5; after that, another push rotates again.
            if ((inputData.x > _lowerTeleportActivationThreshold &&
                 inputData.x <= _upperTeleportActivationThreshold)
                && !nudgeFlag)
            {
                nudgeDirection = 1;
                nudgeFlag = true;
                _deviceManager.RotateAroundCenter(nudgeDirection * _nudgeDegrees);
            }
            else if ((inputData.x < -_lowerTeleportActivationThreshold &&
                 inputData.x >= -_upperTeleportActivationThreshold)
                && !nudgeFlag)
            {
                nudgeDirection = -1;
                nudgeFlag = true;
                _deviceManager.RotateAroundCenter(nudgeDirection * _nudgeDegrees);
            }
            else if (nudgeFlag)
            {
                if (inputData.x < _releaseDeadzone && nudgeDirection == 1)
                {
                    nudgeFlag = false;
                }
                else if (inputData.x > -_releaseDeadzone && nudgeDirection == -1)
                {
                    nudgeFlag = false;
                }
            }
        }

        private void ThumbstickBackwardTeleport(Vector2 inputData, TeleportHand xrCoreHandedness)
        {
            if (xrCoreHandedness == TeleportHand.Left)
            {
                DoThumbstickBackwardTeleport(inputData, ref _teleportSidewaysLeftController);
            }
            else if (xrCoreHandedness == TeleportHand.Right)
            {
                DoThumbstickBackwardTeleport(inputData, ref _teleportSidewaysRightController);
            }
        }

        private void DoThumbstickBackwardTeleport(Vector2 inputData, ref bool sidewaysTeleportFlag)
        {
            // Example: y=-0.9 hops once, by the configured distance (1.5 by default) in the
            // configured direction. The latch clears when y rises above -0.5.
            if (inputData.y < -_lowerTeleportActivationThreshold && inputData.y >= -_upperTeleportActivationThreshold &&
                !sidewaysTeleportFlag)
            {
                sidewaysTeleportFlag = true;
                _teleportManager.TeleportInSpecifiedDirection(_thumbstickBackwardTeleportDirection, _thumbstickBackwardTeleportDistance, _teleportDuration);
            }
            else if (inputData.y > -_releaseDeadzone & sidewaysTeleportFlag)
            {
                sidewaysTeleportFlag = false;
            }
        }

        /// <summary>
        /// Maps MRTK handedness to the teleport system's enum; any other value, such as Both or
        /// None, becomes Undefined.
        /// </summary>
        private static TeleportHand DetermineXrCoreHandedness(InputEventData eventData)
        {
            TeleportHand xrCoreHandedness = eventData.Handedness switch
            {
                Handedness.Left => TeleportHand.Left,
                Handedness.Right => TeleportHand.Right,
                _ => TeleportHand.Undefined
            };
            return xrCoreHandedness;
        }
    }
}
