using System;
using System.Threading.Tasks;
using Synergy.Modules.PopupSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared.DeepLink
{
    /// <summary>
    /// Launches into the workspace and space that a link of the app's scheme names, whether the
    /// link came on the command line or from a scanned code; an auto-test argument turns on the
    /// auto-test mode. Also joins the space a deep link resolved to.
    /// </summary>
    public class CMDLineParamManager : MonoBehaviour
    {
        /// <summary>
        /// What a link carries: the workspace and space to open and, optionally, the user to log in.
        /// </summary>
        public class LaunchArguments
        {
            public string WorkspaceId;
            public string SpaceId;
            public string Username;
            public string Password;

            /// <summary>
            /// A code of the app's scheme that names neither workspace nor space; it only aligns
            /// spaces.
            /// </summary>
            public bool GenericCode;

            public bool HasUsernamePassword => !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);

            public bool IsLoggedInWithCorrectUser(SynergyUserState userState)
            {
                return userState.UserLoginState.Value >= SynergyUserState.LoginState.LoggedIn &&
                       userState.UserLoginName.Value == Username;
            }
        }

        private string _lmsPrefix;
        private string _autoTestPrefix;

        private DeepLinkStateHolder _deepLinkState;
        private SynergyUserState _userState;

        public void SetPrefix(string lmsPrefix, string autoTestPrefix)
        {
            _lmsPrefix = lmsPrefix;
            _autoTestPrefix = autoTestPrefix;
        }

        private async void Awake()
        {
            _deepLinkState = await SynergyStateManager.GetSingletonAsync<DeepLinkStateHolder>(this);
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            SynergyStateManager.Subscribe<CMDLineParamManager>(this, OnDeepLinkSpaceIdResult, _deepLinkState.DeepLinkSpaceIdResult);
        }

        private void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions<CMDLineParamManager>(this);
        }

        /// <summary>
        /// A deep link that resolved to a space is joined here.
        /// </summary>
        private void OnDeepLinkSpaceIdResult()
        {
            if (_deepLinkState.DeepLinkSpaceIdResult.Value != null)
            {
                _ = _deepLinkState.CallbackHandler.StartSessionWithQRResult();
            }
        }

        /// <summary>
        /// Runs the flow for a command-line argument that starts with the given prefix.
        /// </summary>
        public async void LaunchCMDLineFlow(string launchURL, string prefix)
        {
            try
            {
                await WaitForStateHolders();

                if (prefix == _autoTestPrefix)
                {
                    _userState.AutoTestMode.Set(true);
                    return;
                }

                if (_userState.OfflineMode.Value)
                {
                    Debug.LogError("[Training Launcher] Cannot perform auto launch while in offline mode! Skipping auto launch...");
                    _userState.AutolaunchState.Set(SynergyUserState.EAutolaunchState.Disabled);
                    return;
                }

                LaunchArguments launchArguments = await DecodeDeepLinkArgs(launchURL, true);
                if (launchArguments != null && !string.IsNullOrEmpty(launchArguments.SpaceId) &&
                    await LaunchIntoWorkspace(launchArguments, true))
                {
                    await LaunchIntoSpace(launchArguments, true);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            _userState?.AutolaunchState.Set(SynergyUserState.EAutolaunchState.Disabled);
        }

        /// <summary>
        /// Null for a link that is not of the app's scheme. A repeated query key throws.
        /// </summary>
        public async Task<LaunchArguments> DecodeDeepLinkArgs(string link, bool isAutoLaunch)
        {
            await WaitForStateHolders();

            if (string.IsNullOrEmpty(link) || (_lmsPrefix != null && !link.StartsWith(_lmsPrefix, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            if (isAutoLaunch)
            {
                _userState.AutolaunchState.Set(SynergyUserState.EAutolaunchState.DeterminingLoginFlowType);
            }

            var parameters = _deepLinkState.CallbackHandler.ExtractQueryParameters(link);
            parameters.TryGetValue("workspaceid", out string workspaceId);
            parameters.TryGetValue("spaceid", out string spaceId);
            parameters.TryGetValue("username", out string username);
            parameters.TryGetValue("password", out string password);

            return new LaunchArguments
            {
                WorkspaceId = workspaceId,
                SpaceId = spaceId,
                Username = username,
                Password = password,
                GenericCode = workspaceId == null && spaceId == null
            };
        }

        /// <summary>
        /// Logs in (with the link's user, or by waiting for the user), selects the link's workspace
        /// and waits for the lobby. False when the workspace is not accessible or the lobby
        /// connection failed.
        /// </summary>
        public async Task<bool> LaunchIntoWorkspace(LaunchArguments launchArguments, bool isAutoLaunch)
        {
            await WaitForStateHolders();

            if (launchArguments.HasUsernamePassword && !launchArguments.IsLoggedInWithCorrectUser(_userState))
            {
                if (isAutoLaunch)
                {
                    _userState.AutolaunchState.Set(SynergyUserState.EAutolaunchState.AutoLoggingIn);
                }

                _userState.CallbackHandler.IdentityServerLogin(new SynergyUserState.UsernamePasswordLoginInfo
                {
                    Username = launchArguments.Username,
                    Password = launchArguments.Password,
                    StayLoggedIn = false,
                    IsEditLocked = true
                });
            }
            else if (isAutoLaunch && _userState.UserLoginState.Value < SynergyUserState.LoginState.LoggedIn)
            {
                _userState.AutolaunchState.Set(SynergyUserState.EAutolaunchState.ManuallyLoggingIn);
            }

            // Manual login has no time limit other than the user's.
            await TaskUtil.WaitForCondition(() => _userState.UserLoginState.Value >= SynergyUserState.LoginState.LoggedIn, 600f);

            // The deep link manager finds, selects and waits for the workspace.
            if (!await GetComponent<DeepLinkManager>().SelectCorrectWorkspace(launchArguments.WorkspaceId))
            {
                MonoSingleton<PopupManager>.Instance.CallFadePopup(new PopupSettings
                {
                    Message = "You do not have access to the workspace the link leads to",
                    MessageType = PopupManager.MessageType.error,
                    ActiveTime = 5f
                });
                return false;
            }

            await TaskUtil.WaitForCondition(() => _userState.PhotonState.Value != SynergyUserState.PhotonConnectionState.NotConnected);

            return _userState.PhotonState.Value == SynergyUserState.PhotonConnectionState.Connected;
        }

        /// <summary>
        /// Joins the link's space; false when the space could not be found.
        /// </summary>
        public async Task<bool> LaunchIntoSpace(LaunchArguments launchArguments, bool isAutoLaunch)
        {
            await WaitForStateHolders();

            if (isAutoLaunch)
            {
                _userState.AutolaunchState.Set(SynergyUserState.EAutolaunchState.Launching);
            }

            // Set without notifying, so the deep-link listener above does not join a second time.
            _deepLinkState.DeepLinkSpaceIdResult.SetWithoutNotify(launchArguments.SpaceId);
            return await _deepLinkState.CallbackHandler.StartSessionWithQRResult();
        }

        private async Task WaitForStateHolders()
        {
            await TaskUtil.WaitForCondition(() => _deepLinkState?.CallbackHandler != null && _userState != null);
        }
    }
}
