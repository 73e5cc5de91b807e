using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using BelvoTo.UnityUtil;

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
        private const string RefreshTokenPref = "milarex_refresh_token";
        private const string VersionResponsePref = "milarex_version_response";
        private const string TokenPath = "/auth/token";
        private const string RecoveryMailPath = "/auth/recovery-mail";
        private const string AccountPath = "/auth/account";

        private static readonly HttpClient Http = new HttpClient();

        private SynergyUserState _userState;
        private StorageManager _storageManager;
        private IMatchMaker _matchMaker;
        private SynergyUserState.UsernamePasswordLoginInfo _credentials;
        private string _accessToken;
        private string _refreshToken;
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
        /// asked of the server and the version answer kept online stands in for it.
        /// </summary>
        public void AutoStart()
        {
            _storageManager = CommonSetupScript.StaticReference.ContentSystemManager.StorageManager;
            // The version answer is kept for offline mode, which asks no server for it (the QuickAR
            // environment it names).
            _storageManager.OnEndPointsChanged += versionResponse =>
            {
                PlayerPrefs.SetString(VersionResponsePref, JsonHelper.ToJson(versionResponse));
                _userState.VersionResponse.Set(versionResponse);
            };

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
                _userState.VersionResponse.Set(JsonHelper.FromJson<VersionResponse>(PlayerPrefs.GetString(VersionResponsePref, "{}")));
                return;
            }
            CheckVersion();
        }

        /// <summary>
        /// The token getter handed to the backend client: the current token, or a new one signed
        /// in with the remembered credentials or refresh token once it has expired.
        /// </summary>
        public async Task<string> GetAccessToken(CancellationToken cancellationToken)
        {
            if (_accessToken != null && DateTime.UtcNow < _tokenExpires)
            {
                return _accessToken;
            }
            Dictionary<string, string> renewal = RenewalForm();
            if (renewal == null)
            {
                return null;
            }
            (bool ok, _) = await SignIn(renewal, cancellationToken);
            return ok ? _accessToken : null;
        }

        /// <summary>
        /// The sign-in that renews the user's token: the remembered name and password, else the
        /// refresh token; null when there is neither.
        /// </summary>
        private Dictionary<string, string> RenewalForm()
        {
            if (_credentials != null)
            {
                return new Dictionary<string, string> { { "username", _credentials.Username ?? "" }, { "password", _credentials.Password ?? "" } };
            }
            return string.IsNullOrEmpty(_refreshToken) ? null : new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", _refreshToken } };
        }

        private string IdentityServer()
        {
            return (_userState.VersionResponse.Value?.identityServerBaseUrl ?? _storageManager.GetEndpointURL()).TrimEnd('/');
        }

        /// <summary>
        /// Keeps the refresh token for the next start only while the user chose to stay logged in.
        /// </summary>
        private void StoreRefreshToken(string refreshToken)
        {
            _refreshToken = refreshToken;
            PlayerPrefs.SetString(RefreshTokenPref, PlayerPrefs.GetInt(StayLoggedInPref, 0) == 1 ? refreshToken ?? "" : "");
            PlayerPrefs.Save();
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
            // A user who chose to stay logged in kept a refresh token from the last start.
            if (_credentials == null && _refreshToken == null && PlayerPrefs.GetInt(StayLoggedInPref, 0) == 1)
            {
                _refreshToken = PlayerPrefs.GetString(RefreshTokenPref, "");
            }
            // Without remembered credentials or refresh token the login panel takes over.
            Dictionary<string, string> renewal = RenewalForm();
            _userState.UserLoginState.Set(renewal != null ? SynergyUserState.LoginState.HasRefreshToken : SynergyUserState.LoginState.LoggedOutWithoutRefreshToken);
            if (renewal != null)
            {
                Login(renewal, SynergyUserState.LoginState.AutoLoginUserInProgress, _credentials);
            }
        }

        /// <summary>
        /// Signs in at the identity server the version check named (POST /auth/token with the
        /// user's name and password, a refresh token or an Entra ID code). Returns whether a token
        /// came, and the error of a refusal: a wrong password, or a spent or expired grant.
        /// </summary>
        private async Task<(bool, SynergyUserState.LoginError)> SignIn(Dictionary<string, string> grant, CancellationToken cancellationToken)
        {
            try
            {
                HttpResponseMessage response = await Http.PostAsync(IdentityServer() + TokenPath, new FormUrlEncodedContent(grant), cancellationToken);
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.BadRequest)
                {
                    return (false, grant.ContainsKey("password") ? SynergyUserState.LoginError.WrongUsernameOrPassword : SynergyUserState.LoginError.TokenExpired);
                }
                if (!response.IsSuccessStatusCode)
                {
                    return (false, SynergyUserState.LoginError.ServerNotResponding);
                }
                JObject token = JObject.Parse(await response.Content.ReadAsStringAsync());
                _accessToken = (string)token["access_token"];
                _tokenExpires = DateTime.UtcNow.AddSeconds(((int?)token["expires_in"] ?? 0) - 30);
                StoreRefreshToken((string)token["refresh_token"]);
                return (true, SynergyUserState.LoginError.None);
            }
            catch (HttpRequestException e)
            {
                Debug.LogWarning("Sign-in failed: " + e.Message);
                return (false, SynergyUserState.LoginError.ServerNotResponding);
            }
        }

        /// <summary>
        /// Signs in with the grant and goes on to the user's data; credentials are remembered for
        /// renewals when the grant was their password.
        /// </summary>
        private async void Login(Dictionary<string, string> grant, SynergyUserState.LoginState progressState, SynergyUserState.UsernamePasswordLoginInfo credentials = null)
        {
            _userState.UserLoginState.Set(progressState);
            (bool ok, SynergyUserState.LoginError error) = await SignIn(grant, CancellationToken.None);
            if (!ok)
            {
                _credentials = null;
                _accessToken = null;
                StoreRefreshToken(null);
                _userState.LatestLoginError.Set(error);
                _userState.UserLoginState.Set(SynergyUserState.LoginState.LoggedOutWithoutRefreshToken);
                return;
            }
            _credentials = credentials;
            _userState.LatestLoginError.Set(SynergyUserState.LoginError.None);
            if (grant.TryGetValue("username", out string username))
            {
                _userState.UserLoginName.Set(username);
            }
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
            // A refresh token names no user; the server's answer does.
            if (string.IsNullOrEmpty(_userState.UserLoginName.Value))
            {
                _userState.UserLoginName.Set(info.Username ?? "");
            }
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
            var grant = new Dictionary<string, string> { { "username", loginInfo.Username ?? "" }, { "password", loginInfo.Password ?? "" } };
            Login(grant, SynergyUserState.LoginState.ManualLoginUserInProgress, loginInfo);
        }

        /// <summary>
        /// The Entra ID sign-in page gave the user a code for the verifier's challenge; the
        /// identity server trades the code and verifier for a token.
        /// </summary>
        public void EntraIdLogin(SynergyUserState.EntraIdLoginInfo loginInfo)
        {
            RequestStayLogin(loginInfo.StayLoggedIn);
            var grant = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "username", loginInfo.Username ?? "" },
                { "code", loginInfo.Code ?? "" },
                { "code_verifier", loginInfo.Verifier ?? "" },
            };
            Login(grant, SynergyUserState.LoginState.ManualLoginUserInProgress);
        }

        public void UserReLogin()
        {
            Dictionary<string, string> renewal = RenewalForm();
            if (renewal != null)
            {
                _accessToken = null;
                Login(renewal, SynergyUserState.LoginState.ReLoginInProgress, _credentials);
            }
        }

        public void UserLogout()
        {
            _credentials = null;
            _accessToken = null;
            StoreRefreshToken(null);
            _userState.SelectedWorkSpace.Set(null);
            _userState.UserName.Set("");
            _userState.UserLoginState.Set(SynergyUserState.LoginState.LoggedOutWithoutRefreshToken);
        }

        /// <summary>
        /// Deletes the signed-in user's account at the identity server, then logs out.
        /// </summary>
        public async Task UserDelete()
        {
            var request = new HttpRequestMessage(HttpMethod.Delete, IdentityServer() + AccountPath);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessToken(CancellationToken.None));
            try
            {
                HttpResponseMessage response = await Http.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    Debug.LogError("Deleting the account was refused: " + (int)response.StatusCode);
                    return;
                }
            }
            catch (HttpRequestException e)
            {
                Debug.LogError("Deleting the account failed: " + e.Message);
                return;
            }
            UserLogout();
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
            StoreRefreshToken(_refreshToken);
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

        /// <summary>
        /// Asks the identity server to mail the address a link to set a new password.
        /// </summary>
        public async void UserForgotPassword(string email)
        {
            _userState.UserLoginState.Set(SynergyUserState.LoginState.UserRequestRecoveryMail);
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "email", email ?? "" } });
            try
            {
                HttpResponseMessage response = await Http.PostAsync(IdentityServer() + RecoveryMailPath, form);
                if (response.IsSuccessStatusCode)
                {
                    _userState.UserLoginState.Set(SynergyUserState.LoginState.RecoveryMailSent);
                    return;
                }
                _userState.LatestLoginError.Set(SynergyUserState.LoginError.BadEmailForRecovery);
            }
            catch (HttpRequestException e)
            {
                Debug.LogWarning("Recovery mail failed: " + e.Message);
                _userState.LatestLoginError.Set(SynergyUserState.LoginError.ServerNotResponding);
            }
            _userState.UserLoginState.Set(SynergyUserState.LoginState.BadRecoveryMail);
        }
    }
}
