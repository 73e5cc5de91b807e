// Stand-in for Mixed Reality Toolkit 2 (Microsoft.MixedReality.Toolkit, .Utilities): the service model (services,
// data providers, profiles, registration attributes), CoreServices with a plain input system, and the shared value
// types (Handedness, MixedRealityPose, TrackedHandJoint, ...). A data provider created for the input system is
// registered with it, so CoreServices finds it; nothing drives services by itself.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;

namespace Microsoft.MixedReality.Toolkit
{
    public interface IMixedRealityService
    {
        string Name { get; }
        uint Priority { get; }
        BaseMixedRealityProfile ConfigurationProfile { get; }
        void Enable();
        void Update();
        void Disable();
    }

    public interface IMixedRealityDataProvider : IMixedRealityService { }

    public enum MixedRealityCapability
    {
        ArticulatedHand
    }

    public interface IMixedRealityCapabilityCheck
    {
        bool CheckCapability(MixedRealityCapability capability);
    }

    public class BaseMixedRealityProfile : ScriptableObject { }

    public abstract class BaseService : IMixedRealityService
    {
        public const uint DefaultPriority = 10;

        public virtual string Name { get; protected set; }
        public virtual uint Priority { get; protected set; } = DefaultPriority;
        public virtual BaseMixedRealityProfile ConfigurationProfile { get; protected set; }
        public bool IsEnabled { get; private set; }

        public virtual void Enable() => IsEnabled = true;
        public virtual void Update() { }
        public virtual void Disable() => IsEnabled = false;
    }

    public abstract class BaseDataProvider<T> : BaseService, IMixedRealityDataProvider where T : IMixedRealityService
    {
        protected BaseDataProvider(T service, string name = null, uint priority = DefaultPriority, BaseMixedRealityProfile profile = null)
        {
            Service = service;
            Name = name;
            Priority = priority;
            ConfigurationProfile = profile;
            (service as MixedRealityInputSystem)?.AddDataProvider(this);
        }

        protected T Service { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MixedRealityDataProviderAttribute : Attribute
    {
        /// <summary>
        /// profilePath, packageFolder, requiresProfile and supportedUnityXRPipelines are accepted
        /// but not kept, unlike MRTK's attribute, which exposes them.
        /// </summary>
        public MixedRealityDataProviderAttribute(Type serviceInterfaceType, SupportedPlatforms supportedPlatforms, string name = "",
            string profilePath = "", string packageFolder = "MixedRealityToolkit", bool requiresProfile = false,
            SupportedUnityXRPipelines supportedUnityXRPipelines = SupportedUnityXRPipelines.XRSDK)
        {
            ServiceInterfaceType = serviceInterfaceType;
            SupportedPlatforms = supportedPlatforms;
            Name = name;
        }

        public Type ServiceInterfaceType { get; }
        public SupportedPlatforms SupportedPlatforms { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MixedRealityServiceProfileAttribute : Attribute
    {
        public MixedRealityServiceProfileAttribute(Type requiredType) { RequiredTypes = new[] { requiredType }; }
        public Type[] RequiredTypes { get; }
    }

    public static class CoreServices
    {
        static MixedRealityInputSystem _inputSystem;

        /// <summary>
        /// Created on first read and kept from then on, so it is never null; MRTK's returns the
        /// service registered with the toolkit instance and can be null when none is configured.
        /// </summary>
        public static IMixedRealityInputSystem InputSystem => _inputSystem ??= new MixedRealityInputSystem();

        /// <summary>
        /// Searches only the instance that InputSystem created, so it gives default until
        /// InputSystem has been read, and a provider built against some other
        /// MixedRealityInputSystem is never found.
        /// </summary>
        public static T GetInputSystemDataProvider<T>() where T : IMixedRealityDataProvider
            => _inputSystem == null ? default : _inputSystem.DataProviders.OfType<T>().FirstOrDefault();
    }

    public static class UnityObjectExtensions
    {
        /// <summary>True for a null reference and for a destroyed Unity object.</summary>
        public static bool IsNull(this object obj) => obj == null || (obj is UnityEngine.Object o && o == null);
    }

    public static class GameObjectExtensions
    {
        /// <summary>The object's component of type T, added first if it has none.</summary>
        public static T EnsureComponent<T>(this GameObject gameObject) where T : Component
            => gameObject.TryGetComponent<T>(out var component) ? component : gameObject.AddComponent<T>();
    }

    public static class EventSystemExtensions
    {
        /// <summary>A UI raycast through the event system's raycasters: nothing is hit here.</summary>
        public static UnityEngine.EventSystems.RaycastResult Raycast(this UnityEngine.EventSystems.EventSystem eventSystem,
            UnityEngine.EventSystems.PointerEventData eventData, LayerMask[] layerMasks, IComparer<UnityEngine.EventSystems.RaycastResult> comparer = null) => default;
    }

    public static class CollectionsExtensions
    {
        public static ReadOnlyCollection<KeyValuePair<TKey, TValue>> ToReadOnlyCollection<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
            => dictionary.ToList().AsReadOnly();
    }
}

namespace Microsoft.MixedReality.Toolkit.Utilities
{
    [Flags]
    public enum Handedness : byte
    {
        None = 0, Left = 1, Right = 2, Both = Left | Right, Other = 4, Any = Other | Left | Right
    }

    [Flags]
    public enum SupportedPlatforms
    {
        WindowsStandalone = 1, WindowsEditor = 16, Android = 32
    }

    [Flags]
    public enum SupportedUnityXRPipelines
    {
        XRSDK = 2
    }

    public enum AxisType
    {
        None, Digital, SingleAxis, SixDof
    }

    public enum TrackedHandJoint
    {
        None, Wrist, Palm,
        ThumbMetacarpalJoint, ThumbProximalJoint, ThumbDistalJoint, ThumbTip,
        IndexMetacarpal, IndexKnuckle, IndexMiddleJoint, IndexDistalJoint, IndexTip,
        MiddleMetacarpal, MiddleKnuckle, MiddleMiddleJoint, MiddleDistalJoint, MiddleTip,
        RingMetacarpal, RingKnuckle, RingMiddleJoint, RingDistalJoint, RingTip,
        PinkyMetacarpal, PinkyKnuckle, PinkyMiddleJoint, PinkyDistalJoint, PinkyTip
    }

    [Serializable]
    public struct MixedRealityPose : IEquatable<MixedRealityPose>
    {
        [SerializeField] Vector3 position;
        [SerializeField] Quaternion rotation;

        public MixedRealityPose(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public static MixedRealityPose ZeroIdentity { get; } = new MixedRealityPose(Vector3.zero, Quaternion.identity);

        public Vector3 Position { get => position; set => position = value; }
        public Quaternion Rotation { get => rotation; set => rotation = value; }
        public Vector3 Forward => rotation * Vector3.forward;
        public Vector3 Up => rotation * Vector3.up;
        public Vector3 Right => rotation * Vector3.right;

        public bool Equals(MixedRealityPose other) => position == other.position && rotation.Equals(other.rotation);
        public override bool Equals(object obj) => obj is MixedRealityPose other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(position, rotation);
        public static bool operator ==(MixedRealityPose left, MixedRealityPose right) => left.Equals(right);
        public static bool operator !=(MixedRealityPose left, MixedRealityPose right) => !left.Equals(right);
        public override string ToString() => $"{position} | {rotation}";
    }
}
