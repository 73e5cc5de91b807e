using UnityEngine;
using BelvoTo.InternalBackend;
using BelvoTo.ContentSystem;
using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for 2d media (e.g. images).
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [Serializable]
    public class MediaViewerSetup : ContentViewerSetup
    {
        /// <summary>
        /// Stored as a size delta rather than as a scale.
        /// </summary>
        public Vector2 RectSizeDelta;
        /// <summary>
        /// Whether the media should continously face the user
        /// </summary>
        public bool LookAtUser;

        /// <summary>
        /// Whether or not to show the title when loaded
        /// </summary>
        public bool DisplayTitle = true;

    }
}
