using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;

namespace Synergy.Common.Setup
{
    /// <summary>
    /// Runs the user's login against the backend: version check, sign-in, user info, workspace and
    /// application settings, in the order of SynergyUserState.LoginState. It answers the user
    /// state's callbacks and hands the backend client its access token.
    /// </summary>
    public class UserManager : MonoBehaviour, SynergyUserState.ICallbackHandler
    {
        private const string StayLoggedInPref = "milarex_stay_logged_in";
        private const string LastWorkspacePref = "milarex_last_workspace";
        private const string TokenPath = "/auth/token";

        private static readonly HttpClient Http = new HttpClient();

        private SynergyUserState _userState;
        private StorageManager _storageManager;
        private IMatchMaker _matchMaker;
        private SynergyUserState.UsernamePasswordLoginInfo _credentials;
        private string _accessToken;
        private DateTime _tokenExpires;

        /// <summary>
        /// Answers the user state's callbacks from the start on: offline mode logs the user in
        /// while the scene starts, before AutoStart.
        /// </summary>
        private void Awake()
        {
            SynergyStateManager.WaitForSingleton<SynergyUserState>(this, () =>
            {
                _userState = SynergyStateManager.GetSingleton<SynergyUserState>();
                _userState.CallbackHandler = this;
            });
        }

        /// <summary>
        /// Starts the login; in offline mode the start has already set the user up, so nothing is
        /// asked of the server.
        /// </summary>
        public void AutoStart()
        {
            _storageManager = CommonSetupScript.StaticReference.ContentSystemManager.StorageManager;
            _storageManager.OnEndPointsChanged += versionResponse => _userState.VersionResponse.Set(versionResponse);

            _matchMaker = CommonSetupScript.StaticReference.MatchMaker;
            if (_matchMaker != null)
            {
                // The user's network state follows the match maker's; both enums share their
                // values, the sign-in states (negative) have no network meaning.
                _matchMaker.ConnectionStateChanged += (current, previous) =>
                {
                    if ((int)current > 0)
                    {
                        _userState.ConnectionState.Set((SynergyUserState.NetworkState)(int)current);
                    }
                };
            }

            if (_userState.OfflineMode.Value)
            {
                return;
            }
            CheckVersion();
        }

        /// <summary>
        /// The token getter handed to the backend client: the current token, or a new one signed
        /// in with the remembered credentials once it has expired.
        /// </summary>
        public async Task<string> GetAccessToken(CancellationToken cancellationToken)
        {
            if (_accessToken != null && DateTime.UtcNow < _tokenExpires)
            {
                return _accessToken;
            }
            if (_credentials == null)
            {
                return null;
            }
            (bool ok, _) = await SignIn(_credentials, cancellationToken);
            return ok ? _accessToken : null;
        }

        private async void CheckVersion()
        {
            _userState.UserLoginState.Set(SynergyUserState.LoginState.CheckingVersion);
            SynergyHttpError versionError = null;
            bool accepted = await _storageManager.CheckVersion(null, error =>
            {
                versionError = error;
                return false;
            });
            if (!accepted)
            {
                bool obsolete = versionError?.StatusCode == SynergyErrorStatus.VersionObsolete;
                _userState.LatestLoginError.Set(obsolete ? SynergyUserState.LoginError.InvalidVersion : SynergyUserState.LoginError.VersionCheckFailed);
                _userState.LatestErrorText.Set(versionError?.UserMessage ?? "");
                _userState.UserLoginState.Set(obsolete ? SynergyUserState.LoginState.BadVersion : SynergyUserState.LoginState.VersionCheckFailed);
                return;
            }
            _userState.UserLoginState.Set(SynergyUserState.LoginState.GoodVersion);
            // Without remembered credentials the login panel takes over.
            _userState.UserLoginState.Set(_credentials != null ? SynergyUserState.LoginState.HasRefreshToken : SynergyUserState.LoginState.LoggedOutWithoutRefreshToken);
            if (_credentials != null)
            {
                Login(_credentials, SynergyUserState.LoginState.AutoLoginUserInProgress);
            }
        }

        /// <summary>
        /// Signs in at the identity server the version check named (POST /auth/token with the
        /// user's name and password). Returns whether a token came, and the error of a refusal.
        /// </summary>
        private async Task<(bool, SynergyUserState.LoginError)> SignIn(SynergyUserState.UsernamePasswordLoginInfo login, CancellationToken cancellationToken)
        {
            string identityServer = _userState.VersionResponse.Value?.identityServerBaseUrl ?? _storageManager.GetEndpointURL();
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "username", login.Username ?? "" },
                { "password", login.Password ?? "" },
            });
            try
            {
                HttpResponseMessage response = await Http.PostAsync(identityServer.TrimEnd('/') + TokenPath, form, cancellationToken);
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.BadRequest)
                {
                    return (false, SynergyUserState.LoginError.WrongUsernameOrPassword);
                }
                if (!response.IsSuccessStatusCode)
                {
                    return (false, SynergyUserState.LoginError.ServerNotResponding);
                }
                JObject token = JObject.Parse(await response.Content.ReadAsStringAsync());
                _accessToken = (string)token["access_token"];
                _tokenExpires = DateTime.UtcNow.AddSeconds(((int?)token["expires_in"] ?? 0) - 30);
                return (true, SynergyUserState.LoginError.None);
            }
            catch (HttpRequestException e)
            {
                Debug.LogWarning("Sign-in failed: " + e.Message);
                return (false, SynergyUserState.LoginError.ServerNotResponding);
            }
        }

        private async void Login(SynergyUserState.UsernamePasswordLoginInfo login, SynergyUserState.LoginState progressState)
        {
            _userState.UserLoginState.Set(progressState);
            (bool ok, SynergyUserState.LoginError error) = await SignIn(login, CancellationToken.None);
            if (!ok)
            {
                _credentials = null;
                _accessToken = null;
                _userState.LatestLoginError.Set(error);
                _userState.UserLoginState.Set(SynergyUserState.LoginState.LoggedOutWithoutRefreshToken);
                return;
            }
            _credentials = login;
            _userState.LatestLoginError.Set(SynergyUserState.LoginError.None);
            _userState.UserLoginName.Set(login.Username);
            _userState.UserLoginState.Set(SynergyUserState.LoginState.UnpackingUserState);
            UnpackUserState();
        }

        private async void UnpackUserState()
        {
            (UserInfo info, SynergyHttpError error) = await _storageManager.GetUserInformationAsync(CancellationToken.None);
            if (error != null)
            {
                _userState.LatestLoginError.Set(SynergyUserState.LoginError.UnknownError);
                _userState.LatestErrorText.Set(error.UserMessage);
                _userState.UserLoginState.Set(SynergyUserState.LoginState.LoggedOutWithoutRefreshToken);
                return;
            }
            _userState.UserName.Set(info.DisplayName ?? "");
            _userState.UserOrganizationInfo.Set(info);
            // The player settings read the user's data in this state and answer with
            // InternalUserStateUnpacked.
            _userState.UserLoginState.Set(SynergyUserState.LoginState.LoggedIn);
        }

        public void InternalUserStateUnpacked()
        {
            // Offline, the start has chosen the offline workspace.
            if (_userState.OfflineMode.Value)
            {
                return;
            }
            WorkspaceAccess[] workspaces = AvailableWorkspaces();
            if (workspaces.Length == 0)
            {
                _userState.LatestLoginError.Set(SynergyUserState.LoginError.NoOrganizationInfoForUser);
                _userState.UserLoginState.Set(SynergyUserState.LoginState.LoggedOutWithoutRefreshToken);
                return;
            }
            // The only workspace, or the one chosen last time, is taken without asking.
            string lastWorkspace = PlayerPrefs.GetString(LastWorkspacePref, "");
            WorkspaceAccess known = workspaces.Length == 1 ? workspaces[0] : workspaces.FirstOrDefault(w => w.WorkspaceId == lastWorkspace);
            if (known != null)
            {
                UserSelectWorkSpace(known);
                return;
            }
            _userState.UserLoginState.Set(SynergyUserState.LoginState.WorkSpaceSelection);
        }

        private WorkspaceAccess[] AvailableWorkspaces()
        {
            OrganizationAccess[] organizations = _userState.UserOrganizationInfo.Value?.UserAccessResponse?.organizationAccess;
            return organizations == null ? new WorkspaceAccess[0] : organizations.Where(o => o.Workspaces != null).SelectMany(o => o.Workspaces).ToArray();
        }

        public void UserSelectWorkSpace(WorkspaceAccess workSpaceAccess)
        {
            _userState.SelectedWorkSpace.Set(workSpaceAccess);
            _storageManager.SetWorkspace(workSpaceAccess.WorkspaceId);
            PlayerPrefs.SetString(LastWorkspacePref, workSpaceAccess.WorkspaceId);
            _userState.UserLoginState.Set(SynergyUserState.LoginState.SelectedWorkSpace);
            _storageManager.GetApplicationSettings(settings =>
                {
                    // The lobby applies the Photon parameters in this state and answers with
                    // PhotonParametersUnpacked.
                    SynergyStateManager.CallbackAsOne(() =>
                    {
                        _userState.AppSettings.Set(settings);
                        _userState.UserLoginState.Set(SynergyUserState.LoginState.UnpackingAppSettings);
                    });
                },
                error =>
                {
                    _userState.LatestLoginError.Set(SynergyUserState.LoginError.NoAppSettingsForWorkspace);
                    _userState.LatestErrorText.Set(error.UserMessage);
                    _userState.UserLoginState.Set(SynergyUserState.LoginState.WorkSpaceSelection);
                },
                null);
        }

        public void PhotonParametersUnpacked()
        {
            _userState.UserLoginState.Set(SynergyUserState.LoginState.HasAppSettings);
        }

        public void IdentityServerLogin(SynergyUserState.UsernamePasswordLoginInfo loginInfo)
        {
            RequestStayLogin(loginInfo.StayLoggedIn);
            Login(loginInfo, SynergyUserState.LoginState.ManualLoginUserInProgress);
        }

        public void EntraIdLogin(SynergyUserState.EntraIdLoginInfo loginInfo)
        {
            // The backend signs users in with name and password only.
            Debug.LogError("Entra ID sign-in is not offered by this backend");
            _userState.LatestLoginError.Set(SynergyUserState.LoginError.InvalidClient);
            _userState.UserLoginState.Set(SynergyUserState.LoginState.LoggedOutWithoutRefreshToken);
        }

        public void UserReLogin()
        {
            if (_credentials != null)
            {
                _accessToken = null;
                Login(_credentials, SynergyUserState.LoginState.ReLoginInProgress);
            }
        }

        public void UserLogout()
        {
            _credentials = null;
            _accessToken = null;
            _userState.SelectedWorkSpace.Set(null);
            _userState.UserName.Set("");
            _userState.UserLoginState.Set(SynergyUserState.LoginState.LoggedOutWithoutRefreshToken);
        }

        public Task UserDelete()
        {
            Debug.LogError("Deleting users is not offered by this backend");
            return Task.CompletedTask;
        }

        public void UserRequestVersionCheckRetry(bool forced = false)
        {
            CheckVersion();
        }

        public void UserChangeWorkSpace()
        {
            _userState.UserFlowState.Set(SynergyUserState.FlowState.ChangeWorkspace);
            _userState.UserLoginState.Set(SynergyUserState.LoginState.WorkSpaceSelection);
        }

        public void UserBackFromWorkSpaceSelect()
        {
            _userState.UserFlowState.Set(SynergyUserState.FlowState.Normal);
            if (_userState.SelectedWorkSpace.Value != null && _userState.AppSettings.Value != null)
            {
                _userState.UserLoginState.Set(SynergyUserState.LoginState.HasAppSettings);
            }
        }

        public void RequestStayLogin(bool enabled)
        {
            PlayerPrefs.SetInt(StayLoggedInPref, enabled ? 1 : 0);
        }

        public void UserSetFlowState(SynergyUserState.FlowState flowState) => _userState.UserFlowState.Set(flowState);

        public void UserSetIntroSubState(SynergyUserState.IntroSubState subState) => _userState.UserIntroSubState.Set(subState);

        public void UserSetCreateArSubState(SynergyUserState.CreateArSpaceSubState subState) => _userState.UserCreateArSpaceSubState.Set(subState);

        public void UserSetUserLoginName(string username) => _userState.UserLoginName.Set(username);

        public void UserSetPasswordGiven(bool passwordEntered) => _userState.UserPasswordEntered.Set(passwordEntered);

        public void UserContinueFromControlExplanation() => _userState.UserIntroSubState.Set(SynergyUserState.IntroSubState.WorkSpace);

        public void UserContinueFromAvatarSelection() => UserEndIntro();

        public void UserEndIntro()
        {
            _userState.UserIntroSubState.Set(SynergyUserState.IntroSubState.None);
            _userState.UserFlowState.Set(SynergyUserState.FlowState.Normal);
        }

        public void UserForgotPassword(string email)
        {
            // The backend sends no recovery mails.
            _userState.UserLoginState.Set(SynergyUserState.LoginState.UserRequestRecoveryMail);
            _userState.UserLoginState.Set(SynergyUserState.LoginState.BadRecoveryMail);
        }
    }
}
