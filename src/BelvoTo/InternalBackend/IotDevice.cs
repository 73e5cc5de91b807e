/*
 * A device and the data points it reports; Json.NET requires Id, DeviceRefId and DataPoints.
 */
namespace BelvoTo.InternalBackend
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using BelvoTo.UnityUtil;

    [Serializable]
    public class IotDevice {
        [JsonProperty(Required = Required.Always)]
        public string Id;
        [JsonProperty(Required = Required.Always)]
        public string DeviceRefId;
        [JsonProperty(Required = Required.Always)]
        public List<IotDataPoint> DataPoints;
        public string DisplayName;

        /// <summary>
        /// Only null falls back to DeviceRefId; an empty DisplayName is returned as is.
        /// </summary>
        public string GetDisplayName() {
            return DisplayName ?? DeviceRefId;
        }
    }
}
