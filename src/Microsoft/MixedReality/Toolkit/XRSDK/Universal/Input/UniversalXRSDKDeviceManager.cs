/*
 * Registers an XR SDK input data provider for Windows and Android that handles head-mounted,
 * controller and hand-tracking devices, representing each one as a UniversalXRSDKController
 * regardless of the device's kind.
 */
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using Microsoft.MixedReality.Toolkit.XRSDK.Input;
using System;
using System.Collections.Generic;
using UnityEngine.XR;

namespace Microsoft.MixedReality.Toolkit.XRSDK.Universal.Input
{
    [MixedRealityDataProvider(
        typeof(IMixedRealityInputSystem),
        supportedPlatforms: SupportedPlatforms.WindowsStandalone | SupportedPlatforms.WindowsEditor | SupportedPlatforms.Android,
        "Universal XR SDK Device Manager",
        "UniversalXRSDK/Profiles/DefaultUniversalXRSDKDeviceManagerProfile.asset",
        "MixedRealityToolkit.Providers",
        true,
        SupportedUnityXRPipelines.XRSDK)]
    public class UniversalXRSDKDeviceManager : XRSDKDeviceManager
    {
        /// <summary>
        /// The three characteristic sets this manager requests from the base device manager.
        /// </summary>
        protected override List<InputDeviceCharacteristics> DesiredInputCharacteristics { get; set; } = 
            new List<InputDeviceCharacteristics>()
            {
                InputDeviceCharacteristics.HeadMounted,
                InputDeviceCharacteristics.Controller,
                InputDeviceCharacteristics.HandTracking
            };

        /// <summary>
        /// Once the base returns the controller, turns off its toolkit gizmo proxy if it is a
        /// UniversalXRSDKController.
        /// </summary>
        protected override GenericXRSDKController GetOrAddController(InputDevice inputDevice)
        {
            var controller = base.GetOrAddController(inputDevice);

            if (controller is UniversalXRSDKController universalController)
            {
                universalController.UseMRTKControllerGizmos = false;
            }

            return controller;
        }

        /// <inheritdoc />
        protected override Type GetControllerType(SupportedControllerType supportedControllerType) => 
            typeof(UniversalXRSDKController);

        /// <inheritdoc />
        protected override InputSourceType GetInputSourceType(SupportedControllerType supportedControllerType) => 
            InputSourceType.Controller;

        /// <summary>
        /// Every device is reported as the same generic type, so the type lookups above ignore
        /// their argument.
        /// </summary>
        protected override SupportedControllerType GetCurrentControllerType(InputDevice inputDevice) => SupportedControllerType.GenericUniversalControllerUsingHands;

        
        /// <inheritdoc />
        public override void Update()
        {
            // Skips the base update entirely while the provider is disabled.
            if (!IsEnabled) { return; }

            base.Update();
        }
    }
}
