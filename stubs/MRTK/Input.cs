// Stand-in for Mixed Reality Toolkit 2 input (Microsoft.MixedReality.Toolkit.Input): the input system is a plain
// service that keeps globally registered handlers and the detected controllers, and hands every raised event to the
// handlers registered for it. No pointer is created (pointers point nowhere, hit nothing and raise no focus), and the
// hand utilities only know hands whose controllers report joints.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;

namespace Microsoft.MixedReality.Toolkit.Input
{
    public enum InputSourceType
    {
        Other, Hand, Controller
    }

    public enum TrackingState
    {
        NotTracked, Tracked
    }

    public enum DeviceInputType
    {
        None, SpatialPointer, SpatialGrip, Select, Trigger, TriggerPress, Grip, GripPress, IndexFinger
    }

    [Flags]
    public enum SupportedControllerType
    {
        None = 0, GenericUniversalControllerUsingHands = 1 << 13
    }

    public enum PointerBehavior
    {
        Default, AlwaysOff
    }

    [Serializable]
    public struct MixedRealityInputAction : IEquatable<MixedRealityInputAction>
    {
        [SerializeField] uint id;
        [SerializeField] string description;
        [SerializeField] AxisType axisConstraint;

        public MixedRealityInputAction(uint id, string description, AxisType axisConstraint = AxisType.None)
        {
            this.id = id;
            this.description = description;
            this.axisConstraint = axisConstraint;
        }

        public uint Id => id;
        public string Description => description;
        public AxisType AxisConstraint => axisConstraint;

        public bool Equals(MixedRealityInputAction other) => id == other.id && axisConstraint == other.axisConstraint;
        public override bool Equals(object obj) => obj is MixedRealityInputAction other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(id, axisConstraint);
        public static bool operator ==(MixedRealityInputAction left, MixedRealityInputAction right) => left.Equals(right);
        public static bool operator !=(MixedRealityInputAction left, MixedRealityInputAction right) => !left.Equals(right);
    }

    /// <summary>A default mapping of a device input to an action, as an input source definition lists it.</summary>
    public class MixedRealityInputActionMapping
    {
        public MixedRealityInputActionMapping(string description, AxisType axisType, DeviceInputType inputType, MixedRealityInputAction action = default)
        {
            Description = description;
            AxisType = axisType;
            InputType = inputType;
            MixedRealityInputAction = action;
        }

        public string Description { get; }
        public AxisType AxisType { get; }
        public DeviceInputType InputType { get; }
        public MixedRealityInputAction MixedRealityInputAction { get; }
    }

    /// <summary>One input of a controller with its latest value; Changed tells whether the value written last differed
    /// from the one before, and reading it clears it.</summary>
    public class MixedRealityInteractionMapping
    {
        bool _changed, _boolData;
        float _floatData;
        MixedRealityPose _poseData;

        public MixedRealityInteractionMapping(MixedRealityInputActionMapping mapping)
        {
            Description = mapping.Description;
            AxisType = mapping.AxisType;
            InputType = mapping.InputType;
            MixedRealityInputAction = mapping.MixedRealityInputAction;
        }

        public string Description { get; }
        public AxisType AxisType { get; }
        public DeviceInputType InputType { get; }
        public MixedRealityInputAction MixedRealityInputAction { get; set; }

        public bool Changed
        {
            get
            {
                bool changed = _changed;
                _changed = false;
                return changed;
            }
        }

        public bool BoolData
        {
            get => _boolData;
            // No axis check: any mapping accepts bool, float or pose data, where MRTK logs an
            // error when the value does not suit the mapping's AxisType. The same holds for
            // FloatData and PoseData.
            set { _changed = _boolData != value; _boolData = value; }
        }

        public float FloatData
        {
            get => _floatData;
            set { _changed = !_floatData.Equals(value); _floatData = value; }
        }

        public MixedRealityPose PoseData
        {
            get => _poseData;
            set { _changed = _poseData != value; _poseData = value; }
        }

        public Quaternion RotationData => _poseData.Rotation;
    }

    public interface IMixedRealityInputSource
    {
        uint SourceId { get; }
        string SourceName { get; }
        IMixedRealityPointer[] Pointers { get; }
        InputSourceType SourceType { get; }
    }

    public class BaseGenericInputSource : IMixedRealityInputSource
    {
        static uint _nextId;

        public BaseGenericInputSource(string name, IMixedRealityPointer[] pointers = null, InputSourceType sourceType = InputSourceType.Other)
        {
            // Ids come from one static counter shared by all sources, starting at 1 and never
            // reset; in MRTK the input system hands out source ids.
            SourceId = ++_nextId;
            SourceName = name;
            Pointers = pointers ?? new IMixedRealityPointer[0];
            SourceType = sourceType;
        }

        public uint SourceId { get; }
        public string SourceName { get; }
        public IMixedRealityPointer[] Pointers { get; }
        public InputSourceType SourceType { get; }
    }

    // ---- controllers and hands ----

    public interface IMixedRealityControllerVisualizer
    {
        GameObject GameObjectProxy { get; }
    }

    public interface IMixedRealityController
    {
        Handedness ControllerHandedness { get; }
        IMixedRealityInputSource InputSource { get; }
        IMixedRealityControllerVisualizer Visualizer { get; }
        MixedRealityInteractionMapping[] Interactions { get; }
    }

    public interface IMixedRealityHand : IMixedRealityController
    {
        bool TryGetJoint(TrackedHandJoint joint, out MixedRealityPose pose);
    }

    /// <summary>Lists a kind of controller's default interactions for the left and the right hand.</summary>
    public abstract class BaseInputSourceDefinition
    {
        protected BaseInputSourceDefinition(Handedness handedness) { Handedness = handedness; }

        public Handedness Handedness { get; }
        protected virtual MixedRealityInputActionMapping[] DefaultMappings => new MixedRealityInputActionMapping[0];
        protected virtual MixedRealityInputActionMapping[] DefaultLeftHandedMappings => DefaultMappings;
        protected virtual MixedRealityInputActionMapping[] DefaultRightHandedMappings => DefaultMappings;

        public MixedRealityInteractionMapping[] GetDefaultMappings(Handedness handedness)
            => (handedness == Handedness.Left ? DefaultLeftHandedMappings : handedness == Handedness.Right ? DefaultRightHandedMappings : DefaultMappings)
                .Select(m => new MixedRealityInteractionMapping(m)).ToArray();
    }

    /// <summary>An articulated hand: keeps the latest joint poses and feeds the index finger pose.</summary>
    public class ArticulatedHandDefinition : BaseInputSourceDefinition
    {
        readonly Dictionary<TrackedHandJoint, MixedRealityPose> _joints = new Dictionary<TrackedHandJoint, MixedRealityPose>();

        public ArticulatedHandDefinition(Handedness handedness) : base(handedness) { }

        protected override MixedRealityInputActionMapping[] DefaultMappings => new[]
        {
            new MixedRealityInputActionMapping("Spatial Pointer", AxisType.SixDof, DeviceInputType.SpatialPointer),
            new MixedRealityInputActionMapping("Spatial Grip", AxisType.SixDof, DeviceInputType.SpatialGrip),
            new MixedRealityInputActionMapping("Select", AxisType.Digital, DeviceInputType.Select),
            new MixedRealityInputActionMapping("Grab", AxisType.SingleAxis, DeviceInputType.GripPress),
            new MixedRealityInputActionMapping("Index Finger Pose", AxisType.SixDof, DeviceInputType.IndexFinger),
        };

        /// <summary>The stand-in does not judge gestures: a hand always counts as pointing.</summary>
        public bool IsInPointingPose => true;

        public void UpdateHandJoints(Dictionary<TrackedHandJoint, MixedRealityPose> jointPoses)
        {
            _joints.Clear();
            foreach (var joint in jointPoses) _joints[joint.Key] = joint.Value;
        }

        public void UpdateCurrentIndexPose(MixedRealityInteractionMapping interactionMapping)
        {
            // Writes the index tip pose and raises nothing: the caller has to read Changed and
            // call RaisePoseInputChanged itself, whereas MRTK's version raises the pose event when
            // the value changed. Without an IndexTip joint the mapping keeps its previous pose.
            if (_joints.TryGetValue(TrackedHandJoint.IndexTip, out var indexTip)) interactionMapping.PoseData = indexTip;
        }
    }

    public abstract class BaseController : IMixedRealityController
    {
        protected BaseController(TrackingState trackingState = TrackingState.NotTracked, Handedness controllerHandedness = Handedness.None,
            IMixedRealityInputSource inputSource = null, MixedRealityInteractionMapping[] interactions = null, BaseInputSourceDefinition definition = null)
        {
            TrackingState = trackingState;
            ControllerHandedness = controllerHandedness;
            InputSource = inputSource;
            Interactions = interactions;
            Definition = definition;
            Enabled = true;
        }

        public bool Enabled { get; set; }
        public TrackingState TrackingState { get; protected set; }
        public Handedness ControllerHandedness { get; }
        public IMixedRealityInputSource InputSource { get; }
        public IMixedRealityControllerVisualizer Visualizer { get; protected set; }
        public bool IsPositionAvailable { get; protected set; }
        public bool IsRotationAvailable { get; protected set; }
        public MixedRealityInteractionMapping[] Interactions { get; private set; }
        public Vector3 Velocity { get; protected set; }
        public virtual bool IsInPointingPose => true;
        protected BaseInputSourceDefinition Definition { get; }

        public virtual MixedRealityInteractionMapping[] DefaultInteractions
            => Definition?.GetDefaultMappings(ControllerHandedness) ?? new MixedRealityInteractionMapping[0];

        public virtual void SetupDefaultInteractions() => AssignControllerMappings(DefaultInteractions);

        public void AssignControllerMappings(MixedRealityInteractionMapping[] mappings) => Interactions = mappings;
    }

    public abstract class BaseHand : BaseController, IMixedRealityHand
    {
        Vector3? _lastPalmPosition;

        protected BaseHand(TrackingState trackingState = TrackingState.NotTracked, Handedness controllerHandedness = Handedness.None,
            IMixedRealityInputSource inputSource = null, MixedRealityInteractionMapping[] interactions = null)
            : base(trackingState, controllerHandedness, inputSource, interactions, new ArticulatedHandDefinition(controllerHandedness)) { }

        public abstract bool TryGetJoint(TrackedHandJoint joint, out MixedRealityPose pose);

        /// <summary>Velocity from the palm's movement since the previous call.</summary>
        protected void UpdateVelocity()
        {
            // A single-frame difference: the palm's displacement since the previous call divided
            // by this frame's Time.deltaTime, so it assumes one call per frame; MRTK's averages
            // over several frames and also gives angular velocity. Example: 0.01 m of palm
            // movement with deltaTime 0.02 gives 0.5 m/s. The first call, or a zero deltaTime,
            // only records the palm; a missing palm joint leaves Velocity and the stored position
            // unchanged.
            if (!TryGetJoint(TrackedHandJoint.Palm, out var palm)) return;
            if (_lastPalmPosition.HasValue && Time.deltaTime > 0f) Velocity = (palm.Position - _lastPalmPosition.Value) / Time.deltaTime;
            _lastPalmPosition = palm.Position;
        }
    }

    public static class HandJointUtils
    {
        public static bool TryGetJointPose(TrackedHandJoint joint, Handedness handedness, out MixedRealityPose pose)
        {
            foreach (var hand in CoreServices.InputSystem.DetectedControllers.OfType<IMixedRealityHand>())
                if (hand.ControllerHandedness == handedness && hand.TryGetJoint(joint, out pose)) return true;
            pose = MixedRealityPose.ZeroIdentity;
            return false;
        }
    }

    public static class HandPoseUtils
    {
        /// <summary>1 when thumb and index tips touch (2 cm or closer), falling to 0 at 7 cm; 0 without both tips.</summary>
        public static float CalculateIndexPinch(Handedness handedness)
        {
            if (!HandJointUtils.TryGetJointPose(TrackedHandJoint.IndexTip, handedness, out var index)
                || !HandJointUtils.TryGetJointPose(TrackedHandJoint.ThumbTip, handedness, out var thumb)) return 0f;
            // Linear in distance: 4.5 cm gives 1 - (0.045 - 0.02) / 0.05 = 0.5, and 2 cm or less
            // gives 1; MRTK's version instead scales with the squared distance, so values differ
            // between the two.
            return Mathf.Clamp01(1f - (Vector3.Distance(index.Position, thumb.Position) - 0.02f) / 0.05f);
        }

        /// <summary>The point between thumb and index tips.</summary>
        public static bool GetPinchPosition(Handedness handedness, out Vector3 position)
        {
            position = Vector3.zero;
            if (!HandJointUtils.TryGetJointPose(TrackedHandJoint.IndexTip, handedness, out var index)
                || !HandJointUtils.TryGetJointPose(TrackedHandJoint.ThumbTip, handedness, out var thumb)) return false;
            position = Vector3.Lerp(index.Position, thumb.Position, 0.5f);
            return true;
        }

        public static Handedness GetHandedness(IMixedRealityPointer pointer) => pointer?.Controller?.ControllerHandedness ?? Handedness.None;
    }

    // ---- device managers ----

    public interface IMixedRealityInputDeviceManager : IMixedRealityDataProvider { }

    public abstract class BaseInputDeviceManager : BaseDataProvider<IMixedRealityInputSystem>, IMixedRealityInputDeviceManager
    {
        protected BaseInputDeviceManager(IMixedRealityInputSystem inputSystem, string name = null, uint priority = DefaultPriority, BaseMixedRealityProfile profile = null)
            : base(inputSystem, name, priority, profile) { }

        /// <summary>No pointer profile is loaded, so a controller gets no pointers.</summary>
        protected virtual IMixedRealityPointer[] RequestPointers(SupportedControllerType controllerType, Handedness controllingHand) => new IMixedRealityPointer[0];

        protected virtual void RecyclePointers(IMixedRealityInputSource inputSource) { }
    }

    public static class PointerUtils
    {
        public static PointerBehavior GazePointerBehavior { get; private set; }
        /// <summary>
        /// Only stores the value; no gaze pointer exists here for it to switch on or off, as MRTK's
        /// does.
        /// </summary>
        public static void SetGazePointerBehavior(PointerBehavior pointerBehavior) => GazePointerBehavior = pointerBehavior;
        /// <summary>
        /// Empty: the behaviour is neither stored nor applied, where MRTK turns pointers of type T
        /// on or off for the given hand.
        /// </summary>
        public static void SetPointerBehavior<T>(PointerBehavior pointerBehavior, Handedness handedness = Handedness.Any) where T : class, IMixedRealityPointer { }
    }

    // ---- input system ----

    public class MixedRealityPointerProfile : BaseMixedRealityProfile
    {
        public LayerMask[] PointingRaycastLayerMasks { get; set; } = { UnityEngine.Physics.DefaultRaycastLayers };
    }

    public class MixedRealityInputSystemProfile : BaseMixedRealityProfile
    {
        public MixedRealityPointerProfile PointerProfile { get; set; }
    }

    public interface IMixedRealityInputSystem : IMixedRealityService
    {
        MixedRealityInputSystemProfile InputSystemProfile { get; }
        HashSet<IMixedRealityController> DetectedControllers { get; }
        void RegisterHandler<T>(T handler);
        void UnregisterHandler<T>(T handler);
        IMixedRealityInputSource RequestNewGenericInputSource(string name, IMixedRealityPointer[] pointers = null, InputSourceType sourceType = InputSourceType.Other);
        void RaiseSourceDetected(IMixedRealityInputSource source, IMixedRealityController controller = null);
        void RaiseSourceLost(IMixedRealityInputSource source, IMixedRealityController controller = null);
        void RaiseSourcePoseChanged(IMixedRealityInputSource source, IMixedRealityController controller, MixedRealityPose position);
        void RaiseOnInputDown(IMixedRealityInputSource source, Handedness handedness, MixedRealityInputAction inputAction);
        void RaiseOnInputUp(IMixedRealityInputSource source, Handedness handedness, MixedRealityInputAction inputAction);
        void RaiseFloatInputChanged(IMixedRealityInputSource source, Handedness handedness, MixedRealityInputAction inputAction, float inputValue);
        void RaisePoseInputChanged(IMixedRealityInputSource source, Handedness handedness, MixedRealityInputAction inputAction, MixedRealityPose inputData);
    }

    public class MixedRealityInputSystem : BaseService, IMixedRealityInputSystem
    {
        readonly List<(Type type, object handler)> _handlers = new List<(Type, object)>();
        readonly List<IMixedRealityDataProvider> _dataProviders = new List<IMixedRealityDataProvider>();
        MixedRealityInputSystemProfile _profile;

        public MixedRealityInputSystem()
        {
            Name = "Mixed Reality Input System";
            Enable();
        }

        public MixedRealityInputSystemProfile InputSystemProfile => _profile ??= CreateProfile();
        public HashSet<IMixedRealityController> DetectedControllers { get; } = new HashSet<IMixedRealityController>();
        public IReadOnlyList<IMixedRealityDataProvider> DataProviders => _dataProviders;

        internal void AddDataProvider(IMixedRealityDataProvider provider) => _dataProviders.Add(provider);

        static MixedRealityInputSystemProfile CreateProfile()
        {
            var profile = ScriptableObject.CreateInstance<MixedRealityInputSystemProfile>();
            profile.PointerProfile = ScriptableObject.CreateInstance<MixedRealityPointerProfile>();
            return profile;
        }

        public void RegisterHandler<T>(T handler)
        {
            if (handler != null && !_handlers.Contains((typeof(T), handler))) _handlers.Add((typeof(T), handler));
        }

        public void UnregisterHandler<T>(T handler) => _handlers.Remove((typeof(T), handler));

        /// <summary>Hands the event to every handler registered for T (or for an interface deriving from T).</summary>
        void Dispatch<T>(Action<T> send) where T : class
        {
            foreach (var handler in _handlers.Where(h => typeof(T).IsAssignableFrom(h.type)).Select(h => h.handler).Distinct().ToList())
                if (handler is T target && !handler.IsNull()) send(target);
        }

        public IMixedRealityInputSource RequestNewGenericInputSource(string name, IMixedRealityPointer[] pointers = null, InputSourceType sourceType = InputSourceType.Other)
            => new BaseGenericInputSource(name, pointers, sourceType);

        public void RaiseSourceDetected(IMixedRealityInputSource source, IMixedRealityController controller = null)
        {
            if (controller != null) DetectedControllers.Add(controller);
            var data = new SourceStateEventData(source, controller);
            Dispatch<IMixedRealitySourceStateHandler>(h => h.OnSourceDetected(data));
        }

        public void RaiseSourceLost(IMixedRealityInputSource source, IMixedRealityController controller = null)
        {
            if (controller != null) DetectedControllers.Remove(controller);
            var data = new SourceStateEventData(source, controller);
            Dispatch<IMixedRealitySourceStateHandler>(h => h.OnSourceLost(data));
        }

        /// <summary>
        /// Only the MixedRealityPose overload of OnSourcePoseChanged is ever called: this system
        /// has no raise method for the tracking-state, Vector2, Vector3 or Quaternion overloads,
        /// which MRTK's input system raises.
        /// </summary>
        public void RaiseSourcePoseChanged(IMixedRealityInputSource source, IMixedRealityController controller, MixedRealityPose position)
        {
            var data = new SourcePoseEventData<MixedRealityPose>(source, controller, position);
            Dispatch<IMixedRealitySourcePoseHandler>(h => h.OnSourcePoseChanged(data));
        }

        public void RaiseOnInputDown(IMixedRealityInputSource source, Handedness handedness, MixedRealityInputAction inputAction)
        {
            var data = new InputEventData(source, handedness, inputAction);
            Dispatch<IMixedRealityInputHandler>(h => h.OnInputDown(data));
            Dispatch<IMixedRealityInputActionHandler>(h => h.OnActionStarted(data));
        }

        public void RaiseOnInputUp(IMixedRealityInputSource source, Handedness handedness, MixedRealityInputAction inputAction)
        {
            var data = new InputEventData(source, handedness, inputAction);
            Dispatch<IMixedRealityInputHandler>(h => h.OnInputUp(data));
            Dispatch<IMixedRealityInputActionHandler>(h => h.OnActionEnded(data));
        }

        public void RaiseFloatInputChanged(IMixedRealityInputSource source, Handedness handedness, MixedRealityInputAction inputAction, float inputValue)
        {
            var data = new InputEventData<float>(source, handedness, inputAction, inputValue);
            Dispatch<IMixedRealityInputHandler<float>>(h => h.OnInputChanged(data));
        }

        public void RaisePoseInputChanged(IMixedRealityInputSource source, Handedness handedness, MixedRealityInputAction inputAction, MixedRealityPose inputData)
        {
            var data = new InputEventData<MixedRealityPose>(source, handedness, inputAction, inputData);
            Dispatch<IMixedRealityInputHandler<MixedRealityPose>>(h => h.OnInputChanged(data));
        }
    }

    // ---- event data ----

    /// <summary>Base of the toolkit's input events. (In Unity it derives from EventSystems.BaseEventData.)</summary>
    public abstract class BaseInputEventData : UnityEngine.EventSystems.BaseEventData
    {
        protected BaseInputEventData(IMixedRealityInputSource inputSource, MixedRealityInputAction inputAction = default)
            : base(UnityEngine.EventSystems.EventSystem.current)
        {
            InputSource = inputSource;
            MixedRealityInputAction = inputAction;
        }

        public bool used { get; private set; }
        public void Use() => used = true;
        public IMixedRealityInputSource InputSource { get; }
        public MixedRealityInputAction MixedRealityInputAction { get; }
    }

    public class InputEventData : BaseInputEventData
    {
        public InputEventData(IMixedRealityInputSource inputSource, Handedness handedness, MixedRealityInputAction inputAction)
            : base(inputSource, inputAction) { Handedness = handedness; }

        public Handedness Handedness { get; }
    }

    public class InputEventData<T> : InputEventData
    {
        public InputEventData(IMixedRealityInputSource inputSource, Handedness handedness, MixedRealityInputAction inputAction, T data)
            : base(inputSource, handedness, inputAction) { InputData = data; }

        public T InputData { get; }
    }

    public class MixedRealityPointerEventData : InputEventData
    {
        public MixedRealityPointerEventData(IMixedRealityPointer pointer, MixedRealityInputAction inputAction, Handedness handedness = Handedness.None)
            : base(pointer?.InputSourceParent, handedness, inputAction) { Pointer = pointer; }

        public IMixedRealityPointer Pointer { get; }
    }

    public class HandTrackingInputEventData : InputEventData<Vector3>
    {
        public HandTrackingInputEventData(IMixedRealityInputSource inputSource, IMixedRealityController controller, Handedness handedness, Vector3 touchPoint)
            : base(inputSource, handedness, default, touchPoint) { Controller = controller; }

        public IMixedRealityController Controller { get; }
    }

    public class SourceStateEventData : BaseInputEventData
    {
        public SourceStateEventData(IMixedRealityInputSource inputSource, IMixedRealityController controller) : base(inputSource) { Controller = controller; }

        public IMixedRealityController Controller { get; }
    }

    public class SourcePoseEventData<T> : SourceStateEventData
    {
        public SourcePoseEventData(IMixedRealityInputSource inputSource, IMixedRealityController controller, T data) : base(inputSource, controller) { SourceData = data; }

        public T SourceData { get; }
    }

    public class FocusEventData
    {
        public FocusEventData(IMixedRealityPointer pointer, GameObject oldFocusedObject, GameObject newFocusedObject)
        {
            Pointer = pointer;
            OldFocusedObject = oldFocusedObject;
            NewFocusedObject = newFocusedObject;
        }

        public IMixedRealityPointer Pointer { get; }
        public GameObject OldFocusedObject { get; }
        public GameObject NewFocusedObject { get; }
    }

    // ---- handlers ----

    public interface IMixedRealityPointerHandler
    {
        void OnPointerDown(MixedRealityPointerEventData eventData);
        void OnPointerDragged(MixedRealityPointerEventData eventData);
        void OnPointerUp(MixedRealityPointerEventData eventData);
        void OnPointerClicked(MixedRealityPointerEventData eventData);
    }

    public interface IMixedRealityFocusHandler
    {
        void OnFocusEnter(FocusEventData eventData);
        void OnFocusExit(FocusEventData eventData);
    }

    public interface IMixedRealityFocusChangedHandler
    {
        void OnBeforeFocusChange(FocusEventData eventData);
        void OnFocusChanged(FocusEventData eventData);
    }

    public interface IMixedRealityInputHandler
    {
        void OnInputUp(InputEventData eventData);
        void OnInputDown(InputEventData eventData);
    }

    public interface IMixedRealityInputHandler<T>
    {
        void OnInputChanged(InputEventData<T> eventData);
    }

    public interface IMixedRealityInputActionHandler
    {
        void OnActionStarted(BaseInputEventData eventData);
        void OnActionEnded(BaseInputEventData eventData);
    }

    public interface IMixedRealitySourceStateHandler
    {
        void OnSourceDetected(SourceStateEventData eventData);
        void OnSourceLost(SourceStateEventData eventData);
    }

    public interface IMixedRealitySourcePoseHandler : IMixedRealitySourceStateHandler
    {
        void OnSourcePoseChanged(SourcePoseEventData<TrackingState> eventData);
        void OnSourcePoseChanged(SourcePoseEventData<Vector2> eventData);
        void OnSourcePoseChanged(SourcePoseEventData<Vector3> eventData);
        void OnSourcePoseChanged(SourcePoseEventData<Quaternion> eventData);
        void OnSourcePoseChanged(SourcePoseEventData<MixedRealityPose> eventData);
    }

    public interface IMixedRealityTouchHandler
    {
        void OnTouchStarted(HandTrackingInputEventData eventData);
        void OnTouchCompleted(HandTrackingInputEventData eventData);
        void OnTouchUpdated(HandTrackingInputEventData eventData);
    }
}
