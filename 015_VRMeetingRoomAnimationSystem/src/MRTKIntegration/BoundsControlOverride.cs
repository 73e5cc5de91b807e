using System;
using Microsoft.MixedReality.Toolkit.UI.BoundsControl;
using UnityEngine;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    /// <summary>
    /// BoundsControl that tells listeners each time a handle gesture has been applied to the
    /// target, between the Started and Stopped events.
    /// </summary>
    public class BoundsControlOverride : BoundsControl
    {
        /// <summary>The new local scale.</summary>
        public event Action<Vector3> OnScalingReady;

        /// <summary>The rotation axis, the pivot and the angle in degrees.</summary>
        public event Action<Vector3, Vector3, float> OnRotationReady;

        /// <summary>The translation applied.</summary>
        public event Action<Vector3> OnTranslationReady;
    }
}
