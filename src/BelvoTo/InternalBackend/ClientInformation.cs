/*
 * Describes the running client to the backend: application name, lowercased platform, device
 * identifier and a dotted version. The three version parts are kept out of JSON, which instead
 * carries the combined Version string.
 */
using UnityEngine;
using Newtonsoft.Json;
using System;

namespace BelvoTo.InternalBackend
{
    [Serializable]
    public class ClientInformation
    {
        [JsonIgnore]
        public int VersionMajor;

        [JsonIgnore]
        public int VersionMinor;

        [JsonIgnore]
        public int VersionBuild;

        public string ApplicationName;
        public string CurrentPlatform;
        public string InstallationID;

        /// <summary>
        /// Joins the three parts with dots, so 2, 4 and 1 give "2.4.1".
        /// </summary>
        public string Version => VersionMajor + "." + VersionMinor + "." + VersionBuild;

        public ClientInformation(int versionMajor, int versionMinor, int versionBuild, string applicationName)
        {
            VersionMajor = versionMajor;
            VersionMinor = versionMinor;
            VersionBuild = versionBuild;
            ApplicationName = applicationName;
            // Stores the RuntimePlatform name in lower case, for example "android".
            CurrentPlatform = Application.platform.ToString().ToLower();

            InstallationID = SystemInfo.deviceUniqueIdentifier;
        }
    }
}
