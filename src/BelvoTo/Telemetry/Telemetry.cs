/*
 * One reading of a device; LocalTimeTimeStamp is computed from UtcTimeStamp on each access, not
 * stored.
 */
using System;

namespace BelvoTo.Telemetry
{
    public class Telemetry
    {
        public string DeviceName;
        public DateTime UtcTimeStamp;
        public DateTime LocalTimeTimeStamp { get { return UtcTimeStamp.ToLocalTime(); } }
        public float Value;
        public string Unit;
    }
}
