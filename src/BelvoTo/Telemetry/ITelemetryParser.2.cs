/*
 * Declares how raw endpoint strings become Telemetry and TelemetryAlarm objects. The parser is
 * first primed with data from the endpoint, and after that each parse method delivers its result
 * through a callback rather than a return value.
 */
using System;
using System.Collections.Generic;

namespace BelvoTo.Telemetry
{
    public interface ITelemetryParser
    {
        void InitializeParser(string data, Action OnInitialized);
        void ParseNewestTelemetryForAll(string telemetry, Action<List<Telemetry>> OnTelemetryParsed);
        void ParseNewestTelemetryForSingleData(string telemetry, Action<Telemetry> OnTelemetryParsed);
        void ParseTimespanForSingleData(string telemetry, Action<List<Telemetry>> OnTelemetryParsed);
        void ParseActiveAlarms(string alarms, Action<List<TelemetryAlarm>> OnAlarmsParsed);
    }
}
