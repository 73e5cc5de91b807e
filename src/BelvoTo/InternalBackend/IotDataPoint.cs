/*
 * Holds one data point's identity, display name and latest value as strings; Json.NET rejects
 * input where DataPointRefId or CompositeKey is missing or null.
 */
namespace BelvoTo.InternalBackend
{
    using System;
    using System.Globalization;
    using Newtonsoft.Json;
    using UnityEngine;
    using BelvoTo.UnityUtil;

    [Serializable]
    public class IotDataPoint {
        [JsonProperty(Required = Required.Always)]
        public string DataPointRefId;
        [JsonProperty(Required = Required.Always)]
        public string CompositeKey;
        public string DisplayName;
        public string Type;
        public string LatestValueData;
        public string LatestValueDataLastModified;
        public string GetDisplayName() {
            return DisplayName ?? DataPointRefId;
        }

        /// <summary>
        /// Integers come back unchanged. Other numbers parsed with en-GB rules, such as "3.14159",
        /// become "3.14", written in the current culture. Anything else, including null, is
        /// returned as is.
        /// </summary>
        public string GetPrettyValue() {
            if (int.TryParse(LatestValueData, out int output)) {
                return String.Format("{0}", output);
            } else if (float.TryParse(LatestValueData, System.Globalization.NumberStyles.Any, CultureInfo.CreateSpecificCulture("en-GB"),
                    out float outputFloat)) {
                return String.Format("{0:0.00}", outputFloat);
            }

            return LatestValueData;
        }

        /// <summary>
        /// Copies every field except the two identity keys.
        /// </summary>
        public void CopyValuesFrom(IotDataPoint otherDataPoint) {
            DisplayName = otherDataPoint.DisplayName;
            Type = otherDataPoint.Type;
            LatestValueData = otherDataPoint.LatestValueData;
            LatestValueDataLastModified = otherDataPoint.LatestValueDataLastModified;
        }
    }
}
