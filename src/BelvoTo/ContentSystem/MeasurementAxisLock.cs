namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// The axis a measurement handle may move along.
    /// </summary>
    public enum MeasurementAxisLock
    {
        Freeform,
        Horizontal,
        Vertical
    }
}
