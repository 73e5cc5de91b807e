/*
 * Makes a generic XR SDK controller raise toolkit input events from trigger and grip readings, and
 * turns one analog axis into a separate press and release. UpdateSingleAxisData first reads the
 * button features and raises a down or up event on change. It then reads the analog value and
 * raises a float change. When the configured device manager and its profile can be found, it
 * compares that value with a threshold to raise the profile's replacement action. Held state is
 * kept per hand, so down and up events alternate, and a property lets the device manager hide the
 * toolkit's own controller visual.
 */
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using Microsoft.MixedReality.Toolkit.XRSDK.Input;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine.XR;

namespace Microsoft.MixedReality.Toolkit.XRSDK.Universal.Input
{
    public class UniversalXRSDKController : GenericXRSDKController
    {
        /// <summary>
        /// Cached by CheckForUniversalXrSdkDeviceManager; both this and the profile must be set
        /// before any threshold events are raised.
        /// </summary>
        private UniversalXRSDKDeviceManager _deviceManager;
        private UniversalXRSDKDeviceManagerProfile _managerProfile;
        /// <summary>
        /// Whether the replacement action is currently held for each hand; a hand with no entry
        /// counts as not held.
        /// </summary>
        private Dictionary<Handedness, bool> _isPointerDownForHand = new Dictionary<Handedness, bool>();

        #region Performance Markers

        private static readonly ProfilerMarker UpdateButtonDataPerfMarker = new ProfilerMarker("[MRTK] UniversalXRSDKController.UpdateButtonData");
        private static readonly ProfilerMarker UpdateSingleAxisDataPerfMarker = new ProfilerMarker("[MRTK] UniversalXRSDKController.UpdateSingleAxisData");

        #endregion Performance Markers

        /// <inheritdoc />
        protected override void UpdateButtonData(MixedRealityInteractionMapping interactionMapping, InputDevice inputDevice)
        {
            // Only wraps the base behavior in a profiler sample.
            using (UpdateButtonDataPerfMarker.Auto())
            {
                base.UpdateButtonData(interactionMapping, inputDevice);
            }
        }

        /// <inheritdoc />
        protected override void UpdateSingleAxisData(MixedRealityInteractionMapping interactionMapping, InputDevice inputDevice)
        {
            using (UpdateSingleAxisDataPerfMarker.Auto())
            {
                // Button-style mappings take their value from the boolean trigger or grip feature;
                // if the device lacks the feature, BoolData keeps its previous value.
                switch (interactionMapping.InputType)
                {
                    case DeviceInputType.TriggerPress:
                        if (inputDevice.TryGetFeatureValue(CommonUsages.triggerButton, out bool triggerPressed))
                        {
                            interactionMapping.BoolData = triggerPressed;
                        }
                        break;
                    case DeviceInputType.GripPress:
                        if (inputDevice.TryGetFeatureValue(CommonUsages.gripButton, out bool gripPressed))
                        {
                            interactionMapping.BoolData = gripPressed;
                        }
                        break;
                }

                // Runs for every mapping that reports a change at this point, before the analog
                // switch below, so a changed digital mapping yields one down or up event.
                if (interactionMapping.Changed)
                {
                    if (interactionMapping.BoolData)
                    {
                        CoreServices.InputSystem?.RaiseOnInputDown(InputSource, ControllerHandedness, interactionMapping.MixedRealityInputAction);
                    }
                    else
                    {
                        CoreServices.InputSystem?.RaiseOnInputUp(InputSource, ControllerHandedness, interactionMapping.MixedRealityInputAction);
                    }
                }

                switch (interactionMapping.InputType)
                {
                    case DeviceInputType.Trigger:
                        {
                            if (inputDevice.TryGetFeatureValue(CommonUsages.trigger, out float triggerValue))
                            {
                                interactionMapping.FloatData = triggerValue;
                            }
                            break;
                        }
                    case DeviceInputType.Grip:
                        {
                            if (inputDevice.TryGetFeatureValue(CommonUsages.grip, out float gripValue))
                            {
                                interactionMapping.FloatData = gripValue;
                            }
                            break;
                        }
                    // Any mapping other than the analog trigger or grip stops here, so the
                    // threshold logic below only ever sees float data.
                    default: return;
                }

                if (interactionMapping.Changed)
                {
                    CoreServices.InputSystem?.RaiseFloatInputChanged(InputSource, ControllerHandedness, interactionMapping.MixedRealityInputAction, interactionMapping.FloatData);

                    // Without the device manager and its profile there is no threshold or action
                    // to compare against, so only the float event is sent.
                    if (!CheckForUniversalXrSdkDeviceManager()) { return; }

                    _isPointerDownForHand.TryGetValue(ControllerHandedness, out bool pointerDown);

                    // Only the mapping whose action matches the profile's CurrentTriggerAction
                    // drives the replacement press.
                    if (interactionMapping.MixedRealityInputAction == _managerProfile.CurrentTriggerAction)
                    {
                        // Both comparisons are strict. With a threshold of 0.6, a value of 0.7
                        // presses, a following 0.6 changes nothing, and 0.5 releases. The
                        // pointerDown check stops repeated down events while the value stays high.
                        if (interactionMapping.FloatData > _managerProfile.TriggerThreshold
                            && !pointerDown)
                        {
                            _isPointerDownForHand[ControllerHandedness] = true;
                            CoreServices.InputSystem?.RaiseOnInputDown(InputSource, ControllerHandedness, _managerProfile.DesiredTriggerAction);
                        }
                        else if (interactionMapping.FloatData < _managerProfile.TriggerThreshold
                                 && pointerDown)
                        {
                            _isPointerDownForHand[ControllerHandedness] = false;
                            CoreServices.InputSystem?.RaiseOnInputUp(InputSource, ControllerHandedness, _managerProfile.DesiredTriggerAction);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at once when both are cached. Otherwise it looks up the input system's
        /// device manager and caches it if it is this type, then caches its profile if that has the
        /// right type, logging an error for whichever is missing. A failed lookup is repeated, and
        /// logged again, on every later call.
        /// </summary>
        private bool CheckForUniversalXrSdkDeviceManager()
        {
            if (_deviceManager != null && _managerProfile != null) { return true; }

            if (CoreServices.GetInputSystemDataProvider<IMixedRealityInputDeviceManager>() is UniversalXRSDKDeviceManager deviceManager)
            {
                _deviceManager = deviceManager;
                UniversalXRSDKDeviceManagerProfile universalXrSdkDeviceManagerProfile = _deviceManager.ConfigurationProfile as UniversalXRSDKDeviceManagerProfile;
                if (universalXrSdkDeviceManagerProfile != null)
                {
                    _managerProfile = universalXrSdkDeviceManagerProfile;
                }
                else
                {
                    UnityEngine.Debug.LogError("Unable to find UniversalXRSDKDeviceManagerProfile.");
                }
            }
            else
            {
                UnityEngine.Debug.LogError("Unable to find UniversalXRSDKDeviceManager. Only use UniversalXRSDKController with said device manager!");
            }

            return _deviceManager != null && _managerProfile != null;
        }

        /// <summary>
        /// Reads true only when a visualizer with an active proxy object exists; setting it shows
        /// or hides that proxy and does nothing when either is absent.
        /// </summary>
        internal bool UseMRTKControllerGizmos
        {
            get => Visualizer != null && Visualizer.GameObjectProxy != null && Visualizer.GameObjectProxy.activeSelf;
            set
            {
                if (Visualizer != null && Visualizer.GameObjectProxy)
                {
                    Visualizer.GameObjectProxy.SetActive(value);
                }
            }
        }
    }
}
