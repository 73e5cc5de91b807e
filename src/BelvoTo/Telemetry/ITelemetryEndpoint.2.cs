/*
 * Declares the source side of telemetry. An endpoint is first initialized with credentials and an
 * address, and after that each request passes its raw response as a string to a callback instead
 * of returning it.
 */
using System;

namespace BelvoTo.Telemetry
{
    public interface ITelemetryEndpoint
    {
        void Initialize(string username, string password, string token, string endpoint, Action OnInitialized);
        void LoadParserRequiredData(Action<string> OnParserDataReady);
        void GetNewetsTelemetryForAll(Action<string> dataRecieved);
        void GetNewestTelemetryForSingleData(string telemetryName, Action<string> dataRecieved);
        void GetTimespanForSingleData(string telemetryName, DateTime fromTime, DateTime toTime, TimeSpan telementryFrequency, Action<string> dataRecieved);
        void GetActiveAlarms(Action<string> dataRecieved);
    }
}
