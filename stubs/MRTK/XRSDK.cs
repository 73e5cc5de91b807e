// Stand-in for Mixed Reality Toolkit 2 XR SDK and Unity input providers (Microsoft.MixedReality.Toolkit.XRSDK.Input,
// .Input.UnityInput): the device manager polls Unity XR for the devices it wants each update and makes a controller
// per device; Unity XR here lists none, so no controller appears.
using System;
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine.XR;

namespace Microsoft.MixedReality.Toolkit.XRSDK.Input
{
    using Microsoft.MixedReality.Toolkit.Input;

    public class GenericXRSDKController : BaseController
    {
        public GenericXRSDKController(TrackingState trackingState = TrackingState.NotTracked, Handedness controllerHandedness = Handedness.None,
            IMixedRealityInputSource inputSource = null, MixedRealityInteractionMapping[] interactions = null)
            : base(trackingState, controllerHandedness, inputSource, interactions) { }

        /// <summary>Reads every interaction from the device.</summary>
        public virtual void UpdateController(InputDevice inputDevice)
        {
            if (!Enabled || Interactions == null) return;
            foreach (var interaction in Interactions)
            {
                // Only Digital and SingleAxis mappings are read in this stub; MRTK's controller
                // also updates pose and dual-axis mappings, which here keep whatever values they
                // had.
                switch (interaction.AxisType)
                {
                    case AxisType.Digital: UpdateButtonData(interaction, inputDevice); break;
                    case AxisType.SingleAxis: UpdateSingleAxisData(interaction, inputDevice); break;
                }
            }
        }

        protected virtual void UpdateButtonData(MixedRealityInteractionMapping interactionMapping, InputDevice inputDevice)
        {
            var usage = interactionMapping.InputType == DeviceInputType.GripPress ? CommonUsages.gripButton : CommonUsages.triggerButton;
            if (inputDevice.TryGetFeatureValue(usage, out bool pressed)) interactionMapping.BoolData = pressed;
        }

        protected virtual void UpdateSingleAxisData(MixedRealityInteractionMapping interactionMapping, InputDevice inputDevice)
        {
            var usage = interactionMapping.InputType == DeviceInputType.Grip ? CommonUsages.grip : CommonUsages.trigger;
            if (inputDevice.TryGetFeatureValue(usage, out float value)) interactionMapping.FloatData = value;
        }
    }

    public abstract class XRSDKDeviceManager : BaseInputDeviceManager
    {
        readonly Dictionary<InputDevice, GenericXRSDKController> _activeControllers = new Dictionary<InputDevice, GenericXRSDKController>();

        protected XRSDKDeviceManager(IMixedRealityInputSystem inputSystem = null, string name = null, uint priority = DefaultPriority, BaseMixedRealityProfile profile = null)
            : base(inputSystem ?? CoreServices.InputSystem, name, priority, profile) { }

        protected virtual List<InputDeviceCharacteristics> DesiredInputCharacteristics { get; set; } = new List<InputDeviceCharacteristics>();

        public override void Update()
        {
            var devices = new List<InputDevice>();
            foreach (var characteristics in DesiredInputCharacteristics)
            {
                InputDevices.GetDevicesWithCharacteristics(characteristics, devices);
                // This stub only adds controllers: unlike MRTK, it never removes the controller of
                // a device that stops being listed, and it raises no source-lost event for it.
                foreach (var device in devices) GetOrAddController(device)?.UpdateController(device);
            }
        }

        protected virtual GenericXRSDKController GetOrAddController(InputDevice inputDevice)
        {
            if (_activeControllers.TryGetValue(inputDevice, out var existing)) return existing;

            var controllerType = GetCurrentControllerType(inputDevice);
            var handedness = (inputDevice.characteristics & InputDeviceCharacteristics.Left) != 0 ? Handedness.Left
                : (inputDevice.characteristics & InputDeviceCharacteristics.Right) != 0 ? Handedness.Right : Handedness.None;
            var source = Service?.RequestNewGenericInputSource($"{controllerType} Controller {handedness}", RequestPointers(controllerType, handedness), GetInputSourceType(controllerType));
            var controller = (GenericXRSDKController)Activator.CreateInstance(GetControllerType(controllerType), TrackingState.NotTracked, handedness, source, null);
            controller.SetupDefaultInteractions();
            _activeControllers.Add(inputDevice, controller);
            Service?.RaiseSourceDetected(source, controller);
            return controller;
        }

        protected virtual Type GetControllerType(SupportedControllerType supportedControllerType) => typeof(GenericXRSDKController);
        protected virtual InputSourceType GetInputSourceType(SupportedControllerType supportedControllerType) => InputSourceType.Controller;
        protected virtual SupportedControllerType GetCurrentControllerType(InputDevice inputDevice) => SupportedControllerType.None;
    }
}

namespace Microsoft.MixedReality.Toolkit.Input.UnityInput
{
    public static class UnityTouchDeviceManager
    {
        /// <summary>When set, touches make no controllers (none are made here either way).</summary>
        public static bool SuppressDynamicControllers { get; set; }
    }
}
