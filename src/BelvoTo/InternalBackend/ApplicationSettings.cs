/*
 * Holds application-wide settings bound from JSON through Newtonsoft.Json: Photon networking and
 * voice identifiers, spatial-anchor account data, IoT and signaling endpoints, the customer name
 * and feature switches for IoT and LMS. ToString renders most of these settings as labelled lines
 * for logging.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace BelvoTo.InternalBackend
{
    [Serializable]
    public class ApplicationSettings
    {
        public string adminPin;
        public float ioTRefreshInterval;
        public string photonAppId;
        public string photonVoiceAppId;
        public string spatialAnchorsEndpoint;
        public string spatialAnchorsAccountId;
        public string spatialAnchorsKey;
        public string iotEndpoint;
        public string signalingServerEndpoint;
        public string customerName;
        public string photonEndpoint;
        /// <summary>
        /// Required.Always makes Newtonsoft deserialization throw when the JSON lacks this key or
        /// gives it a null value.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string photonGameVersion;
        public bool iotEnabled;
        public bool lmsEnabled;

        /// <summary>
        /// Builds one "Label: value" line per setting, each ending in a newline, so the result
        /// always ends with a trailing newline.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.Append($"Admin PIN: {adminPin}\n");
            builder.Append($"Photon app ID: {photonAppId}\n");
            builder.Append($"Photon voice app ID: {photonVoiceAppId}\n");
            builder.Append($"Spatial anchors endpoint: {spatialAnchorsEndpoint}\n");
            builder.Append($"Spatial anchors account ID: {spatialAnchorsAccountId}\n");
            builder.Append($"Spatial anchors keys: {spatialAnchorsKey}\n");
            builder.Append($"Customer name: {customerName}\n");
            builder.Append($"Photon endpoint: {photonEndpoint}\n");
            builder.Append($"Photon game version: {photonGameVersion}\n");
            builder.Append($"IoT enabled: {iotEnabled}\n");
            builder.Append($"LMS enabled: {lmsEnabled}\n");

            return builder.ToString();
        }
    }
}
