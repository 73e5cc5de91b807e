/*
 * Handles the app's special ways of starting: deep links and the launch URL go to
 * DeepLinkStateHolder, command-line arguments with the LMS or auto-test prefix are captured and
 * handed to CMDLineParamManager, and offline mode is saved in PlayerPrefs and applied to
 * SynergyUserState. Each Check method must run before its matching Run method, because it stores
 * the argument that the Run method passes on. Leaving offline mode takes two steps:
 * PrepExitOfflineMode raises a flag and logs out, and the login-state subscription set up in Awake
 * then clears the cache and the saved switch. CheckOfflineAutoLaunch waits through a chain of
 * state conditions and then starts a session only when exactly one content space is listed.
 */
using System;
using System.Linq;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using Newtonsoft.Json;
using BaseAnalyticsEvent = BelvoTo.InternalBackend.Analytics.BaseAnalyticsEvent;
using Synergy.SynergyAppState;

namespace BelvoTo.Synergy.Shared.DeepLink
{
    public class SpecialStateEntryPoint : BelvoTo.Utilities.MonoSingleton<SpecialStateEntryPoint>
    {
        private DeepLinkStateHolder _deepLinkState;

        private CMDLineParamManager _cmdLineManager;

        /// <summary>
        /// Matched case-insensitively at the start of a command-line argument, and also registered
        /// with CMDLineParamManager in Awake.
        /// </summary>
        private const string LmsPrefix = "milarex://";
        private const string AutoTestPrefix = "runtest";

        /// <summary>
        /// The switch is stored as an int, where 1 means offline and a missing key reads as 0. The
        /// info key holds OfflineModeInfo as JSON.
        /// </summary>
        private const string OfflineModePref = "milarex_offline_mode_switch";
        private const string OfflineModeInfoPref = "milarex_offline_mode_info";
        
        /// <summary>
        /// Holds the workspace fields that EnterOfflineMode saves and GetOfflineModeWorkspaceAccess
        /// reads back into a WorkspaceAccess.
        /// </summary>
        [Serializable]
        private class OfflineModeInfo
        {
            public string OrganizationId;
            public string WorkspaceId;
            public string WorkspaceDisplayName;
        }
        
        /// <summary>
        /// Set only by the matching Check method, and null until that method finds an argument.
        /// </summary>
        private string _lmsAutoLaunchURL;
        private string _autoTestLaunchURL;
        
        [Header("LMS Debugger - Fill out only one")]
        [SerializeField] private bool _runLmsEditorTest;
        [SerializeField] private string _autoStartURL;
        [SerializeField] private string _qrCodeURL;
        
        /// <summary>
        /// Raised by PrepExitOfflineMode and cleared in OnUserLoginStateChanged once the exit has
        /// run.
        /// </summary>
        private bool _attemptEscapeOfflineMode;
        
        private SynergyUserState _userState;
        private SynergySessionState _sessionState;

        private async void Awake()
        {
            _cmdLineManager = GetComponent<CMDLineParamManager>();
            _cmdLineManager.SetPrefix(LmsPrefix, "runtest");
            // The deep-link state is awaited before the deep-link handler is attached, so links
            // that arrive in this window are not forwarded. OnDeepLinkActivated drops links while
            // _deepLinkState is null.
            _deepLinkState = await SynergyStateManager.GetSingletonAsync<DeepLinkStateHolder>(this);
            
            Application.deepLinkActivated += OnDeepLinkActivated;
            //first check to see if app was launched from a QR code scan
            CheckForQrCodeLink();

            // _userState and _sessionState are assigned only after these later awaits, so members
            // that use them depend on Awake having reached this point.
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            
            SynergyStateManager.Subscribe<SpecialStateEntryPoint>(this, OnUserLoginStateChanged, _userState.UserLoginState);
            _sessionState = await SynergyStateManager.GetSingletonAsync<SynergySessionState>(this);
        }

        private void CheckForQrCodeLink()
        {
            // A non-empty absoluteURL means the app was opened through a link, and that link is
            // handled the same way as one arriving at runtime.
            if (!String.IsNullOrEmpty(Application.absoluteURL))
            {
                Debug.Log($"[Deeplink] QR Code Link: {Application.absoluteURL}");
                OnDeepLinkActivated(Application.absoluteURL);  
            }
        }
        
        public bool CheckForLmsAutoStartParams()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                Debug.Log($"[Training Launcher] Param - {args[i]}");
                if (args[i].StartsWith(LmsPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    _lmsAutoLaunchURL = args[i];
                    return true;
                }
            }
            return false;
        }

        public bool CheckForAutoTestParams()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                Debug.Log($"[Training Launcher] Param - {args[i]}");
                // StartsWith means an argument like "runtests" also counts as a match.
                if (args[i].StartsWith(AutoTestPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    _autoTestLaunchURL = args[i];
                    return true;
                }
            }

            return false;
        }

        public bool CheckForOfflineMode()
        {
            // Any nonzero stored int reads as true.
            return Convert.ToBoolean(PlayerPrefs.GetInt(OfflineModePref, 0));
        }

        public void RunLmsAutoStart()
        {
            // Passes null unless CheckForLmsAutoStartParams has already returned true.
            _cmdLineManager.LaunchCMDLineFlow(_lmsAutoLaunchURL, LmsPrefix);
        }
        
        public void RunAutoTestMode()
        {
            _cmdLineManager.LaunchCMDLineFlow(_autoTestLaunchURL, AutoTestPrefix);
        }

        public static WorkspaceAccess GetOfflineModeWorkspaceAccess()
        {
            // When nothing has been saved, "{}" parses to an object whose three ids are all null.
            // Role and builder rights are always fixed to viewer values.
            var offlineModeInfo = JsonHelper.FromJson<OfflineModeInfo>(PlayerPrefs.GetString(OfflineModeInfoPref, "{}"));
            return new WorkspaceAccess
            {
                OrganizationId = offlineModeInfo.OrganizationId,
                WorkspaceId = offlineModeInfo.WorkspaceId,
                WorkspaceDisplayName = offlineModeInfo.WorkspaceDisplayName,

                Role = SynergyRole.Viewer,
                AutoJoinSpace = "",
                IsBuilder = false,
                StartInTraining = false
            };
        }
        
        public static string GetOfflineModeUserLoginName()
        {
            return "Offline user";
        }
        
        /// <summary>
        /// Marks the user as logged in under the fixed offline name with the saved workspace, then
        /// switches storage and analytics to offline. The persistent analytics entries are added
        /// last, so later events carry these ids.
        /// </summary>
        public static void SetupOfflineMode(SynergyUserState userState)
        {
            var access = GetOfflineModeWorkspaceAccess();
            
            userState.OfflineMode.Set(true);
            userState.UserLoginState.Set(SynergyUserState.LoginState.LoggedIn);
            userState.UserLoginName.Set(GetOfflineModeUserLoginName(), false);
            userState.SelectedWorkSpace.Set(access);
            userState.UserIntroSubState.Set(SynergyUserState.IntroSubState.WorkSpace);
            userState.UserFlowState.Set(SynergyUserState.FlowState.Normal);
            ContentSpaceManager.Instance.StorageManager.SetOfflineMode();
            BelvoTo.InternalBackend.Analytics.AnalyticsManager.Offline = true;
            
            BaseAnalyticsEvent.AddPersistentEntry("SynergyLoginId", userState.UserLoginName.Value);
            BaseAnalyticsEvent.AddPersistentEntry("Workspace_OrganizationId", access.OrganizationId);
            BaseAnalyticsEvent.AddPersistentEntry("Workspace_WorkspaceId", access.WorkspaceId);
            BaseAnalyticsEvent.AddPersistentEntry("Workspace_Role", access.Role.ToString());
        }
        
        /// <summary>
        /// Resets the user state and storage only. The saved PlayerPrefs switch is cleared
        /// separately, in DoExitOfflineMode.
        /// </summary>
        public static void SetupOnlineMode(SynergyUserState userState)
        {
            userState.OfflineMode.Set(false);
            
            ContentSpaceManager.Instance.StorageManager.SetOnlineMode();
            BelvoTo.InternalBackend.Analytics.AnalyticsManager.Offline = false;
            
            userState.SelectedWorkSpace.Set(null);
            userState.UserIntroSubState.Set(SynergyUserState.IntroSubState.Login);
            userState.UserFlowState.Set(SynergyUserState.FlowState.Intro);
        }
        
        public void EnterOfflineMode()
        {
            // Reads SelectedWorkSpace.Value directly, so a workspace must already be selected
            // before this is called.
            var offlineModeInfo = new OfflineModeInfo
            {
                OrganizationId = _userState.SelectedWorkSpace.Value.OrganizationId,
                WorkspaceId = _userState.SelectedWorkSpace.Value.WorkspaceId,
                WorkspaceDisplayName = _userState.SelectedWorkSpace.Value.WorkspaceDisplayName
            };
            
            string jsonString = JsonHelper.ToJson(offlineModeInfo);
            
            // The preferences are written and saved before logout, so the offline switch is stored
            // even though the user is logged out.
            PlayerPrefs.SetString(OfflineModeInfoPref, jsonString);
            PlayerPrefs.SetInt(OfflineModePref, 1);
            PlayerPrefs.Save();
            
            _userState.UserFlowState.Set(SynergyUserState.FlowState.PrepareOfflineMode, false);
            _userState.CallbackHandler.UserLogout();
            // Runs after UserLogout, so the LoggedIn state set here overrides the state logout
            // left behind. The escape flag is unset, so the login-state change does not clear the
            // new preference.
            SetupOfflineMode(_userState);
        }
        
        public void PrepExitOfflineMode()
        {
            // Raised before UserLogout, so the flag is already set when the login-state change
            // reaches OnUserLoginStateChanged.
            _attemptEscapeOfflineMode = true;
            
            // The login name is cleared without notifying listeners, and the flow is set to
            // ChangeToOnlineMode before logout is triggered.
            _userState.UserLoginName.Set("", false);
            _userState.UserFlowState.Set(SynergyUserState.FlowState.ChangeToOnlineMode, false);
            _userState.CallbackHandler.UserLogout();
        }
        
        private void OnUserLoginStateChanged()
        {
            // PrepExitOfflineMode only raises the flag; the cache and preference are cleared here
            // once logout has driven the login state to LoggedOutWithoutRefreshToken, so a login
            // change with the flag unset leaves offline mode intact.
            if (_attemptEscapeOfflineMode && _userState.UserLoginState.Value == SynergyUserState.LoginState.LoggedOutWithoutRefreshToken)
            {
                DoExitOfflineMode();
                // Clearing the flag keeps later ordinary logouts from deleting the offline cache
                // again.
                _attemptEscapeOfflineMode = false;
            }
        }
        
        private void DoExitOfflineMode()
        {
            // Only the switch is reset. The saved workspace JSON remains, and the next
            // EnterOfflineMode overwrites it.
            ContentSpaceManager.Instance.StorageManager.DeleteOfflineCache();
            
            PlayerPrefs.SetInt(OfflineModePref, 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Each wait must pass in turn before the next starts. For example, a login that happens
        /// while the Photon connection is still down waits at the PhotonState step and then checks
        /// login again.
        /// </summary>
        public async void CheckOfflineAutoLaunch()
        {
            await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            
            await TaskUtil.WaitForCondition(() => _userState != null);
            await TaskUtil.WaitForCondition(() => _userState.DidFinishInitialLoadOfReception.Value);
            await TaskUtil.WaitForCondition(() => _userState.UserLoginState.Value == SynergyUserState.LoginState.LoggedIn);
            
            await TaskUtil.WaitForCondition(() => _userState.UserFlowState.Value == SynergyUserState.FlowState.Normal);
            await TaskUtil.WaitForCondition(() => _userState.ConnectionState.Value == SynergyUserState.NetworkState.Connected);
            await TaskUtil.WaitForCondition(() => _userState.PhotonState.Value == SynergyUserState.PhotonConnectionState.Connected);
            
            // Guard case - this is needed because flow state gets toggled afterPhotonState
            await TaskUtil.WaitForCondition(() => _userState.UserLoginState.Value == SynergyUserState.LoginState.LoggedIn);
            
            ContentSpaceManager.Instance.ListAllContentSpaces(offlineSpaces =>
            {
                // With zero spaces, or two or more, nothing starts and the user stays where they
                // are.
                if (offlineSpaces.Count == 1)
                {
                    var offlineSpace = offlineSpaces.First();
                    _sessionState.CallbackHandler.StartExistingContentSpaceSession(offlineSpace, "", "");
                }
            });
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Detaching the handler and clearing subscriptions stops callbacks from reaching this
            // destroyed object.
            Application.deepLinkActivated -= OnDeepLinkActivated;
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        private void OnDeepLinkActivated(string link)
        {
            // Exceptions thrown by GetQRCodeResult are caught and logged with the link rather than
            // passed back to the caller or the deepLinkActivated event.
            try
            {
                if (_deepLinkState != null)
                  _deepLinkState.CallbackHandler.GetQRCodeResult(link);
            }
            catch
            {
                Debug.LogError($"[Deeplink] Error {link}");
            }
        }
    }
}
