/*
 * Reports hand-held controllers found by the Mixed Reality Toolkit input system to the shared
 * device manager base, and sends haptic pulses to hand-held XR devices. Awake asks the state
 * manager for the platform state. Start sets the gaze pointer behaviour and waits for the input
 * system before registering for source detected and lost events, and OnDestroy drops both the
 * subscriptions and that registration. Each detected controller is mapped to a left or right
 * device type and a transform, then set up and announced; a lost one is announced and then
 * removed. Rumble requests are turned into a handedness and matched against each device's hand
 * characteristics.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR;
using BelvoTo.XRCore;
using Synergy.StateManager;
using Synergy.SynergyAppState;


namespace VRMeetingRoom.MRTKIntegration
{
    /// <summary>
    /// MRTK implementation of BaseXRDeviceManager, it provides the same base implementation as BaseXRDeviceManager but with the usage of using IMixedRealitySourceStateHandler
    /// </summary>
    public class MRTKDeviceManager : BaseXRDeviceManager, IMixedRealitySourceStateHandler
    {
        /// <summary>
        /// When false, the gaze pointer is switched fully off at Start instead of being left at its
        /// default behaviour.
        /// </summary>
        [SerializeField] private bool _setGazePointerActive;

        /// <summary>
        /// When true, every controller is registered with this object's own transform instead of a
        /// model or the assigned hand transforms.
        /// </summary>
        [SerializeField] private bool _dontUseAnyControllerModels = false;
        /// <summary>
        /// An assigned hand transform takes precedence over the controller visualizer's proxy
        /// object.
        /// </summary>
        [SerializeField] private Transform _leftControllerTransform;
        [SerializeField] private Transform _rightControllerTransform;
        public Transform LeftControllerTransform => _leftControllerTransform;
        public Transform RightControllerTransform => _rightControllerTransform;
        /// <summary>
        /// Stays null until the state manager delivers the singleton; the iOS checks treat null as
        /// not iOS, so source events that arrive earlier are still handled.
        /// </summary>
        private PlatformState _platformState;
        
        protected override void Awake() {
            base.Awake();
            // The callback runs once the singleton exists, which may be later than Awake.
            SynergyStateManager.WaitForSingleton<PlatformState>(this, () => {
                _platformState = SynergyStateManager.GetSingleton<PlatformState>(false);
            });
        }

        protected override void Start()
        {
            base.Start();
            PointerUtils.SetGazePointerBehavior(_setGazePointerActive ? 
                PointerBehavior.Default :
                PointerBehavior.AlwaysOff);
            StartCoroutine(RegisterThisMixedRealityHandler());
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            SynergyStateManager.ClearAllSubscriptions(this);
            UnregisterThisMixedRealityHandler();
        }

        private IEnumerator RegisterThisMixedRealityHandler()
        {
            // Polls once per frame until the toolkit input system exists; if this component is
            // destroyed first, Unity stops the coroutine and no registration happens.
            while (CoreServices.InputSystem == null)
                yield return null;
            CoreServices.InputSystem.RegisterHandler<IMixedRealitySourceStateHandler>(this);
        }

        private void UnregisterThisMixedRealityHandler()
        {
            // Skips unregistering when no input system exists, as when registration never
            // completed.
            if (CoreServices.InputSystem != null)
            {
                CoreServices.InputSystem.UnregisterHandler<IMixedRealitySourceStateHandler>(this);
            }
        }

        #region IMixedRealitySourceStateHandler Implementation

        public void OnSourceDetected(SourceStateEventData eventData)
        {
            // Controller events are ignored entirely on iOS.
            if (_platformState != null && _platformState.IsIOS)
            {
                return;
            }

            // Sources that carry no controller are ignored.
            if (eventData.Controller == null)
            {
                return;
            }
            
            // Any handedness other than Left, including None or Both, is treated as the right
            // controller; OnSourceLost uses the same mapping.
            var deviceType = eventData.Controller.ControllerHandedness == Handedness.Left ? XRDeviceType.ControllerLeft : XRDeviceType.ControllerRight;
            
            Transform deviceTransform;

            if (_dontUseAnyControllerModels)
            {
                deviceTransform = this.transform;
            }
            else
            {
                // Null when the controller has no visualizer or proxy, in which case the device is
                // not set up below unless a hand transform is assigned.
                var controller = eventData?.Controller?.Visualizer?.GameObjectProxy?.transform;
                switch (deviceType)
                {
                    case XRDeviceType.ControllerLeft:
                        deviceTransform = _leftControllerTransform != null ? _leftControllerTransform : controller;
                        break;
                    case XRDeviceType.ControllerRight:
                        deviceTransform = _rightControllerTransform != null ? _rightControllerTransform : controller;
                        break;
                    default:
                        deviceTransform = eventData.Controller.Visualizer.GameObjectProxy.transform;
                        break;
                }
            }
            
            // Setup and the appeared event happen only when a transform was found.
            if (deviceTransform != null)
            {
                SetupDevice(deviceTransform, deviceType);
                RaiseDeviceAppeared(deviceTransform, deviceType);
            }
        }

        public void OnSourceLost(SourceStateEventData eventData)
        {
            if (_platformState != null && _platformState.IsIOS)
            {
                return;
            }

            if (eventData.Controller == null)
            {
                return;
            }
            
            var deviceType = eventData.Controller.ControllerHandedness == Handedness.Left ? XRDeviceType.ControllerLeft : XRDeviceType.ControllerRight;
            
            // The reverse of detection: the device is announced as gone first, then removed from
            // the base manager.
            RaiseDeviceDisappeared(deviceType);
            RemoveDevice(deviceType);
        }
        #endregion
        
        
        public override void ActivateControllerRumble(float duration, float amplitude, bool leftHand, bool rightHand)
        {
            // Nothing rumbles when neither hand is requested.
            if (!leftHand && !rightHand)
            {
                return;
            }
            // Both flags give Both, otherwise the single requested hand.
            ActivateControllerRumble(duration, amplitude, leftHand && rightHand ? Handedness.Both : leftHand ? Handedness.Left : Handedness.Right);
        }
        
        public void ActivateControllerRumble(float duration, float amplitude, Handedness handedness)
        {
            // Queries Unity XR directly for every device flagged as held in hand, independent of
            // the toolkit controllers handled above.
            List<InputDevice> inputDevices = new List<InputDevice>();
            InputDevices.GetDevicesWithCharacteristics(
                InputDeviceCharacteristics.HeldInHand, inputDevices);
            
            foreach (InputDevice device in inputDevices)
            {
                // Together with the next check: Both passes every device, a Left request skips
                // devices flagged Right, a Right request skips devices flagged Left, and devices
                // with neither hand flag pass either request. Trace: a Left request on a Right
                // device passes here via handedness == Left, then fails the next check because the
                // device has the Right flag and the request is neither Right nor Both.
                if (handedness == Handedness.Both || (device.characteristics & InputDeviceCharacteristics.Left) == 0 || handedness == Handedness.Left)
                {
                    if (handedness == Handedness.Both || (device.characteristics & InputDeviceCharacteristics.Right) == 0 || handedness == Handedness.Right)
                    {
                        // Only devices that report impulse support get a pulse.
                        if (device.TryGetHapticCapabilities(out HapticCapabilities capabilities) &&
                            capabilities.supportsImpulse)
                        {
                            // Sends on channel 0 with the amplitude as given and the duration in
                            // seconds.
                            device.SendHapticImpulse(0, amplitude, duration);
                        }
                    }
                }
            }
        }
    }
}
