/*
 * Keeps one device's readings sorted oldest first, re-sorting the whole list after every add,
 * alongside a list of DateTimeSpan ranges that this class never updates itself.
 */
using System;
using System.Collections.Generic;

namespace BelvoTo.Telemetry
{
    [Serializable]
    public class TelemetrySpan
    {
        public string DeviceName;
        public string Unit;
        public List<DateTimeSpan> AvailableDateSpans = new List<DateTimeSpan>();
        private List<Telemetry> _telemetry;

        public TelemetrySpan()
        {
            _telemetry = new List<Telemetry>();
        }

        public List<Telemetry> GetTelemetry()
        {
            // Returns the internal list itself, so callers that add to it bypass the sorting.
            return _telemetry;
        }

        public void AddTelemetry(Telemetry telemetry)
        {
            _telemetry.Add(telemetry);
            _telemetry.Sort((x, y) => DateTime.Compare(x.UtcTimeStamp, y.UtcTimeStamp));
        }

        public void AddTelemetry(List<Telemetry> telemetry)
        {
            _telemetry.AddRange(telemetry);
            _telemetry.Sort((x, y) => DateTime.Compare(x.UtcTimeStamp, y.UtcTimeStamp));
        }
    }
}
