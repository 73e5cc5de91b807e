/*
 * Holds the launch id and client information attached to every analytics event; the static
 * constructor builds it from ApplicationInformationUtility. OnInfoSetup has a custom add accessor.
 * While no instance exists, a new handler is stored and later called by the instance setter. Once
 * an instance exists, the handler is called at once with it and is not stored.
 */
using System;
using BelvoTo.Utilities;

namespace BelvoTo.InternalBackend.Analytics
{
    /// <summary>
    /// Example of a custom information:
    /// ```
    /// RuntimeInfo.OnInfoSetup += info =>
    /// {
    ///     info.Custom.Add("Display Size", $"{Screen.width}x{Screen.height}@{Screen.currentResolution.refreshRate}");
    /// };
    /// ```
    /// </summary>
    [System.Serializable]
    public class RuntimeInfo
    {
        private static event Action<RuntimeInfo> _onInfoSetup;
        public static event Action<RuntimeInfo> OnInfoSetup
        {
            // The static constructor runs before this accessor and assigns _instance, so a handler
            // is normally called synchronously here, inside the += statement itself.
            add 
            {
                if (_instance == null)
                {
                    _onInfoSetup += value;
                    return;
                }
                
                value(_instance);
            }
            remove => _onInfoSetup -= value;
        }

        private static RuntimeInfo _instance;

        [UnityEngine.HideInInspector]
        public string LaunchId;

        [UnityEngine.HideInInspector]
        public ClientInformation AppInfo;

        static RuntimeInfo()
        {
            instance = new RuntimeInfo
            {
                AppInfo = ApplicationInformationUtility.Instance.ClientInformation,
                LaunchId = ApplicationInformationUtility.Instance.UniqueLaunchId,
            };
        }

        private static async void OnInfoCreated(ApplicationInformationUtility obj)
        {
            instance = new RuntimeInfo
            {
                AppInfo = obj.ClientInformation,
                LaunchId = obj.UniqueLaunchId
            };
        }

        private static RuntimeInfo instance
        {
            set
            {
                _instance = value;
                // Stored handlers stay subscribed after firing, so each later assignment calls
                // them again.
                _onInfoSetup?.Invoke(_instance);
            }
        }
    }
}
