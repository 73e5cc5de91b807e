using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for global drawings
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [Serializable]
    public class DrawingViewerSetup : ContentViewerSetup
    {
        /// <summary>
        /// Holds drawing content, including children created by MigrateDrawings.
        /// </summary>
        public DrawingViewerSetup()
        {

        }
    }
}
