/*
 * Turns hand-tracking pointer and pose events into locomotion by giving each hand controller a
 * lazily created State that runs either a teleport or a grab-driven move or rotate gesture. A
 * teleport starts on pointer down over an object on the TeleportSurface layer, shows an arc while
 * dragging and jumps on release. Pose events update the gesture's rotation and movement deltas,
 * and Update ticks every State each frame so that releasing the grab applies them. A cooldown
 * timestamp blocks new gestures for two seconds after Start and is refreshed while the navigation
 * MovementLock is on. Shared app state arrives asynchronously from Awake and stays null until
 * then.
 */
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.Synergy.Common.MRTKIntegration;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Teleport;
using Utilities;
using MonoSingleton = BelvoTo.Utilities.MonoSingleton<BelvoTo.XRCore.Teleport.TeleportManager>;

namespace Microsoft.MixedReality.Toolkit.Providers.XRHands
{
    public class MRTKXRHandMovementHandler : MonoBehaviour, IMixedRealityPointerHandler, IMixedRealitySourcePoseHandler, IMixedRealitySourceStateHandler
    {
        [SerializeField] private BaseXRDeviceManager _deviceManager = null;
        [SerializeField] private GameObject _handMovementVisualizerPrefab = null;

        /// <summary>
        /// Upper bound in degrees, applied in both directions, for the scaled rotation delta
        /// computed in UpdateMovementTarget.
        /// </summary>
        public const float MaxRotationAngle = 135.0f;
        private const float RotationMultiplier = 2.0f;
        /// <summary>
        /// Scales the signed hand distance from GetMovementDelta into world units when
        /// FinishMovement shifts the base transform.
        /// </summary>
        private const float MovementMultiplier = 5.0f;
        private const float MinRotationAngleToStart = 25.0f;
        private const float MinForwardMovementMagnitudeToStart = 0.04f;

        private Synergy.SynergyAppState.ToolInteractionState ToolInteractionState;
        private Synergy.SynergyAppState.NavigationInputState NavigationInputState;


        /// <summary>
        /// One State per hand controller, created on first use by GetControllerState, so each hand
        /// keeps its own mode and gesture data.
        /// </summary>
        private readonly Dictionary<MRTKXRHandController, State> _controllerStates = new Dictionary<MRTKXRHandController, State>();
        /// <summary>
        /// A single visualizer instance created in Awake and handed to every State, so all hands
        /// share it.
        /// </summary>
        private MRTKXRHandMovementVisualizer _handMovementVisualizer;

        /// <summary>
        /// Both state lookups are awaited, so these fields stay null for a while after Awake
        /// returns; IsMovementLocked treats a null navigation state as unlocked.
        /// </summary>
        private async void Awake()
        {
            if (_deviceManager == null)
            {
                _deviceManager = BelvoTo.Utilities.MonoSingleton<BaseXRDeviceManager>.Instance;
            }

            _handMovementVisualizer = Instantiate(_handMovementVisualizerPrefab).GetComponent<MRTKXRHandMovementVisualizer>();

            ToolInteractionState = await SynergyStateManager.GetSingletonAsync<Synergy.SynergyAppState.ToolInteractionState>(this);
            NavigationInputState = await SynergyStateManager.GetSingletonAsync<Synergy.SynergyAppState.NavigationInputState>(this);
        }

        private void Start()
        {
            CoreServices.InputSystem?.RegisterHandler<IMixedRealityPointerHandler>(this);
            CoreServices.InputSystem?.RegisterHandler<IMixedRealitySourcePoseHandler>(this);

            // Starts a two-second cooldown during which OnPointerDown and OnSourcePoseChanged
            // ignore input.
            _coolDownEndTime = Time.time + CoolDownDuration;
        }

        private void OnDestroy()
        {
            CoreServices.InputSystem?.UnregisterHandler<IMixedRealityPointerHandler>(this);
            CoreServices.InputSystem?.UnregisterHandler<IMixedRealitySourcePoseHandler>(this);

            foreach (var controllerState in _controllerStates.Values)
            {
                controllerState.CleanUp();
            }
        }

        private void Update()
        {
            // While the lock holds, any active gesture is cancelled and the cooldown is pushed
            // forward every frame, so input resumes 0.5 s after the lock is released.
            if (IsMovementLocked())
            {
                foreach (var controllerState in _controllerStates.Values)
                {
                    if (controllerState.CurrentMode != State.Mode.None)
                    {
                        controllerState.Reset();
                    }
                }
                _coolDownEndTime = Time.time + 0.5f;
            }

            // Runs even on locked frames, but the States reset above are in None mode, so
            // UpdateMovement returns early for them.
            foreach (var controllerState in _controllerStates.Values)
            {
                controllerState.UpdateMovement();
            }
        }

        private State GetControllerState(MRTKXRHandController controller)
        {
            // Creates and caches the State the first time a controller is seen; later calls return
            // that same instance.
            if (!_controllerStates.ContainsKey(controller))
            {
                _controllerStates[controller] = new State(_deviceManager, controller, _handMovementVisualizer);
            }

            return _controllerStates[controller];
        }

        private State.Mode GetCurrentControllerMode(MRTKXRHandController controller)
        {
            return GetControllerState(controller).CurrentMode;
        }

        public void OnPointerDown(MixedRealityPointerEventData eventData)
        {
            // The cooldown only gates starting a teleport; drag and release events below still
            // reach a teleport that is already running.
            if (IsInCoolDownPhase())
            {
                return;
            }

            if (!(eventData.Pointer.Controller is MRTKXRHandController handController))
            {
                return;
            }

            // A hand that is in a move gesture cannot start a teleport at the same time.
            if (GetControllerState(handController).CurrentMode == State.Mode.Moving)
                return;

            if (!CanInitiateTeleport(eventData))
                return;

            GetControllerState(handController).InitiateTeleport(eventData);
        }

        public void OnPointerDragged(MixedRealityPointerEventData eventData)
        {
            if (!(eventData.Pointer.Controller is MRTKXRHandController handController))
            {
                return;
            }

            // Drag and release events from a hand that is not teleporting are ignored, so a
            // pointer down that was rejected above does nothing further.
            if (GetCurrentControllerMode(handController) == State.Mode.Teleporting)
                GetControllerState(handController).UpdateTeleport(eventData);
        }

        public void OnPointerUp(MixedRealityPointerEventData eventData)
        {
            if (!(eventData.Pointer.Controller is MRTKXRHandController handController))
            {
                return;
            }

            if (GetCurrentControllerMode(handController) == State.Mode.Teleporting)
                GetControllerState(handController).PerformTeleport(eventData);
        }



        public void OnPointerClicked(MixedRealityPointerEventData eventData)
        {
        }

        // Not used
        #region IMixedRealitySourcePoseHandler
        public void OnSourceDetected(SourceStateEventData eventData)
        {
        }
        public void OnSourceLost(SourceStateEventData eventData)
        {
        }
        public void OnSourcePoseChanged(SourcePoseEventData<TrackingState> eventData)
        {
        }
        public void OnSourcePoseChanged(SourcePoseEventData<Vector2> eventData)
        {
        }
        public void OnSourcePoseChanged(SourcePoseEventData<Vector3> eventData)
        {
        }
        public void OnSourcePoseChanged(SourcePoseEventData<Quaternion> eventData)
        {
        }
        #endregion

        public void OnSourcePoseChanged(SourcePoseEventData<MixedRealityPose> eventData)
        {
            if (IsInCoolDownPhase())
            {
                return;
            }

            if (!(eventData.Controller is MRTKXRHandController handController))
            {
                return;
            }

            // Checks whether to enter Moving mode for a grabbing hand, then re-reads the mode so a
            // gesture that has just started gets its first target update from this same pose
            // event.
            if (GetCurrentControllerMode(handController) != State.Mode.Moving && handController.IsGrabbing)
            {
                if (CanInitiateMovementControls(eventData))
                {
                    GetControllerState(handController).InitiateMovementControls();
                }
            }

            if (GetCurrentControllerMode(handController) == State.Mode.Moving)
            {
                // Deltas are only computed here, on pose events; Update applies them when the grab
                // ends.
                GetControllerState(handController).UpdateMovementTarget();
            }
        }

        private bool CanInitiateTeleport(MixedRealityPointerEventData eventData)
        {
            if (IsMovementLocked())
                return false;

            return IsTeleportSurface(eventData);
        }

        private bool CanInitiateMovementControls(SourcePoseEventData<MixedRealityPose> eventData)
        {
            return false;
        }

        #region TeleportControls

        private static bool IsTeleportSurface(MixedRealityPointerEventData eventData)
        {
            if (eventData.Pointer?.Result?.Details.Object == null)
                return false;

            // Accepts only a hit object whose layer is TeleportSurface; a null pointer, result or
            // hit object was rejected above.
            if (eventData.Pointer.Result.Details.Object.layer != LayerMask.NameToLayer("TeleportSurface"))
                return false;

            return true;
        }

        private const float CoolDownDuration = 2f;
        private float _coolDownEndTime = 0;

        private bool IsInCoolDownPhase()
        {
            return Time.time < _coolDownEndTime;
        }

        private bool IsMovementLocked()
        {
            return NavigationInputState != null && NavigationInputState.MovementLock.Value;
        }

        #endregion

        private class State
        {
            public enum Mode
            {
                None,
                Teleporting,
                Moving
            }

            /// <summary>
            /// None means idle. Teleporting is entered through InitiateTeleport and Moving through
            /// InitiateMovementControls, and StopTeleport sets the mode back to None.
            /// </summary>
            public Mode CurrentMode { get; private set; } = Mode.None;

            private readonly BaseXRDeviceManager _deviceManager = null;
            private readonly MRTKXRHandController _controller;
            private readonly MRTKXRHandMovementVisualizer _handMovementVisualizer;
            private IMixedRealityPointer _teleportPointer;

            private Vector3 _initialHeadPosition;
            private Vector3 _initialHandPosition;
            private Quaternion _initialHandRotation;
            private float _movementDelta;
            private float _rotationDelta;

            private BelvoTo.XRCore.Teleport.Teleport _teleport = null;
            private float _teleportStartTime = 0f;
            /// <summary>
            /// Zero means the pointer is currently on a teleport surface; otherwise it holds the
            /// time the surface was first lost.
            /// </summary>
            private float _teleportLostStartTime = 0f;
            private const float TeleportStartDelay = 0.2f;
            private const float TeleportLostDelay = 0.5f;

            public State(BaseXRDeviceManager deviceManager, MRTKXRHandController controller, MRTKXRHandMovementVisualizer handMovementVisualizer)
            {
                _deviceManager = deviceManager;
                _controller = controller;
                _handMovementVisualizer = handMovementVisualizer;
                System.GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Finalization is suppressed in the constructor; visuals are cleared through CleanUp,
            /// which the owning component calls from OnDestroy.
            /// </summary>
            ~State()
            {
                CleanUp();
            }

            public void Reset()
            {
                // CleanUp already sets the mode to None through StopTeleport; the line below keeps
                // Reset's result explicit.
                CleanUp();

                CurrentMode = Mode.None;
            }

            public void CleanUp()
            {
                // Hides the arc for this hand and restores the pointer even when no teleport was
                // active, so this can be called from any mode.
                StopTeleport();
                _handMovementVisualizer.Hide();
            }


            #region MovementLogic

            public void InitiateMovementControls()
            {
                // Cancels any teleport and hides the visualizer before the head and hand poses are
                // captured as the reference for this gesture.
                Reset();

                CurrentMode = Mode.Moving;

                _initialHeadPosition = MRTKXRHandsDeviceManager.GetHeadPosition();
                _initialHandPosition = _controller.StabilizedPose.Position;
                _initialHandRotation = _controller.StabilizedPose.Rotation;


                _handMovementVisualizer.Show(_controller);
            }

            public void UpdateMovementTarget()
            {
                Vector3 initHandForward = _initialHandRotation * Vector3.forward;
                Vector3 initHandUp = _initialHandRotation * Vector3.up;

                Vector3 currHandForward = _controller.StabilizedPose.Forward;
                Vector3 currHandUp = _controller.StabilizedPose.Up;

                // Rotation intent is the hand's roll around its initial forward axis; movement
                // intent is its yaw around its initial up axis, negated.
                float signedAngleRotation = Vector3.SignedAngle(initHandUp, currHandUp, initHandForward);
                float signedAngleMovement = -Vector3.SignedAngle(initHandForward, currHandForward, initHandUp);

                // Whichever angle is larger in magnitude wins. For example, roll 30° and yaw −10°
                // give a raw value of 30 and a scaled value of 60, while roll 80° gives 160, which
                // is clamped to 135.
                float rawRotationDelta = Mathf.Abs(signedAngleRotation) > Mathf.Abs(signedAngleMovement)
                                         ? signedAngleRotation
                                         : signedAngleMovement;
                _rotationDelta = rawRotationDelta * RotationMultiplier;
                _rotationDelta = Mathf.Max(-MaxRotationAngle, _rotationDelta);
                _rotationDelta = Mathf.Min(MaxRotationAngle, _rotationDelta);

                _movementDelta = this.GetMovementDelta();
            }

            public void UpdateMovement()
            {
                if (CurrentMode != Mode.Moving)
                {
                    return;
                }

                // Passes the latest deltas to the visualizer each frame; the visualizer's mode and
                // highlighted dots later decide what FinishMovement applies.
                _handMovementVisualizer.UpdateDate(_controller, _rotationDelta, _movementDelta);

                if (!_controller.IsGrabbing)
                {
                    // FinishMovement runs before Reset because Reset hides the visualizer, and
                    // FinishMovement still reads the visualizer's state.
                    this.FinishMovement();
                    this.Reset();
                    return;
                }
            }

            private void FinishMovement()
            {
                // No movement is applied when the visualizer reports only one dot highlighted.
                if (this._handMovementVisualizer.IsOnlyOneDotHighlighted())
                {
                    return;
                }

                Transform playerHead = _deviceManager.GetHeadTransform();
                Transform playerFeet = _deviceManager.GetBaseTransform();

                var mode = this._handMovementVisualizer.CurrentMode;
                if (mode == MRTKXRHandMovementVisualizer.Mode.Rotation)
                {
                    // Rotates the base transform around the head position about world up, so the
                    // head stays in place while the view turns by the negated delta.
                    playerFeet.RotateAround(playerHead.position, Vector3.up, -this._rotationDelta);
                }

                if (mode == MRTKXRHandMovementVisualizer.Mode.Movement)
                {
                    Vector2 headForward = _deviceManager.GetHeadTransform().forward.XZ().normalized;
                    // Example: a movement delta of 0.1 moves the base 0.5 units along the head's
                    // forward direction with its vertical part removed.
                    playerFeet.position += headForward.XYZ(0f) * this._movementDelta * MovementMultiplier;
                }
            }

            #endregion

            #region TeleportLogic

            public void InitiateTeleport(MixedRealityPointerEventData eventData)
            {
                Reset();
                CurrentMode = Mode.Teleporting;
                // The start time is not cleared by StopTeleport, so UpdateTeleport and
                // PerformTeleport can still measure the 0.2 s start delay from it.
                _teleportStartTime = Time.time;
                _teleportLostStartTime = 0;
                _teleportPointer = eventData.Pointer;
            }

            private void StopTeleport()
            {
                MonoSingleton.Instance.HideTeleportArc(_controller.ControllerHandedness == Handedness.Left
                    ? BelvoTo.XRCore.Teleport.Teleport.TeleportHand.Left
                    : BelvoTo.XRCore.Teleport.Teleport.TeleportHand.Right);

                // Uses the stored pointer, which may be null; SetPointerVisibility ignores
                // anything that is not the shell hand ray pointer.
                SetPointerVisibility(_teleportPointer, true);

                _teleportPointer = null;
                _teleport = null;
                _teleportLostStartTime = 0;
                CurrentMode = Mode.None;
            }

            public void UpdateTeleport(MixedRealityPointerEventData eventData)
            {
                if (!IsTeleportSurface(eventData))
                {
                    // Gives a 0.5 s grace period off the surface. For example, if the surface is
                    // lost at t=10.0, the first drag event after t=10.5 cancels the teleport, and
                    // returning to the surface earlier clears the timer below.
                    if (_teleportLostStartTime == 0)
                    {
                        _teleportLostStartTime = Time.time;
                    }

                    if (Time.time - _teleportLostStartTime > TeleportLostDelay)
                    {
                        StopTeleport();
                        Reset();
                    }
                    return;
                }

                _teleportLostStartTime = 0f;

                // The arc appears only after the pointer has been down for 0.2 s, and it is
                // created once per teleport because _teleport is checked for null.
                if (Time.time - _teleportStartTime < TeleportStartDelay)
                    return;

                if (_teleport == null)
                {
                    _teleport = MonoSingleton.Instance.ShowTeleportArc(
                        _controller.ControllerHandedness == Handedness.Left ? BelvoTo.XRCore.Teleport.Teleport.TeleportHand.Left : BelvoTo.XRCore.Teleport.Teleport.TeleportHand.Right,
                        _controller.CurrentPointerMode == MRTKXRHandController.XRHandPointerMode.EyeGaze
                    );
                }

                // Hides the hand ray on every drag event over a surface; StopTeleport shows it
                // again.
                SetPointerVisibility(eventData.Pointer, false);
            }

            public void PerformTeleport(MixedRealityPointerEventData eventData)
            {
                // Clears the arc and mode first, so the visuals are removed even when the checks
                // below cancel the jump.
                StopTeleport();
                Reset();

                if (!IsTeleportSurface(eventData))
                    return;

                // A quick tap is not a teleport. For example, pointer down at t=5.0 and release at
                // t=5.1 gives 0.1 s, which is under 0.2 s, so nothing happens.
                if (Time.time - _teleportStartTime < TeleportStartDelay)
                    return;

                IPointerResult pointerResult = eventData.Pointer.Result;
                MonoSingleton.Instance.StartTeleport(pointerResult.Details.LastRaycastHit.point,
                    eventData.Pointer.Controller.ControllerHandedness == Handedness.Left ? BelvoTo.XRCore.Teleport.Teleport.TeleportHand.Left : BelvoTo.XRCore.Teleport.Teleport.TeleportHand.Right,
                    -1f,
                    false);
            }


            #endregion

            private float GetMovementDelta()
            {
                Vector3 headPosition = MRTKXRHandsDeviceManager.GetHeadPosition();
                Vector3 handPosition = _controller.StabilizedPose.Position;

                // Hand positions are compared relative to the head, so walking with the whole body
                // does not count as hand movement.
                Vector3 initialHandPositionFromHead = _initialHandPosition - _initialHeadPosition;
                Vector3 currentHandPositionFromHead = handPosition - headPosition;

                // Turns the initial offset to the current horizontal direction, so swinging the
                // hand sideways around the head adds nothing; only a change in reach remains.
                Quaternion rotationFromInitToCurr = Quaternion.FromToRotation(
                    initialHandPositionFromHead.WithY(0).normalized,
                    currentHandPositionFromHead.WithY(0).normalized);
                Vector3 rotatedInitialHandPositionFromHead = rotationFromInitToCurr * initialHandPositionFromHead;

                // Sign comes from reach: positive when the hand is farther from the head than it
                // was at the start. Example: an initial offset of (0,0,0.3) and a current offset
                // of (0.4,0,0) rotate to (0.3,0,0) and give +0.1, while a current offset of
                // (0,0,0.2) gives −0.1.
                bool movesForward = currentHandPositionFromHead.magnitude > rotatedInitialHandPositionFromHead.magnitude;
                float differenceMagnitude = (rotatedInitialHandPositionFromHead - currentHandPositionFromHead).magnitude;
                float movementDelta = differenceMagnitude * (movesForward ? 1 : -1);
                return movementDelta;
            }

            private void SetPointerVisibility(IMixedRealityPointer pointer, bool visible)
            {
                // Only the shell hand ray pointer is toggled, and ForceOff is set to the inverse
                // of visible; other pointers and null are left as they are.
                if (!(pointer is MRTK_ShellHandRayPointer_XRHands))
                    return;

                MRTK_ShellHandRayPointer_XRHands xrHandRayPointer = pointer as MRTK_ShellHandRayPointer_XRHands;
                xrHandRayPointer.ForceOff = !visible;
            }
        }
    }
}
