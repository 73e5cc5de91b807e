/*
 * Declares two ways to obtain a HandPoseConfiguration, one chosen for a given MRTK pointer and one
 * with no argument, plus a serializable pairing of an input action with a hand pose.
 */
using Microsoft.MixedReality.Toolkit.Input;
using Synergy.Common.Multiplayer.Avatars;
using UnityEngine;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    public interface MRTK_IObjectHandPoseConfiguration
    {
        HandPoseConfiguration GetConfiguration(IMixedRealityPointer pointer);
    }
    public interface MRTK_IPointerHandPoseConfiguration
    {
        HandPoseConfiguration GetConfiguration();
    }

    [System.Serializable]
    public struct PointerDownHandPoseConfiguration
    {
        public MixedRealityInputAction mixedRealityInputAction;

        public HandPose pointerDownHandPose;
    }
}
