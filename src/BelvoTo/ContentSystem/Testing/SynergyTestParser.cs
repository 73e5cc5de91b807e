/*
 * Turns the endpoint's response bodies into Telemetry objects. A body is a JSON list of records
 * whose payload field is itself a JSON string mapping keys to numeric strings. Each key becomes
 * one Telemetry named deviceId-key, with the record's UTC time and an empty unit. The single-data
 * methods expect the 'key¤body' string the endpoint builds and keep only entries whose key equals
 * the part before '¤'.
 */
using System;
using System.Collections.Generic;
using BelvoTo.Telemetry;
using BelvoTo.UnityUtil;
using UnityEngine;
using System.Linq;
using System.Globalization;

namespace BelvoTo.ContentSystem.Testing
{
    public class SynergyTestParser : MonoBehaviour, ITelemetryParser
    {

        /// <summary>
        /// One record of a response list; payload holds a nested JSON object that is parsed a
        /// second time.
        /// </summary>
        [Serializable]
        private class Payload
        {
            public string id;

            public string deviceId;

            public DateTimeOffset eventUtcTime;

            public string payload;
        }

        private List<string> _devices = new List<string>();

        public void InitializeParser(string data, Action OnInitialized)
        {
            _devices.AddRange(JsonHelper.FromJson<List<string>>(data));

            OnInitialized();
        }

        /// <summary>
        /// Null values are skipped, and every other value must parse as a float or float.Parse
        /// throws. A null outer list yields an empty list, and the callback is still invoked if it
        /// is non-null.
        /// </summary>
        public void ParseNewestTelemetryForAll(string telemetryString, Action<List<Telemetry.Telemetry>> OnTelemetryParsed)
        {
            var newTelemetries = JsonHelper.FromJson<List<Payload>>(telemetryString);
            var all = new Dictionary<string, string>();

            var telemetries = new List<Telemetry.Telemetry>();

            if (newTelemetries != null)
            {
                foreach (var payload in newTelemetries)
                {
                    all.Clear();
                    all = JsonHelper.FromJson<Dictionary<string, string>>(payload.payload);
                    foreach (var pair in all)
                    {
                        if (pair.Value != null)
                        {
                            var telemetry = new Telemetry.Telemetry();
                            // float.Parse uses the invariant culture, so decimal separators do not
                            // depend on the device locale.
                            telemetry.Value = float.Parse(pair.Value, CultureInfo.InvariantCulture);
                            telemetry.DeviceName = payload.deviceId + "-" + pair.Key;
                            telemetry.UtcTimeStamp = payload.eventUtcTime.UtcDateTime;
                            telemetry.Unit = "";
                            telemetries.Add(telemetry);
                        }

                    }
                }
            }
            OnTelemetryParsed?.Invoke(telemetries);
        }

        /// <summary>
        /// Calls OnTelemetryParsed once per matching entry, so several records for the key give
        /// several calls and no match gives none. A matching entry with a null value still produces
        /// a Telemetry, with Value left at its default.
        /// </summary>
        public void ParseNewestTelemetryForSingleData(string telemetry, Action<Telemetry.Telemetry> OnTelemetryParsed)
        {

            // Element 0 is the key the endpoint put in front, and element 1 is the response body.
            var tels = telemetry.Split('¤').ToList();
            var newTelemetries = JsonHelper.FromJson<List<Payload>>(tels[1]);
            foreach (var payload in newTelemetries)
            {
                var deviceName = tels[0];
                var data = JsonHelper.FromJson<Dictionary<string, string>>(payload.payload);
                {
                    foreach (var odata in data)
                    {
                        if (odata.Key == deviceName)
                        {
                            var parsedTelemetry = new Telemetry.Telemetry();
                            if (odata.Value != null)
                                parsedTelemetry.Value = float.Parse(odata.Value, CultureInfo.InvariantCulture);
                            parsedTelemetry.DeviceName = payload.deviceId + "-" + odata.Key;
                            parsedTelemetry.UtcTimeStamp = payload.eventUtcTime.UtcDateTime;
                            parsedTelemetry.Unit = "";
                            OnTelemetryParsed(parsedTelemetry);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers all matching non-null entries across every record into one list.
        /// OnTelemetryParsed is called once, even when the list is empty.
        /// </summary>
        public void ParseTimespanForSingleData(string telemetryString, Action<List<Telemetry.Telemetry>> OnTelemetryParsed)
        {
            var tels = telemetryString.Split('¤').ToList();
            var newTelemetries = JsonHelper.FromJson<List<Payload>>(tels[1]);

            var telemetries = new List<Telemetry.Telemetry>();

            foreach (var payload in newTelemetries)
            {
                var deviceName = tels[0];

                var data = JsonHelper.FromJson<Dictionary<string, string>>(payload.payload);
                {
                    foreach (var odata in data)
                    {
                        if (odata.Key == deviceName)
                        {
                            if (odata.Value != null)
                                {
                                var telemetry = new Telemetry.Telemetry();
                                if (odata.Value != null)
                                     telemetry.Value = float.Parse(odata.Value, CultureInfo.InvariantCulture);
                                telemetry.DeviceName = payload.deviceId + "-" + odata.Key;
                                telemetry.UtcTimeStamp = payload.eventUtcTime.UtcDateTime;
                                telemetry.Unit = "";
                                telemetries.Add(telemetry);
                            }
                        }
                    }
                }
            }
            OnTelemetryParsed(telemetries);
        }

        /// <summary>
        /// Returns an empty list for any input; the alarms string is not read.
        /// </summary>
        public void ParseActiveAlarms(string alarms, Action<List<TelemetryAlarm>> OnAlarmsParsed)
        {
            OnAlarmsParsed(new List<TelemetryAlarm>());
        }
    }
}
