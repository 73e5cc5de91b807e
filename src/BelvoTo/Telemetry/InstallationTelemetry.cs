/*
 * Groups per-device TelemetrySpan histories, keyed by string, with the current alarm list; the
 * constructor makes both collections empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace BelvoTo.Telemetry
{
    [Serializable]
    public class InstallationTelemetry
    {
        public Dictionary<string, TelemetrySpan> AllTelemetry;
        public List<TelemetryAlarm> ActiveAlarms;

        public InstallationTelemetry()
        {
            AllTelemetry = new Dictionary<string, TelemetrySpan>();
            ActiveAlarms = new List<TelemetryAlarm>();
        }
    }
}
