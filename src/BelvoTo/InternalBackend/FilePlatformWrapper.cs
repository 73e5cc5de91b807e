/*
 * Holds one bundle ID per platform, plus alternate wrappers that each declare the minimum version
 * they support. GetVersionedPlatformID first picks, from this wrapper and its direct alternates,
 * the one with the highest minimum version not above MinimumSynergyVersion. It then returns that
 * wrapper's ID for the running platform. VersionCompare orders dotted version strings numerically.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.InternalBackend
{
    public class FilePlatformWrapper
    {
        public string PCBundleId;
        public string AndroidBundleId;
        public string iOSBundleId;
        public string MacBundleId;
        public string VisionOSBundleId;
        public string ReportID;

        public string CurrentVersion = "2.3";

        /// <summary>
        /// The file/Bundle returned in this PlatformWrapper supports exactly this version number and higher
        /// As Synergy starts with 2.4, this applies to higher minor versions only!
        /// </summary>
        public string MinimumVersion = "2.3";

        public List<FilePlatformWrapper> AlternateVersions = new List<FilePlatformWrapper>();

        /// <summary>
        /// Serves as the ceiling when choosing among alternates: an alternate requiring a higher
        /// version is never picked.
        /// </summary>
        public static readonly string MinimumSynergyVersion = "2.4";
        public static readonly string SavedAsSynergyVersion = "2.4";


        public string GetVersionedPlatformID()
        {
            return GetClosestVersion().GetPlatformID();
        }

        /// <summary>
        /// Worked example: this wrapper has minimum "2.3" and its alternates have "2.4", "2.5" and
        /// "2.3.1". "2.4" is at most 2.4 and above 2.3, so it is taken. "2.5" exceeds the ceiling,
        /// and "2.3.1" does not exceed "2.4". Only direct alternates are searched, and an alternate
        /// with a malformed version is never chosen, because the second comparison then yields -2.
        /// </summary>
        private FilePlatformWrapper GetClosestVersion()
        {
            FilePlatformWrapper wrapperToUse = this;
            foreach (var altVersion in AlternateVersions)
            {
                // If this object supports this Synergy version
                // &
                // Greater than the minimum version of the currently selected wrapper
                if (VersionCompare(altVersion.MinimumVersion, MinimumSynergyVersion) <= 0
                    && VersionCompare(altVersion.MinimumVersion, wrapperToUse.MinimumVersion) > 0)
                {
                    wrapperToUse = altVersion;
                }
            }

            return wrapperToUse;
        }

        /// <summary>
        /// Android, iOS, macOS editor or player and visionOS each get their own ID. Every other
        /// platform, including the Windows editor, falls through to PCBundleId.
        /// </summary>
        private string GetPlatformID()
        {
            if (Application.platform == RuntimePlatform.Android)
            {
                return AndroidBundleId;
            }

            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                return iOSBundleId;
            }

            if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
            {
                return MacBundleId;
            }

            if (Application.platform == RuntimePlatform.VisionOS)
            {
                return VisionOSBundleId;
            }

            return PCBundleId;
        }

        /// <summary>
        /// Compares two version numbers
        /// </summary>
        /// <returns>
        /// Negative if A lesser than B
        /// Positive if A greater than B
        /// 0 if A equal to B
        /// -2 on error
        /// </returns>
        public static int VersionCompare(string versionA, string versionB)
        {
            // A null version is compared as "", which counts as all zeros, so null equals "0.0".
            if (versionA == null)
            {
                versionA = "";
            }

            if (versionB == null)
            {
                versionB = "";
            }

            try
            {
                string[] ASplit = versionA.Split('.');
                string[] BSplit = versionB.Split('.');

                int maxVersionIndex = Mathf.Max(ASplit.Length, BSplit.Length);

                // Segments are compared as integers, and a missing or empty segment counts as 0:
                // "2.4" equals "2.4.0", and "2.10" is greater than "2.9". A non-numeric segment
                // makes int.Parse throw, which is caught below, logged and returned as -2.
                for (int i = 0; i < maxVersionIndex; i++)
                {
                    int subA = (ASplit.Length > i && ASplit[i] != "") ? int.Parse(ASplit[i]) : 0;
                    int subB = (BSplit.Length > i && BSplit[i] != "") ? int.Parse(BSplit[i]) : 0;
                    if (subA < subB)
                    {
                        return -1;
                    }

                    if (subA > subB)
                    {
                        return 1;
                    }
                }
            }
            catch (Exception)
            {
                Debug.LogError($"Bad version format. Either {versionA} or {versionB}");
                return -2;
            }

            return 0;
        }


        public FilePlatformWrapper() { }
    }
}
