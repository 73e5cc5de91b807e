/*
 * Input data provider that feeds two hand controllers from a running XRHandSubsystem. Update finds
 * the subsystem lazily, creates one controller per hand on first use, publishes them through
 * static properties and refreshes both every frame. Disable raises source lost for each
 * controller, recycles its pointers and hides its visualizer. Controllers are kept in a static
 * dictionary keyed by handedness, so every manager instance shares them.
 */
using System;
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;
using UnityEngine.SubsystemsImplementation;
using UnityEngine.XR.Hands;
using Handedness = Microsoft.MixedReality.Toolkit.Utilities.Handedness;

namespace Microsoft.MixedReality.Toolkit.Providers.XRHands
{
    [MixedRealityDataProvider(
        typeof(IMixedRealityInputSystem),
        (SupportedPlatforms)(1 << 11),
        "XR Hands Device Manager",
        "",
        "MixedRealityToolkit",
        false,
        SupportedUnityXRPipelines.XRSDK)]
    public class MRTKXRHandsDeviceManager : BaseInputDeviceManager, IMixedRealityCapabilityCheck
    {
        /// <summary>
        /// The instance of the left controller in the scene.
        /// </summary>
        public static MRTKXRHandController LeftHandController { get; private set; } = null;

        /// <summary>
        /// The instance of the right controller in the scene.
        /// </summary>
        public static MRTKXRHandController RightHandController { get; private set; } = null;

        /// <summary>
        /// Static, so it outlives a single manager instance; GetOrAddController adds at most one
        /// entry per hand.
        /// </summary>
        private static readonly Dictionary<Handedness, MRTKXRHandController> _activeControllers = new Dictionary<Handedness, MRTKXRHandController>();
        private XRHandSubsystem _handSubsystem;

        /// <inheritdoc />
        public MRTKXRHandsDeviceManager(IMixedRealityInputSystem inputSystem, string name = null, uint priority = DefaultPriority, BaseMixedRealityProfile profile = null) : base(inputSystem, name, priority, profile)
        {
        }

        public virtual bool CheckCapability(MixedRealityCapability capability)
        {
            return capability == MixedRealityCapability.ArticulatedHand;
        }
        /// <inheritdoc />
        public override void Update()
        {
            if (!IsEnabled)
            {
                return;
            }

            base.Update();

            // The subsystem lookup repeats each frame until a running subsystem is found, and
            // controllers are created only after that.
            if (_handSubsystem == null)
            {
                _handSubsystem = GetHandSubsystem();
            }

            if (_handSubsystem == null)
            {
                return;
            }

            LeftHandController = GetOrAddController(Handedness.Left);
            RightHandController = GetOrAddController(Handedness.Right);

            // Both hands' data is refreshed before either UpdateController call, so each hand sees
            // the other's data for this frame.
            LeftHandController.UpdateHandData();
            RightHandController.UpdateHandData();

            LeftHandController.UpdateController(RightHandController);
            RightHandController.UpdateController(LeftHandController);
        }

        /// <inheritdoc />
        public override void Disable()
        {
            // RemoveController removes entries from _activeControllers while this loop runs, so
            // the loop iterates the result of ToReadOnlyCollection rather than the dictionary
            // itself.
            foreach (var controller in _activeControllers.ToReadOnlyCollection())
            {
                RemoveController(controller.Key);
            }

            base.Disable();
        }

        public static Vector3 GetHeadPosition()
        {
            // A point 0.1 units behind the main camera along its view direction.
            return Camera.main.transform.position - Camera.main.transform.forward * 0.1f;
        }

        /// <summary>
        /// Returns the first running hand subsystem, or null when none is running.
        /// </summary>
        private static XRHandSubsystem GetHandSubsystem()
        {
            var subsystems = new List<XRHandSubsystem>();

            SubsystemManager.GetSubsystems(subsystems);

            foreach (var subsystem in subsystems)
            {
                if (subsystem.running)
                {
                    return subsystem;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates the controller once per hand. It requests pointers and an input source, builds
        /// the controller as not tracked, binds it to the hand subsystem and links each pointer
        /// back to it, then stores it and raises source detected. Later calls return the stored
        /// instance.
        /// </summary>
        private MRTKXRHandController GetOrAddController(Handedness handedness)
        {
            if (_activeControllers.ContainsKey(handedness))
            {
                return _activeControllers[handedness];
            }

            SupportedControllerType controllerType = (SupportedControllerType)(1 << 14);
            var inputSourceType = InputSourceType.Hand;
            var pointers = RequestPointers(controllerType, handedness);
            var inputSource = Service?.RequestNewGenericInputSource($"{controllerType} Controller {handedness}", pointers, inputSourceType);

            var controller = Activator.CreateInstance(typeof(MRTKXRHandController), TrackingState.NotTracked, handedness, inputSource, null) as MRTKXRHandController;
            controller.InitializeHand(_handSubsystem);

            // If InputSource or Pointers is null, the lifted comparison is false and the loop is
            // skipped.
            for (int i = 0; i < controller.InputSource?.Pointers?.Length; i++)
            {
                controller.InputSource.Pointers[i].Controller = controller;
            }

            _activeControllers.Add(handedness, controller);
            Service?.RaiseSourceDetected(controller.InputSource, controller);

            return controller;
        }

        /// <summary>
        /// A null entry is still removed from the dictionary, just without scene cleanup.
        /// </summary>
        private void RemoveController(Handedness handedness)
        {
            if (_activeControllers.TryGetValue(handedness, out var controller))
            {
                if (controller != null)
                {
                    RemoveControllerFromScene(controller);
                }

                _activeControllers.Remove(handedness);
            }
        }

        /// <summary>
        /// Raises source lost before recycling the pointers, then deactivates the visualizer's
        /// GameObject when one exists.
        /// </summary>
        private void RemoveControllerFromScene(MRTKXRHandController controller)
        {
            Service?.RaiseSourceLost(controller.InputSource, controller);

            RecyclePointers(controller.InputSource);

            var visualizer = controller.Visualizer;

            if (!UnityObjectExtensions.IsNull(visualizer) && visualizer.GameObjectProxy != null)
            {
                visualizer.GameObjectProxy.SetActive(false);
            }
        }
    }
}
