using System;
using System.Collections.Generic;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// What a measurement handle's file carries in its custom metadata: the handles it measures
    /// to and the axis the measurement follows.
    /// </summary>
    [Serializable]
    public class MeasurementLinks
    {
        public List<string> LinkedMeasurementHandles = new List<string>();
        public MeasurementAxisLock AxisLock;
    }
}
