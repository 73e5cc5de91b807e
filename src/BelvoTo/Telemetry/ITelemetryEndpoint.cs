/*
 * Contract for a data source that returns raw payload strings through callbacks, leaving
 * conversion to an ITelemetryParser. In DebugTelemetryEndpoint, Initialize must complete before
 * the data methods work.
 */
using System;
using System.Net.Http;
using UnityEngine;

namespace BelvoTo.Telemetry
{
    public interface ITelemetryEndpoint
    {
        void GetNewestTelemetryForSingleData(string telemetryName, Action<string> dataRecieved);

        void GetTimespanForSingleData(string telemetryName, DateTime fromTime, DateTime toTime,
            TimeSpan telementryFrequency,
            Action<string> dataRecieved);

        void GetActiveAlarms(Action<string> dataRecieved);

        void LoadParserRequiredData(Action<string> OnParserInitialized);

        void GetNewetsTelemetryForAll(Action<string> dataRecieved);

        void Initialize(string username, string password, string token, string endpoint, Action OnInitialized);
    }
}
