/*
 * Simulates a telemetry endpoint for the points in dummyDataPoints, returning readings and alarms
 * as JSON strings through callbacks without contacting a server. Initialize must run first: it
 * seeds lastDataValue, fills in three alarm objects and starts a coroutine that reshuffles
 * ActiveAlarms every 10 to 19 seconds. Each reading moves 3% of the way from the previous value
 * toward a random target within 20% of the point's initial value, so values drift rather than
 * jump. GetTimespanForSingleData instead starts from the baseline and reseeds the generator, so
 * repeated history requests return the same series.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using BelvoTo.Utilities;
using Random = UnityEngine.Random;

namespace BelvoTo.Telemetry
{
    public class DebugTelemetryEndpoint : MonoBehaviour, ITelemetryEndpoint
    {
        /// <summary>
        /// Baseline value per data point; random targets are drawn from ±20% of these, and every
        /// name passed in or listed in dummyDataPoints needs an entry here or the lookups throw
        /// KeyNotFoundException.
        /// </summary>
        Dictionary<string, float> InitialValues = new Dictionary<string, float>()
            {{"LT0101", 2.3f},{"PT0101", 5.2f},{"PMPO101_Set", 25f},{"PMPO101_Act", 8.7f},{"PMP0201_Act", 15f},{ "FT0201",8.3f},{ "CondT0301",0.2f },{ "CondT0302",0.7f }};
        /// <summary>
        /// Most recent simulated value per data point, filled only by Initialize and updated by the
        /// live reading methods; GetTimespanForSingleData neither reads nor changes it.
        /// </summary>
        private Dictionary<string, float> lastDataValue = new Dictionary<string, float>();
        /// <summary>
        /// Being public it can be edited, but each entry still needs a key in InitialValues before
        /// Initialize runs.
        /// </summary>
        public List<string> dummyDataPoints = new List<string>() { "LT0101", "PT0101", "PMPO101_Set", "PMPO101_Act","PMP0201_Act","FT0201", "CondT0301", "CondT0302" };

        TelemetryAlarm alarmMinor = new TelemetryAlarm();
        TelemetryAlarm alarmMedium = new TelemetryAlarm();

        TelemetryAlarm alarmMajor = new TelemetryAlarm();

        private List<TelemetryAlarm> ActiveAlarms = new List<TelemetryAlarm>();

        public void GetNewestTelemetryForSingleData(string telemetryName, Action<string> dataRecieved)
        {
            string tmpTelemetryName = telemetryName;
            // Example for LT0101: initial 2.3 gives range 0.46, so the target lies in [1.84,
            // 2.76]; from 2.3 toward a target of 2.76, Lerp at 0.03 yields 2.3138.
            float range = InitialValues[tmpTelemetryName] * 0.2f;
            float result = Mathf.Lerp(lastDataValue[tmpTelemetryName],
                Random.Range(InitialValues[tmpTelemetryName] - range, InitialValues[tmpTelemetryName] + range), 0.03f);

            Telemetry tel = new Telemetry();
            tel.DeviceName = tmpTelemetryName;
            tel.Value = result;
            tel.UtcTimeStamp = DateTime.UtcNow;
            tel.Unit = GetUnitType(tmpTelemetryName);
            lastDataValue[tmpTelemetryName] = result;
            
            string jsonString = JsonConvert.SerializeObject(tel);
            dataRecieved?.Invoke(jsonString);
        }

        public void GetTimespanForSingleData(string telemetryName, DateTime fromTime, DateTime toTime,
            TimeSpan telementryFrequency, Action<string> dataRecieved)
        {
            List<Telemetry> lists = new List<Telemetry>();

            DateTime t = toTime;
            float lastValue = InitialValues[telemetryName];


            //Just to get consitstency when resimulating data
            int seed = 0;
            // The seed is the sum of the name's character codes, e.g. "LT0101" gives
            // 76+84+48+49+48+49 = 354; names with the same characters in any order share a seed.
            foreach (char c in telemetryName)
            {
                seed += c;
            }

            // This resets Unity's shared random state, so later Random calls elsewhere, including
            // the alarm coroutine, continue from this seed.
            Random.InitState(seed);
            

            // Walks backward from toTime, so the list is newest first. Example: toTime 12:00,
            // fromTime 09:00, frequency one hour gives 12:00, 11:00, 10:00; 09:00 is excluded
            // because the test is strict.
            for (; t > fromTime; t -= telementryFrequency)
            {
                Telemetry tel = new Telemetry();
                tel.DeviceName = telemetryName;
                tel.UtcTimeStamp = Convert.ToDateTime(t.ToString());

                float range = InitialValues[telemetryName] * 0.2f;
                float result = Mathf.Lerp(lastValue,
                    Random.Range(InitialValues[telemetryName] - range, InitialValues[telemetryName] + range), 0.03f);
                tel.Value = result;
                tel.Unit = GetUnitType(telemetryName);

                lastValue = result;

                lists.Add(tel);
            }

            string jsonString = JsonConvert.SerializeObject(lists);
            dataRecieved?.Invoke(jsonString);
        }

        public void GetActiveAlarms(Action<string> dataRecieved)
        {
            dataRecieved?.Invoke(JsonConvert.SerializeObject(ActiveAlarms));
        }

        public void LoadParserRequiredData(Action<string> OnParserInitialized)
        {
            OnParserInitialized?.Invoke("");
        }

        public void GetNewetsTelemetryForAll(Action<string> dataRecieved)
        {
            List<Telemetry> lists = new List<Telemetry>();
            foreach (string deviceId in dummyDataPoints)
            {
                float range = InitialValues[deviceId] * 0.2f;
                float result = Mathf.Lerp(lastDataValue[deviceId],
                    Random.Range(InitialValues[deviceId] - range, InitialValues[deviceId] + range), 0.03f);

                Telemetry tel = new Telemetry();
                tel.DeviceName = deviceId;
                tel.Value = result;
                tel.UtcTimeStamp = DateTime.UtcNow;
                tel.Unit = GetUnitType(deviceId);
                lists.Add(tel);
                lastDataValue[deviceId] = result;
            }

            string jsonString = JsonConvert.SerializeObject(lists);
            dataRecieved?.Invoke(jsonString);
        }

        public void Initialize(string username, string password, string token, string endpoint,
            Action OnInitialized)
        {
            // The empty-dictionary check makes Initialize run once; later calls do nothing and do
            // not invoke OnInitialized. The credential and endpoint arguments are not used.
            if (lastDataValue.Count == 0)
            {
                foreach (string deviceId in dummyDataPoints)
                {
                    lastDataValue.Add(deviceId, InitialValues[deviceId]);
                }


                alarmMinor.ConditionName = "1131326";
                alarmMinor.Infotext = "Capacity Warning";
                alarmMinor.Severity = 22;
                alarmMinor.SourceName = "Demo Installation";
                alarmMinor.State = "Active";
                alarmMinor.Text1 = "Output Tank nearing capacity";

                alarmMedium.ConditionName = "94482948";
                alarmMedium.Infotext = "Low Voltage Alert";
                alarmMedium.Severity = 56;
                alarmMedium.SourceName = "Demo Installation";
                alarmMedium.State = "Active";
                alarmMedium.Text1 = "Pump Voltage Low";


                alarmMajor.ConditionName = "6638928";
                alarmMajor.Infotext = "Pump Blocked";
                alarmMajor.Severity = 98;
                alarmMajor.SourceName = "DemoInstallation";
                alarmMajor.State = "Active";
                alarmMajor.Text1 = "Input flow blocked";


                USCoroutines.StartCoroutine(RunFakeAlarms());

                OnInitialized?.Invoke();
            }
        }

        /// <summary>
        /// Random.Range(0, 100) returns 0 to 99, so the outer branch passes 66% of the time and the
        /// medium, minor and major checks pass 29%, 69% and 19% of the time.
        /// </summary>
        private IEnumerator RunFakeAlarms()
        {
            while (true)
            {
                ActiveAlarms.Clear();
                if (Random.Range(0, 100) > 33)
                {
                    if (Random.Range(0, 100) > 70)
                    {
                        alarmMedium.InstallationTimeStamp = DateTime.Now;
                        alarmMedium.ServerTimeStamp = DateTime.UtcNow;
                        ActiveAlarms.Add(alarmMedium);
                        if (Random.Range(0, 100) > 50)
                        {
                            // continue goes back to the top without yielding, so the list is
                            // cleared and drawn again within the same frame.
                            continue;
                        }
                    }

                    if (Random.Range(0, 100) > 30)
                    {
                        alarmMinor.InstallationTimeStamp = DateTime.Now;
                        alarmMinor.ServerTimeStamp = DateTime.UtcNow;
                        ActiveAlarms.Add(alarmMinor);
                    }
                    if (Random.Range(0, 100) > 80)
                    {
                        alarmMajor.InstallationTimeStamp = DateTime.Now;
                        alarmMajor.ServerTimeStamp = DateTime.UtcNow;
                        ActiveAlarms.Add(alarmMajor);
                    }
                }

                // Ensures at least the minor alarm is active after every cycle.
                if (ActiveAlarms.Count == 0)
                {
                    alarmMinor.InstallationTimeStamp = DateTime.Now;
                    alarmMinor.ServerTimeStamp = DateTime.UtcNow;
                    ActiveAlarms.Add(alarmMinor);
                }

                // The int overload excludes the maximum, so the wait is a whole number of seconds
                // from 10 to 19.
                yield return new WaitForSeconds(Random.Range(10, 20));
            }
        }

        /// <summary>
        /// Checks run in order and a later match overwrites an earlier one, so suffix checks win:
        /// "PMPO101_Act" gives "%" and "PMPO101_Set" gives "ml/h"; an id matching nothing keeps the
        /// initial unit.
        /// </summary>
        private string GetUnitType(string id)
        {
            string unit = "";

            if (id.StartsWith("PT") || id.StartsWith("LT") || id.StartsWith("DPT"))
            {
                unit = "bar";
            }

            if (id.StartsWith("PHT"))
            {
                unit = "pH";
            }

            if (id.StartsWith("FT"))
            {
                unit = "m3/h";
            }

            if (id.StartsWith("Cond"))
            {
                unit = "μS/cm";
            }

            if (id.StartsWith("CV"))
            {
                unit = "%";
            }

            if (id.Contains("_Act"))
            {
                unit = "%";
            }

            if (id.Contains("_Set"))
            {
                unit = "ml/h";
            }

            if (id.Contains("__VolumeEst"))
            {
                unit = "m3";
            }

            return unit;
        }
    }
}
