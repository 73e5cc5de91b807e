// Stand-in for Unity XR (UnityEngine.XR, UnityEngine.XR.Management, UnityEngine.SubsystemsImplementation and the
// engine's SubsystemManager): no headset is attached, so no device, display or subsystem is ever found, features
// read as absent and XR rendering is off. The XR loader reports its initialization done at once. Also the engine
// members only the XR code calls (Pose.up, a Physics.SphereCastAll overload that hits nothing).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public interface ISubsystem
    {
        bool running { get; }
    }

    public static class SubsystemManager
    {
        public static void GetSubsystems<T>(List<T> subsystems) where T : ISubsystem => subsystems.Clear();
        public static void GetInstances<T>(List<T> subsystems) where T : ISubsystem => subsystems.Clear();
    }

    public partial struct Pose
    {
        public Vector3 up => rotation * Vector3.up;
    }

    public static partial class Physics
    {
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask) => new RaycastHit[0];
    }
}

namespace UnityEngine.SubsystemsImplementation
{
    public abstract class SubsystemWithProvider : ISubsystem
    {
        public bool running { get; protected set; }
    }
}

namespace UnityEngine.XR
{
    public enum XRNode
    {
        LeftHand = 4, RightHand = 5
    }

    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0, HeadMounted = 1, HeldInHand = 4, HandTracking = 8, Controller = 64, Left = 256, Right = 512
    }

    public struct InputFeatureUsage<T>
    {
        public string name { get; }
        public InputFeatureUsage(string usageName) { name = usageName; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static readonly InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static readonly InputFeatureUsage<bool> userPresence = new InputFeatureUsage<bool>("UserPresence");
        public static readonly InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static readonly InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static readonly InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
    }

    public struct HapticCapabilities
    {
        public bool supportsImpulse { get; internal set; }
    }

    /// <summary>A device handle; the default handle is the only one there is, and it is not valid.</summary>
    public struct InputDevice
    {
        public bool isValid => false;
        public string name => null;
        public InputDeviceCharacteristics characteristics => InputDeviceCharacteristics.None;

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) { value = false; return false; }
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) { value = 0f; return false; }
        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value) { value = Quaternion.identity; return false; }
        public bool TryGetHapticCapabilities(out HapticCapabilities capabilities) { capabilities = default; return false; }
        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f) => false;
    }

    public static class InputDevices
    {
        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices) => inputDevices.Clear();
        public static InputDevice GetDeviceAtXRNode(XRNode node) => default;
    }

    public static class XRSettings
    {
        public static bool enabled { get; set; }
        public static int eyeTextureWidth => 0;
        public static int eyeTextureHeight => 0;
    }

    public class XRDisplaySubsystem : SubsystemsImplementation.SubsystemWithProvider { }
    public class XRMeshSubsystem : SubsystemsImplementation.SubsystemWithProvider { }
}

namespace UnityEngine.XR.Management
{
    public class XRManagerSettings : ScriptableObject
    {
        public bool isInitializationComplete { get; private set; }

        public IEnumerator InitializeLoader()
        {
            isInitializationComplete = true;
            yield break;
        }

        public void DeinitializeLoader() => isInitializationComplete = false;
    }

    public class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings _instance;
        /// <summary>
        /// This property is never null here, because the first read creates settings with a fresh
        /// manager. In XR Management, Instance is the project's settings asset and can be null when
        /// none is loaded.
        /// </summary>
        public static XRGeneralSettings Instance => _instance ??= CreateGeneralSettings();
        public XRManagerSettings Manager { get; set; }

        static XRGeneralSettings CreateGeneralSettings()
        {
            var settings = CreateInstance<XRGeneralSettings>();
            settings.Manager = CreateInstance<XRManagerSettings>();
            return settings;
        }
    }
}
