namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for <see cref="MeasurementViewer"/>.
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [System.Serializable]
    public class MeasurementViewerSetup : GenericJsonSetup
    {
        /// <summary>
        /// Whether to display the instructions when the measurement was saved
        /// </summary>
        public bool DisplayInstructions;
    }
}
