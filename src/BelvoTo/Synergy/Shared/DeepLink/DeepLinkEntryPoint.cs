/*
 * Sends links that open the app to the shared DeepLinkStateHolder's callback handler, and finds
 * process arguments that begin with either of two prefixes for a CMDLineParamManager. Awake gets
 * the manager from the same GameObject and gives it both prefixes. It then waits for the state
 * holder singleton, subscribes to Application.deepLinkActivated and replays
 * Application.absoluteURL. Each Check method must run before its matching Run method, because the
 * Check method stores the argument that Run passes on. OnDestroy removes the subscriptions.
 */
using System;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.Networking;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared.DeepLink
{
    public class DeepLinkEntryPoint : MonoSingleton<DeepLinkEntryPoint>
    {
        private DeepLinkStateHolder _deepLinkState;
        private CMDLineParamManager _cmdLineManager;

#pragma warning disable 0414
        private const string LMSPrefix = "milarex://";
        private const string AutoTestPrefix = "runtest";
        
        /// <summary>
        /// Set only by CheckForLMSAutoStartParams on a match; it stays null otherwise, and
        /// RunLMSAutoStart passes it on as is.
        /// </summary>
        private string _lmsAutoLaunchURL;
        private string _autoTestLaunchURL;
        
        [Header("LMS Debugger - Use checkmark before play mode - Fill out only one")]
        [SerializeField] private bool _runEditorTest;
        [SerializeField] private string _testURL;
        [SerializeField] private string _qrCodeURL;
#pragma warning restore 0414

        private async void Awake()
        {
            _cmdLineManager = GetComponent<CMDLineParamManager>();
            _cmdLineManager.SetPrefix(LMSPrefix, AutoTestPrefix);
            // Because of this await, the event subscription and the absoluteURL replay happen only
            // once the DeepLinkStateHolder singleton exists.
            _deepLinkState = await SynergyStateManager.GetSingletonAsync<DeepLinkStateHolder>(this);
            Application.deepLinkActivated += OnDeepLinkActivated;
            
            CheckForQRCodeLink();
        }

        private void CheckForQRCodeLink()
        {
            // Sends a URL already held by Application through the same handler as later
            // activations; a null or empty value means there is nothing to process.
            if (!string.IsNullOrEmpty(Application.absoluteURL))
            {
                Debug.Log($"[Deeplink] QR Code Link: {Application.absoluteURL}");
                OnDeepLinkActivated(Application.absoluteURL);
            }
        }

        /// <summary>
        /// Checks every process argument in order, including the first one, with a case-insensitive
        /// prefix test. The first match is stored and the method returns true; if nothing matches,
        /// the stored value is left unchanged.
        /// </summary>
        public bool CheckForLMSAutoStartParams()
        {
            string[] launchParameters = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < launchParameters.Length; i++)
            {
                Debug.Log("[Training Launcher] Param - " + launchParameters[i]);
                if (launchParameters[i].StartsWith(LMSPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    _lmsAutoLaunchURL = launchParameters[i];
                    return true;
                }
            }
            return false;
        }
        
        public bool CheckForAutoTestParams()
        {
            string[] launchParameters = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < launchParameters.Length; i++)
            {
                Debug.Log("[Training Launcher] Param - " + launchParameters[i]);
                if (launchParameters[i].StartsWith(AutoTestPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    _autoTestLaunchURL = launchParameters[i];
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Passes null if CheckForLMSAutoStartParams has not found a match.
        /// </summary>
        public void RunLMSAutoStart()
        {
            _cmdLineManager.LaunchCMDLineFlow(_lmsAutoLaunchURL, LMSPrefix);
        }
        
        public void RunAutoTestMode()
        {
            _cmdLineManager.LaunchCMDLineFlow(_autoTestLaunchURL, AutoTestPrefix);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Removes the handler from the static event so this destroyed instance is no longer
            // called.
            Application.deepLinkActivated -= OnDeepLinkActivated;
            SynergyStateManager.ClearAllSubscriptions<DeepLinkEntryPoint>(this);
        }

        private void OnDeepLinkActivated(string link)
        {
            try
            {
                // The task returned by GetQRCodeResult is not awaited, so the flow runs on without
                // this method waiting for it.
                _deepLinkState?.CallbackHandler.GetQRCodeResult(link);
            }
            catch (Exception)
            {
                Debug.LogError($"[Deeplink] Error {link}");
            }
        }
    }
}
