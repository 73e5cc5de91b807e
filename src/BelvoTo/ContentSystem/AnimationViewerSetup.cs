using UnityEngine;
using BelvoTo.InternalBackend;
using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for off-rig animations.
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [Serializable]
    public class AnimationViewerSetup : ContentViewerSetup
    {
        /// <summary>
        /// No extra state beyond the base, but it is listed in RestrictedJsonTypes so it can be
        /// decoded.
        /// </summary>
        public AnimationViewerSetup()
        {

        }
    }
}
