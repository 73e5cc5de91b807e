/*
 * Turns the JSON strings produced by DebugTelemetryEndpoint back into Telemetry and TelemetryAlarm
 * objects and hands them to the given callbacks. Each method deserializes synchronously with
 * TypeNameHandling.None, so "$type" hints in the payload are ignored, and malformed JSON throws
 * from JsonConvert.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace BelvoTo.Telemetry
{
    public class DebugTelemetryParser : MonoBehaviour, ITelemetryParser
    {
        public void InitializeParser(string data, Action OnInitialized)
        {
            // Ignores data; unlike the other methods it has no null check, so a null callback
            // throws NullReferenceException.
            OnInitialized.Invoke();
        }

        public void ParseNewestTelemetryForAll(string telemetry, Action<List<Telemetry>> OnTelemetryParsed)
        {
            OnTelemetryParsed?.Invoke(JsonConvert.DeserializeObject<List<Telemetry>>(telemetry,new JsonSerializerSettings{TypeNameHandling = TypeNameHandling.None}));
        }

        public void ParseNewestTelemetryForSingleData(string telemetry, Action<Telemetry> OnTelemetryParsed)
        {
            // Expects a single JSON object, matching GetNewestTelemetryForSingleData, not an
            // array.
            OnTelemetryParsed?.Invoke(JsonConvert.DeserializeObject<Telemetry>(telemetry,new JsonSerializerSettings{TypeNameHandling = TypeNameHandling.None}));
        }

        public void ParseTimespanForSingleData(string telemetry, Action<List<Telemetry>> OnTelemetryParsed)
        {
            OnTelemetryParsed?.Invoke(JsonConvert.DeserializeObject<List<Telemetry>>(telemetry,new JsonSerializerSettings{TypeNameHandling = TypeNameHandling.None}));
        }

        public void ParseActiveAlarms(string alarms, Action<List<TelemetryAlarm>> OnAlarmsParsed)
        {
            OnAlarmsParsed?.Invoke(JsonConvert.DeserializeObject<List<TelemetryAlarm>>(alarms,new JsonSerializerSettings{TypeNameHandling = TypeNameHandling.None}));
        }
    }

}
