/*
 * Holds the settings UniversalXRSDKController reads: which incoming analog action to watch, which
 * action to raise in its place, and the press threshold.
 */
using Microsoft.MixedReality.Toolkit.Input;
using UnityEngine;

namespace Microsoft.MixedReality.Toolkit.XRSDK.Universal.Input
{
    [CreateAssetMenu(menuName = "Mixed Reality Toolkit/Profiles/Mixed Reality Universal XR SDK Profile", fileName = "UniversalXRSDKDeviceManagerProfile", order = 5)]
    [MixedRealityServiceProfile(typeof(UniversalXRSDKDeviceManager))]
    public class UniversalXRSDKDeviceManagerProfile : BaseMixedRealityProfile 
    {
        [Header("Controller settings")]
        public MixedRealityInputAction CurrentTriggerAction;

        /// <summary>
        /// Raised as a down when the watched value rises above TriggerThreshold, and as an up when
        /// it falls below it.
        /// </summary>
        public MixedRealityInputAction DesiredTriggerAction;

        /// <summary>
        /// The amount of pressure it takes to start a trigger press.
        /// </summary>
        public float TriggerThreshold = 0.6f;
    }
}
