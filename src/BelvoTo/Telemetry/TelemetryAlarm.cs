/*
 * Plain alarm record; DebugTelemetryEndpoint sets InstallationTimeStamp from local time and
 * ServerTimeStamp from UTC, and never sets Text2.
 */
using System;

namespace BelvoTo.Telemetry
{
    [Serializable]
    public class TelemetryAlarm
    {
        public string SourceName;
        public string ConditionName;

        public string Infotext;

        public int Severity;

        public DateTime InstallationTimeStamp;

        public DateTime ServerTimeStamp;

        public string State;

        public string Text1;
        public string Text2;
    }
}
