/*
 * Turns XR Hands subsystem joint data for one hand into an MRTK articulated hand controller.
 * UpdateHandData reads the hand chosen by ControllerHandedness and moves each mapped joint into
 * world space through the main camera's parent. It then builds a palm pose, derives pinch and grab
 * states with hysteresis, and eases a smoothed StabilizedPose toward the palm. UpdateController
 * turns those results into a pointer pose and raises MRTK pose and input down/up events for each
 * interaction mapping. InitializeHand must supply the subsystem first. UpdateController reads the
 * IsTracked, IsPinching, IsGrabbing and StabilizedPose values that UpdateHandData writes, so
 * calling it first uses the previous frame's values.
 */
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Physics;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR.Hands;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Menu;
using Handedness = Microsoft.MixedReality.Toolkit.Utilities.Handedness;

namespace Microsoft.MixedReality.Toolkit.Providers.XRHands
{
    /// <summary>
    /// Joint poses, tracking flags and smoothing state are kept per instance, so each hand needs
    /// its own controller.
    /// </summary>
    public class MRTKXRHandController : BaseHand
    {
        public MRTKXRHandController(TrackingState trackingState, Handedness controllerHandedness, IMixedRealityInputSource inputSource = null, MixedRealityInteractionMapping[] interactions = null)
            : base(trackingState, controllerHandedness, inputSource, interactions)
        {
        }

        public enum XRHandPointerMode
        {
            /// <summary>
            /// This is the enum's default value, so a new controller starts in this mode and its
            /// first UpdateController call counts as a mode change.
            /// </summary>
            NotDetermined,
            HandPointer,
            EyeGaze,
        }

        public enum XRHandEyeGazeMode
        {
            None,
            Pinching,
        }

        /// <summary>
        /// Stays null until InitializeHand is called, and both update methods return early while it
        /// is null.
        /// </summary>
        private XRHandSubsystem _handSubsystem;

        // hand pinch
        MixedRealityPose _pinchStartHandPose;
        /// <summary>
        /// Origin and direction of the physics and UI raycasts in GetHitPosition.
        /// </summary>
        MixedRealityPose _pinchStartGazePose;
        MixedRealityPose _pinchCurrentPose;
        bool _isSelecting;
        
        private float _pinchStartTime;
        private float _grabStartTime;
        private float _gazePointerDisappearEndTime;
        private int _pinchDurationCount;
        /// <summary>
        /// Pinch state from before the latest recompute, so a grab can survive the frame in which a
        /// pinch ends.
        /// </summary>
        private bool _wasPinching;
        /// <summary>
        /// Makes the first palm pose snap StabilizedPose into place instead of easing in from the
        /// origin.
        /// </summary>
        private bool _didInitializePalm;

        public override bool IsInPointingPose => HandDefinition.IsInPointingPose;
        public MRTKXRHandController.XRHandPointerMode CurrentPointerMode { get; private set; }
        public MRTKXRHandController.XRHandPointerMode PreviousPointerMode { get; private set; }
        public MRTKXRHandController.XRHandPointerMode DeterminedPointerMode { get; private set; }
        public MRTKXRHandController.XRHandEyeGazeMode CurrentEyeGazeMode { get; private set; }
        public MixedRealityPose RawPose { get; private set; }
        public MixedRealityPose StabilizedPose { get; private set; }
        public MixedRealityPose PointerPose { get; private set; }
        public bool IsPinching { get; private set; }
        public float PinchStrength { get; private set; }
        public bool IsGrabbing { get; private set; }
        public bool IsTracked { get; private set; }
        public int CurrentInteractionId { get; private set; }

        private ArticulatedHandDefinition _handDefinition;
        /// <summary>
        /// Last known pose per joint. It is never cleared, so a joint that drops out keeps its old
        /// pose here and TryGetJoint still returns true for it.
        /// </summary>
        private readonly Dictionary<TrackedHandJoint, MixedRealityPose> _jointPoses = new Dictionary<TrackedHandJoint, MixedRealityPose>();
        /// <summary>
        /// Cleared at the start of every UpdateHandData and filled only for joints whose pose was
        /// read that frame, which separates current tracking from stale entries in _jointPoses.
        /// </summary>
        private readonly Dictionary<TrackedHandJoint, bool> _isJointTracked = new Dictionary<TrackedHandJoint, bool>();
        /// <summary>
        /// Pinch hysteresis: a pinch begins when PinchStrength exceeds 0.85 and holds until it
        /// falls to 0.5 or below. Example: at 0.7 an ongoing pinch continues but a new one does not
        /// start. 0.85 is also the upper blend factor in UpdateStabilizedPose.
        /// </summary>
        private const float pinchStartStrength = 0.85f;
        private const float pinchStickyStrength = 0.5f;
        private const float gazePointerHoverDuration = 2f;
        /// <summary>
        /// Minimum time in seconds that a grab stays on after it starts; GetHitPosition also adds
        /// this value as a distance margin.
        /// </summary>
        private const float GrabStickinessDuration = 0.1f;

        /// <summary>
        /// Only the keys listed here are read from the XR hand. Palm has no entry; UpdatePalm
        /// builds it from the wrist and middle knuckle.
        /// </summary>
        private readonly Dictionary<XRHandJointID, TrackedHandJoint> _xrHandMrtkHandMapping = new Dictionary<XRHandJointID, TrackedHandJoint>
        {
            // reversed order for where they should connect, so hand data render can visualize these joints as well
            {XRHandJointID.Wrist, TrackedHandJoint.Wrist},

            {XRHandJointID.ThumbTip, TrackedHandJoint.ThumbTip},
            {XRHandJointID.ThumbDistal, TrackedHandJoint.ThumbDistalJoint},
            {XRHandJointID.ThumbProximal, TrackedHandJoint.ThumbProximalJoint},
            {XRHandJointID.ThumbMetacarpal, TrackedHandJoint.ThumbMetacarpalJoint},

            {XRHandJointID.IndexTip, TrackedHandJoint.IndexTip},
            {XRHandJointID.IndexDistal, TrackedHandJoint.IndexDistalJoint},
            {XRHandJointID.IndexIntermediate, TrackedHandJoint.IndexMiddleJoint},
            {XRHandJointID.IndexProximal, TrackedHandJoint.IndexKnuckle},
            {XRHandJointID.IndexMetacarpal, TrackedHandJoint.IndexMetacarpal},

            {XRHandJointID.MiddleTip, TrackedHandJoint.MiddleTip},
            {XRHandJointID.MiddleDistal, TrackedHandJoint.MiddleDistalJoint},
            {XRHandJointID.MiddleIntermediate, TrackedHandJoint.MiddleMiddleJoint},
            {XRHandJointID.MiddleProximal, TrackedHandJoint.MiddleKnuckle},
            {XRHandJointID.MiddleMetacarpal, TrackedHandJoint.MiddleMetacarpal},

            {XRHandJointID.RingTip, TrackedHandJoint.RingTip},
            {XRHandJointID.RingDistal, TrackedHandJoint.RingDistalJoint},
            {XRHandJointID.RingIntermediate, TrackedHandJoint.RingMiddleJoint},
            {XRHandJointID.RingProximal, TrackedHandJoint.RingKnuckle},
            {XRHandJointID.RingMetacarpal, TrackedHandJoint.RingMetacarpal},

            {XRHandJointID.LittleTip, TrackedHandJoint.PinkyTip},
            {XRHandJointID.LittleDistal, TrackedHandJoint.PinkyDistalJoint},
            {XRHandJointID.LittleIntermediate, TrackedHandJoint.PinkyMiddleJoint},
            {XRHandJointID.LittleProximal, TrackedHandJoint.PinkyKnuckle},
            {XRHandJointID.LittleMetacarpal, TrackedHandJoint.PinkyMetacarpal},
        };

        /// <summary>
        /// Caches Definition cast to ArticulatedHandDefinition; if Definition is another type the
        /// result is null and the cast is retried on each access.
        /// </summary>
        private ArticulatedHandDefinition HandDefinition => _handDefinition ?? (_handDefinition = Definition as ArticulatedHandDefinition);
        public override void SetupDefaultInteractions()
        {
            // Assigns the default mappings that UpdateInteractions later walks through
            // Interactions.
            AssignControllerMappings(DefaultInteractions);
        }

        public void InitializeHand(XRHandSubsystem handSubsystem)
        {
            _handSubsystem = handSubsystem;
        }

        public void UpdateController(MRTKXRHandController otherController)
        {
            if (!Enabled || _handSubsystem == null)
            {
                return;
            }

            // Availability follows the tracking result of the latest UpdateHandData.
            IsPositionAvailable = IsRotationAvailable = IsTracked;

            DeterminePointerMode();
            
            // reset pointer pose if pointer mode changes mid-frame
            if (CurrentPointerMode != PreviousPointerMode)
            {
                // Re-seeds smoothing from the raw palm pose so the pointer starts at the hand
                // rather than easing from an old pose. With DeterminePointerMode as shown, this
                // happens only on the first call, when the mode leaves NotDetermined.
                StabilizedPose = new MixedRealityPose(RawPose.Position, RawPose.Rotation);
                CurrentEyeGazeMode = XRHandEyeGazeMode.None;
                CurrentInteractionId = -1;
            }

            // NotDetermined matches no case, so no interaction is updated in that mode.
            switch (CurrentPointerMode)
            {
                case XRHandPointerMode.EyeGaze:
                    UpdateEyeGazeMode(otherController);
                    break;
                case XRHandPointerMode.HandPointer:
                    UpdateHandPointerMode();
                    break;
            }
        }

        private void DeterminePointerMode()
        {
            // The old mode is recorded first so UpdateController can detect a change; the mode is
            // then set to HandPointer on every call.
            PreviousPointerMode = CurrentPointerMode;

            CurrentPointerMode = XRHandPointerMode.HandPointer;
        }

        private void UpdateEyeGazeMode(MRTKXRHandController otherController)
        {
            // Select is released in eye-gaze mode, and no pose or interaction is updated on this
            // path.
            _isSelecting = false;
        }

        private void UpdateHandPointerMode()
        {
            _isSelecting = IsPinching;

            // The pointer pose is the smoothed palm pose turned 30 degrees about its own up axis.
            MixedRealityPose pointerPose = GetAdjustedPointerPose();

            UpdateInteractions(pointerPose);
        }

        private void UpdateInteractions(MixedRealityPose pointerPose)
        {
            // While grabbing, the unrotated StabilizedPose is used, so the pointer drops the 30
            // degree offset and lines up with the grip pose.
            PointerPose = IsGrabbing ? StabilizedPose : pointerPose;

            if (IsTracked)
            {
                // The source pose and velocity are updated only for a tracked hand; the
                // interaction loop below still runs when the hand is untracked.
                CoreServices.InputSystem?.RaiseSourcePoseChanged(InputSource, this, PointerPose);
                UpdateVelocity();
            }

            // When Interactions is null the comparison with a null length is false, so the loop is
            // skipped.
            for (int i = 0; i < Interactions?.Length; i++)
            {
                switch (Interactions[i].InputType)
                {
                    case DeviceInputType.SpatialPointer:
                        Interactions[i].PoseData = PointerPose;

                        // Pose events are raised only when Changed reports a new value, not on
                        // every frame.
                        if (Interactions[i].Changed)
                        {
                            CoreServices.InputSystem?.RaisePoseInputChanged(InputSource, ControllerHandedness, Interactions[i].MixedRealityInputAction, Interactions[i].PoseData);
                        }
                        break;
                    case DeviceInputType.SpatialGrip:
                        Interactions[i].PoseData = StabilizedPose;

                        if (Interactions[i].Changed)
                        {
                            CoreServices.InputSystem?.RaisePoseInputChanged(InputSource, ControllerHandedness, Interactions[i].MixedRealityInputAction, Interactions[i].PoseData);
                        }
                        break;
                    case DeviceInputType.Select:
                        Interactions[i].BoolData = _isSelecting;

                        if (Interactions[i].Changed)
                        {
                            // Raises input down on the frame select turns on and input up on the
                            // frame it turns off.
                            if (Interactions[i].BoolData)
                            {
                                CoreServices.InputSystem?.RaiseOnInputDown(InputSource, ControllerHandedness, Interactions[i].MixedRealityInputAction);
                            }
                            else
                            {
                                CoreServices.InputSystem?.RaiseOnInputUp(InputSource, ControllerHandedness, Interactions[i].MixedRealityInputAction);
                            }
                        }
                        break;

                    case DeviceInputType.GripPress:
                        // Grip press stays down while either a pinch or a grab holds.
                        Interactions[i].BoolData = IsPinching || IsGrabbing;

                        if (Interactions[i].Changed)
                        {
                            if (Interactions[i].BoolData)
                            {
                                CoreServices.InputSystem?.RaiseOnInputDown(InputSource, ControllerHandedness, Interactions[i].MixedRealityInputAction);
                            }
                            else
                            {
                                CoreServices.InputSystem?.RaiseOnInputUp(InputSource, ControllerHandedness, Interactions[i].MixedRealityInputAction);
                            }
                        }
                        break;
                    case DeviceInputType.IndexFinger:
                        // Requires Definition to be an ArticulatedHandDefinition, since
                        // HandDefinition is used here without a null check.
                        HandDefinition.UpdateCurrentIndexPose(Interactions[i]);
                        break;
                }
            }
        }

        public void UpdateHandData()
        {
            // Tracking is reset before the early return, so a disabled controller, or one with no
            // subsystem, reports an untracked hand with no tracked joints.
            IsTracked = false;
            _isJointTracked.Clear();
            // The pinch state is captured before IsPinching is recomputed below.
            _wasPinching = IsPinching;

            if (!Enabled || _handSubsystem == null)
            {
                return;
            }

            var hand = GetHand();
            IsTracked = hand.isTracked;

            if (IsTracked)
            {
                // Update all joints
                foreach (var xrHandJointID in _xrHandMrtkHandMapping.Keys)
                {
                    // A joint whose pose can't be read keeps its previous stored pose and is left
                    // out of _isJointTracked.
                    UpdateJoint(xrHandJointID, hand);
                }

                // Runs after the joint loop because it needs the wrist and middle knuckle poses
                // just stored.
                UpdatePalm();
            }

            // Passes every stored pose, including stale ones for joints not tracked this frame.
            HandDefinition?.UpdateHandJoints(_jointPoses);

            // Pinch strength comes from HandPoseUtils for this handedness, and is recomputed even
            // when the hand is untracked.
            PinchStrength = HandPoseUtils.CalculateIndexPinch(ControllerHandedness);
            IsPinching = IsPinchGesture(IsPinching ? pinchStickyStrength : pinchStartStrength);

            // Must follow the pinch update, because grab stickiness reads both IsPinching and
            // _wasPinching.
            UpdateGrabGesture();
            // Smoothing runs every frame, so after tracking is lost the stabilized pose keeps
            // easing toward the last RawPose.
            UpdateStabilizedPose(RawPose, IsTracked);
        }

        private void UpdateGrabGesture()
        {
            bool wasGrabbing = IsGrabbing;

            if (wasGrabbing)
            {
                // Once grabbing, the grab ends only when both index and middle open past 1.3 times
                // the threshold. Joints that are not tracked count as still curled.
                IsGrabbing = IsIndexGrabbing(ControllerHandedness, 1.3f, true) || IsMiddleGrabbing(ControllerHandedness, 1.3f, true);
            }
            else
            {
                // Starting a grab needs both index and middle curled at the strict threshold.
                // Untracked joints count as open.
                IsGrabbing = IsIndexGrabbing(ControllerHandedness, 1f) &&
                        IsMiddleGrabbing(ControllerHandedness, 1f);
            }

            // An existing grab also survives while pinching, and for the first frame after a pinch
            // ends.
            IsGrabbing |= (IsPinching || _wasPinching) && wasGrabbing;
            
            // Keeps a grab on for at least 0.1 seconds after its start time.
            IsGrabbing |= Time.time - _grabStartTime < GrabStickinessDuration;
            // The start time is stamped only on the off-to-on transition, so the stickiness window
            // counts from when the grab began.
            if (IsGrabbing && IsGrabbing != wasGrabbing)
            {
                _grabStartTime = Time.time;
            }

            // The wrist menu is blocked or unblocked only when the grab state changes, not on
            // every frame.
            if (IsGrabbing != wasGrabbing)
            {
                BlockWristMenu(IsGrabbing);
            }
        }

        private void UpdatePalm()
        {
            // TryGetJoint reads the stored table, so these poses can come from an earlier frame if
            // the joint was not read this time.
            var hasPalm = TryGetJoint(TrackedHandJoint.MiddleKnuckle, out var palm);
            var hasWrist = TryGetJoint(TrackedHandJoint.Wrist, out var wrist);

            if (!hasPalm || !hasWrist)
            {
                // required joints were not available
                return;
            }

            // Palm position is the midpoint of wrist and middle knuckle. For example, a wrist at
            // (0,0,0) and a knuckle at (0,0.1,0) give (0,0.05,0). The rotation is the wrist's
            // alone.
            Vector3 palmCenter = Vector3.Lerp(wrist.Position, palm.Position, 0.5f);
            Quaternion palmRot = wrist.Rotation;

            // Stored as a joint too, so TryGetJoint and the hand definition can read the palm.
            UpdateJointPose(TrackedHandJoint.Palm, palmCenter, palmRot);

            RawPose = new MixedRealityPose(palmCenter, palmRot);

            if (!_didInitializePalm)
            {
                StabilizedPose = new MixedRealityPose(RawPose.Position, RawPose.Rotation);
                _didInitializePalm = true;
            }
        }

        private void UpdateJoint(XRHandJointID jointID, XRHand hand)
        {
            var joint = hand.GetJoint(jointID);
            if (joint.TryGetPose(out var pose))
            {
                // fixup hack! we are able to use hand interactions, but hand joint poses do not translate and rotate correctly.
                // so we need to spin them 90 degrees on their forward axis
                pose.rotation *= Quaternion.Euler(0, 0, ControllerHandedness == Handedness.Left ? -90 : 90);
                // Moves the joint pose from the space of the main camera's parent into world
                // space, which needs Camera.main to exist and to have a parent.
                var transformedPose = GetTransformedPose(pose.position, pose.rotation);

                // The indexer cannot miss here, since UpdateHandData passes only this dictionary's
                // own keys.
                var trackedHandJoint = _xrHandMrtkHandMapping[jointID];
                UpdateJointPose(trackedHandJoint, transformedPose.Position, transformedPose.Rotation);
                _isJointTracked[trackedHandJoint] = true;
            }
        }

        private void UpdateJointPose(TrackedHandJoint joint, Vector3 position, Quaternion rotation)
        {
            // save the joint pose when we update, so other parts can read these positions
            var newPose = new MixedRealityPose(position, rotation);
            if (!_jointPoses.ContainsKey(joint))
            {
                _jointPoses.Add(joint, newPose);
            }
            else
            {
                _jointPoses[joint] = newPose;
            }
        }

        public override bool TryGetJoint(TrackedHandJoint joint, out MixedRealityPose pose)
        {
            return _jointPoses.TryGetValue(joint, out pose);
        }

        private XRHand GetHand()
        {
            // Any handedness other than Left reads the right hand.
            return ControllerHandedness == Handedness.Left ? _handSubsystem.leftHand : _handSubsystem.rightHand;
        }

        private void UpdateStabilizedPose(MixedRealityPose targetPose, bool isTracked)
        {
            // Measures the distance between points one unit in front of each pose, so turning the
            // palm counts as well as moving it.
            float distance = GetProjectedDistanceBetweenPoses(StabilizedPose, targetPose);
            // Both curves are 0 at distance 0. At 0.15 the position curve reaches 1 and the
            // rotation curve reaches (e-1)/(e^2-1), about 0.27, giving blend factors of 0.85 and
            // about 0.24. Small jitter is blended at only 0.01 per frame.
            float normalDistance = (Mathf.Exp(distance * 2f * 2f / 0.3f) - 1f) / (Mathf.Exp(2f) - 1f);
            float reducedDistance = (Mathf.Exp(distance * 1f * 2f / 0.3f) - 1f) / (Mathf.Exp(2f) - 1f);
            // Mathf.Lerp clamps its factor, so position blending caps at 0.85 once the distance
            // passes 0.15, and rotation blending caps at 0.85 once it passes 0.3.
            float positionLerp = Mathf.Lerp(0.01f, pinchStartStrength, normalDistance);
            float rotationLerp = Mathf.Lerp(0.01f, pinchStartStrength, reducedDistance);
            StabilizedPose = new MixedRealityPose(
                Vector3.Lerp(StabilizedPose.Position, targetPose.Position, positionLerp),
                Quaternion.Slerp(StabilizedPose.Rotation, targetPose.Rotation, rotationLerp)
            );
        }

        private float GetProjectedDistanceBetweenPoses(MixedRealityPose pose1, MixedRealityPose pose2)
        {
            return (GetProjectedPose(pose1).Position - GetProjectedPose(pose2).Position).magnitude;
        }

        private MixedRealityPose GetProjectedPose(MixedRealityPose pose, float distance = 1)
        {
            // Forward comes from the pose's rotation, so the projected point lies along the palm's
            // facing direction.
            return new MixedRealityPose(pose.Position + (pose.Forward * distance), pose.Rotation);
        }

        private MixedRealityPose GetAdjustedPointerPose()
        {
            // Left hands turn by +30 degrees and right hands by -30 degrees about the pose's local
            // up axis.
            return new MixedRealityPose(
                StabilizedPose.Position,
                StabilizedPose.Rotation * Quaternion.Euler(0, 30 * ((ControllerHandedness == Handedness.Left) ? 1 : -1), 0)
            );
        }

        MixedRealityPose GetInvisibleGazePointerPose()
        {
            // Places the pose at the main camera's position.
            return new MixedRealityPose(Camera.main.transform.position, Quaternion.Euler(Vector3.up));
        }

        private MixedRealityPose GetTransformedPose(Vector3 position, Quaternion rotation)
        {
            Transform t = Camera.main.transform.parent;
            var transformPose = new Pose(t.position, t.rotation);

            var handPose = new Pose(position, rotation);
            // GetTransformedBy rotates the hand pose by the parent's rotation and then offsets it
            // by the parent's position.
            var transformed = handPose.GetTransformedBy(transformPose);

            return new MixedRealityPose(transformed.position, transformed.rotation);
        }

        (Vector3 position, bool isGrab) GetHitPosition()
        {
            // The camera is looked up by name on every call, and this throws if no such object
            // exists or it has no Camera.
            var uiRaycastCamera = GameObject.Find("UIRaycastCamera").GetComponent<Camera>();

            var eventData = new PointerEventData(EventSystem.current);

            // center of screen for ui interactions
            eventData.position = new Vector2(
                uiRaycastCamera.pixelWidth * 0.5f,
                uiRaycastCamera.pixelHeight * 0.5f
            );

            // UI raycast layers come from the active MRTK pointer profile.
            var uiLayerMasks = CoreServices.InputSystem.InputSystemProfile.PointerProfile.PointingRaycastLayerMasks;

            // pretend we have a gaze pointer
            if (HandPoseUtils.GetPinchPosition(ControllerHandedness, out var pinchPosition))
            {
                // allow grabbing nearby stuff
                var grabHitResult = UnityEngine.Physics.SphereCastAll(
                    new Ray(pinchPosition + (Vector3.left * 10), Vector3.right),
                    0.4f,
                    float.MaxValue,
                    LayerMask.GetMask("Grabbable","ProcedureGrabbable","Interactive")
                );

                // The sphere cast starts 10 units to the world-left of the pinch point and runs
                // along +X with a 0.4 radius, gathering colliders near that line. Each collider is
                // then checked against the pinch point itself.
                foreach (var hit in grabHitResult)
                {
                    var diff = hit.collider.ClosestPoint(pinchPosition) - pinchPosition;
                    // A collider counts only if its closest point lies within 0.02 of the pinch
                    // point.
                    if (diff.magnitude <= 0.02f)
                        {
                            IsGrabbing = true;
                            // Because IsGrabbing is set first, UpdateGrabGesture treats the hand
                            // as already grabbing and applies the looser release test. No grab
                            // start time is stamped.
                            UpdateGrabGesture();
                            
                            return (hit.point, true);
                        }
                }
            }
            
            // prioritize things we are pointing at if possible
            // in this case it's a physics raycast into the scene
            var hitDistance = float.MaxValue;
            var hitPosition = Vector3.zero;
            var foundHit = false;

            if (UnityEngine.Physics.Raycast(
                new Ray(_pinchStartGazePose.Position, _pinchStartGazePose.Forward),
                out var info,
                float.MaxValue,
                LayerMask.GetMask("Grabbable", "Interactive", "TeleportSurface")
            ))
            {
                hitPosition = info.point;

                var diff = info.point - _pinchStartGazePose.Position;
                // The added 0.1 lets a UI hit slightly beyond the physics hit still win below.
                // Example: a physics hit at 2.0 gives 2.1, so a UI hit at 2.05 is returned
                // instead.
                hitDistance = diff.magnitude + GrabStickinessDuration;

                foundHit = true;
            }

            // move the pointer to the same place as our hand
            uiRaycastCamera.transform.position = _pinchStartGazePose.Position;
            // The UI raycast uses the centre of this camera's view, so placing the camera at the
            // gaze pose aims that raycast along the gaze.
            uiRaycastCamera.transform.rotation = _pinchStartGazePose.Rotation;

            // now do ui raycasts
            var raycastResult = EventSystem.current.Raycast(eventData, uiLayerMasks, null);

            // if a hit is not from the main camera, it's probably in the UI
            if (raycastResult.isValid && raycastResult.gameObject != null && IsSelectable(raycastResult.gameObject))
            {
                // Only UI objects with a Selectable on them or a parent reach this comparison.
                var diff = raycastResult.worldPosition - _pinchStartGazePose.Position;

                // are we still hitting ui?
                if (diff.magnitude < hitDistance)
                {
                    // UI hits return isGrab false; physics hits below return true.
                    return (raycastResult.worldPosition, false);
                }
            }

            if (foundHit)
            {
                return (hitPosition, true);
            }

            // The zero vector with false marks that nothing was hit.
            return (Vector3.zero, false);
        }

        bool IsSelectable(GameObject gameObject)
        {
            // GetComponentInParent also checks the object itself.
            return gameObject.transform.GetComponentInParent<UnityEngine.UI.Selectable>() != null;
        }

        private bool IsPinchGesture(float strength)
        {
            // The comparison is strict, so a strength exactly equal to the threshold is not a
            // pinch.
            return PinchStrength > strength;
        }

        private bool IsIndexGrabbing(Handedness hand, float tipBias = 1f, bool notTrackedValue = false)
        {
            // Tracking is checked in this controller's own table, but the poses below come from
            // HandJointUtils for the given handedness.
            if (!IsJointTracked(TrackedHandJoint.IndexMiddleJoint) ||
                !IsJointTracked(TrackedHandJoint.IndexTip) ||
                !IsJointTracked(TrackedHandJoint.IndexKnuckle))
            {
                return notTrackedValue;
            }

            if (HandJointUtils.TryGetJointPose(TrackedHandJoint.IndexMiddleJoint, hand, out MixedRealityPose joint) &&
                HandJointUtils.TryGetJointPose(TrackedHandJoint.IndexTip, hand, out MixedRealityPose tip) &&
                HandJointUtils.TryGetJointPose(TrackedHandJoint.IndexKnuckle, hand, out MixedRealityPose joint2))
            {
                // A finger counts as curled when its tip, scaled down by tipBias, is no farther
                // from the knuckle than the middle joint is. Example: tip-to-knuckle 0.05 and
                // middle-to-knuckle 0.04 fail at bias 1 (0.05 > 0.04) but pass at 1.3 (0.0385 <=
                // 0.04).
                return (tip.Position - joint2.Position).magnitude / tipBias <= (joint.Position - joint2.Position).magnitude;
            }

            return notTrackedValue;
        }

        private bool IsMiddleGrabbing(Handedness hand, float tipBias = 1f, bool notTrackedValue = false)
        {
            if (!IsJointTracked(TrackedHandJoint.MiddleMiddleJoint) ||
                !IsJointTracked(TrackedHandJoint.MiddleTip) ||
                !IsJointTracked(TrackedHandJoint.MiddleKnuckle))
            {
                return notTrackedValue;
            }

            if (HandJointUtils.TryGetJointPose(TrackedHandJoint.MiddleMiddleJoint, hand, out MixedRealityPose joint) &&
                HandJointUtils.TryGetJointPose(TrackedHandJoint.MiddleTip, hand, out MixedRealityPose tip) &&
                HandJointUtils.TryGetJointPose(TrackedHandJoint.MiddleKnuckle, hand, out MixedRealityPose joint2))
            {
                // Same curl test as IsIndexGrabbing, applied to the middle finger's joints.
                return (tip.Position - joint2.Position).magnitude / tipBias <= (joint.Position - joint2.Position).magnitude;
            }

            return notTrackedValue;
        }

        bool IsJointTracked(TrackedHandJoint joint)
        {
            // Returns false for joints not read in the latest UpdateHandData.
            return _isJointTracked.ContainsKey(joint) && _isJointTracked[joint];
        }

        private void BlockWristMenu(bool block)
        {
            if (block)
            {
                // Left maps to ControllerLeft, and any other handedness maps to ControllerRight.
                WristMenuXRController.BlockHandedness(ControllerHandedness == Handedness.Left ? BaseXRDeviceManager.XRDeviceType.ControllerLeft : BaseXRDeviceManager.XRDeviceType.ControllerRight);
            }
            else
            {
                WristMenuXRController.UnblockHandedness(ControllerHandedness == Handedness.Left ? BaseXRDeviceManager.XRDeviceType.ControllerLeft : BaseXRDeviceManager.XRDeviceType.ControllerRight);
            }
        }
    }

    /// <summary>
    /// Gives both hands the same single six-degree-of-freedom Spatial Pointer mapping.
    /// </summary>
    public class MRTKXRHandControllerDefinition : BaseInputSourceDefinition
    {
        public MRTKXRHandControllerDefinition(Handedness handedness) : base(handedness) { }

        protected override MixedRealityInputActionMapping[] DefaultLeftHandedMappings => new[]
        {
            new MixedRealityInputActionMapping("Spatial Pointer", AxisType.SixDof, DeviceInputType.SpatialPointer)
        };

        protected override MixedRealityInputActionMapping[] DefaultRightHandedMappings => new[]
        {
            new MixedRealityInputActionMapping("Spatial Pointer", AxisType.SixDof, DeviceInputType.SpatialPointer)
        };
    }
}
