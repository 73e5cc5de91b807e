using UnityEngine;
using BelvoTo.InternalBackend;
using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for Hyperlinks.
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [Serializable]
    public class PortalViewerSetup : ContentViewerSetup
    {
        /// <summary>
        /// Created for both the Portal and ContentSpaceSave content types.
        /// </summary>
        public PortalViewerSetup()
        {

        }
    }
}
