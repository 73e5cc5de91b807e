using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for IoT
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [Serializable]
    public class IoTViewerSetup : ContentViewerSetup
    {
        /// <summary>
        /// Created for the IotDashboard content type. It adds no fields.
        /// </summary>
        public IoTViewerSetup()
        {

        }
    }
}
