/*
 * Central login and session state. It combines a callback interface through which UI actions
 * (login, logout, workspace choice, intro steps, account deletion) are requested, with the enums
 * that name flow, login, error, network and Photon stages. State fields hold the current value of
 * each. The fields are independent StateField instances, and the class enforces no order or
 * consistency between them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Synergy.StateManager;
using BelvoTo.InternalBackend;

namespace Synergy.SynergyAppState
{
    public class SynergyUserState : StateHolder<SynergyUserState>
    {
        /// <summary>
        /// Every method returns void except UserDelete, which returns a Task the caller can await.
        /// </summary>
        public interface ICallbackHandler
        {
            /// <summary>
            /// When a caller omits forced, the false default is taken from this declaration at the
            /// call site.
            /// </summary>
            void UserRequestVersionCheckRetry(bool forced = false);
            void UserSetFlowState(FlowState flowState);
            void UserSetIntroSubState(IntroSubState subState);
            void UserSetCreateArSubState(CreateArSpaceSubState subState);
            void UserSetUserLoginName(string username);
            void UserSetPasswordGiven(bool passwordEntered);
            /// <summary>
            /// Two login paths: EntraIdLogin takes a code and a verifier, and IdentityServerLogin
            /// takes a username and password. UserLoginType names the same two options plus
            /// Unknown.
            /// </summary>
            void EntraIdLogin(EntraIdLoginInfo loginInfo);
            void IdentityServerLogin(UsernamePasswordLoginInfo loginInfo);
            void UserLogout();
            void UserReLogin();
            Task UserDelete();
            void UserChangeWorkSpace();
            void UserSelectWorkSpace(WorkspaceAccess workSpaceAccess);
            void UserBackFromWorkSpaceSelect();

            void RequestStayLogin(bool enabled);

            void UserContinueFromControlExplanation();

            void UserContinueFromAvatarSelection();
            void UserEndIntro();

            void UserForgotPassword(string email);

            void InternalUserStateUnpacked();
            void PhotonParametersUnpacked();
        }

        public enum UserState
        {
            Confirmed,
            Unconfirmed,
            Unknown
        }

        public enum UserLoginType
        {
            Unknown,
            IdentityServer,
            EntraId,
        }

        public enum EAutolaunchState
        {
            Disabled,
            DeterminingLoginFlowType,
            AutoLoggingIn,
            ManuallyLoggingIn,
            Launching
        }
        /// <summary>
        /// Credentials for IdentityServerLogin, carried together with the StayLoggedIn and
        /// IsEditLocked options.
        /// </summary>
        public class UsernamePasswordLoginInfo
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public bool StayLoggedIn { get; set; }
            public bool IsEditLocked { get; set; }
        }
        /// <summary>
        /// Input for EntraIdLogin: a username, Code and Verifier strings, and the stay-logged-in
        /// choice.
        /// </summary>
        public class EntraIdLoginInfo
        {
            public string Username { get; set; }
            public string Code { get; set; }
            public string Verifier { get; set; }
            public bool StayLoggedIn { get; set; }
        }

        /// <summary>
        /// Held in UserFlowState; the intro and AR-space steps have their own sub-state enums and
        /// fields, set through UserSetIntroSubState and UserSetCreateArSubState.
        /// </summary>
        public enum FlowState
        {
            Normal,
            Offline,
            PrepareOfflineMode,
            ChangeToOfflineMode,
            ChangeToOnlineMode,
            Intro,
            EditAvatar,
            ChangeWorkspace,
            CreateARSpace,
            ScanQrCodeFromMenu,
            Session,
            FetchingUrlParameters
        }

        public enum IntroSubState
        {
            None,
            Login,
            ControlExplanation,
            WorkSpace,
            Avatar
        }

        public enum CreateArSpaceSubState
        {
            None,
            RunningARSetup,
            FinishedARSetup,
            Scan,
            Save,
            AnchorsOnly,
            ReviewAnchors,
            Failure,
            Done
        }

        /// <summary>
        /// Values follow declaration order from 0, so inserting or reordering members renumbers
        /// every later member wherever these are kept as integers.
        /// </summary>
        public enum LoginState
        {
            None,
            VersionCheckFailed,
            CheckingVersion,
            BadVersion,
            GoodVersion,
            HasRefreshToken,
            LoggedOutWithoutRefreshToken,
            UserRequestRecoveryMail,
            RecoveryMailSent,
            BadRecoveryMail,
            BookingDemoInProgress,
            ReLoginInProgress,
            AutoLoginUserInProgress,
            ManualLoginUserInProgress,
            UnpackingUserState,
            LoggedIn,
            WorkSpaceSelection,
            SelectedWorkSpace,
            UnpackingAppSettings,
            HasAppSettings,
            OfflineMode,
        }

        /// <summary>
        /// None stands for no error and is the value LatestLoginError is constructed with;
        /// LatestErrorText holds text beside it.
        /// </summary>
        public enum LoginError
        {
            None,
            WrongUsernameOrPassword,
            EmptyUsernameAndPassword,
            BadEmailForRecovery,
            TokenExpired,
            UnknownError,
            ServerNotResponding,
            InvalidClient,
            Cancelled,
            TlsTrustFailure,
            InvalidVersion,

            NoOrganizationInfoForUser,
            NoAppSettingsForWorkspace,

            VersionCheckFailed,
            UserLocked
        }

        /// <summary>
        /// Each member is a distinct power of two from 1 to 1024, so states can be OR-combined and
        /// tested with HasFlag: Connected | Joined is 272. There is no zero member. Dummy_All
        /// (0x7fffffff) sets all 31 low bits, covering all eleven flags.
        /// </summary>
        [Flags]
        public enum NetworkState
        {
            Disconnected = 1,
            TryingToConnect = 2,
            PreliminaryConnected = 4,
            TryingToJoinLobby = 8,
            Connected = 16,
            TryingToCreate = 32,
            Created = 64,
            TryingToJoin = 128,
            Joined = 256,
            Leaving = 512,
            ConnectionProblem = 1024,

            Dummy_All = 0x7fffffff
        }

        public enum PhotonConnectionState
        {
            NotConnected,

            Connected,

            Failed
        }

        public ICallbackHandler CallbackHandler;

        public StateField<FlowState> UserFlowState = new StateField<FlowState>(FlowState.Normal, null);
        public StateField<IntroSubState> UserIntroSubState = new StateField<IntroSubState>(IntroSubState.None, null);
        public StateField<CreateArSpaceSubState> UserCreateArSpaceSubState = new StateField<CreateArSpaceSubState>(CreateArSpaceSubState.None, null);

        public StateField<bool> UserWillAutoLogin = new StateField<bool>(false, null);
        public StateField<EAutolaunchState> AutolaunchState = new StateField<EAutolaunchState>(EAutolaunchState.Disabled, null);

        public StateField<bool> AutoTestMode = new StateField<bool>();
        public StateField<bool> OfflineMode = new StateField<bool>();

        public StateField<LoginState> UserLoginState = new StateField<LoginState>(LoginState.None, null);
        /// <summary>
        /// This state keeps the login name and only a flag for whether a password was entered,
        /// never the password text.
        /// </summary>
        public StateField<string> UserLoginName = new StateField<string>("", null);
        public StateField<bool> UserPasswordEntered = new StateField<bool>(false, null);
        public StateField<string> UserName = new StateField<string>("", null);
        public StateField<string> HashUserName = new StateField<string>("", null);

        /// <summary>
        /// Constructed with a new empty UserInfo, as SelectedWorkSpace is with a new
        /// WorkspaceAccess, unlike AppSettings and VersionResponse, which get null.
        /// </summary>
        public StateField<UserInfo> UserOrganizationInfo = new StateField<UserInfo>(new UserInfo(), null);

        public StateField<WorkspaceAccess> SelectedWorkSpace = new StateField<WorkspaceAccess>(new WorkspaceAccess(), null);

        public StateField<LoginError> LatestLoginError = new StateField<LoginError>(LoginError.None, null);
        public StateField<string> LatestErrorText = new StateField<string>("", null);

        public StateField<ApplicationSettings> AppSettings = new StateField<ApplicationSettings>(null, null);

        public StateField<VersionResponse> VersionResponse = new StateField<VersionResponse>(null, null);

        /// <summary>
        /// Constructed with the single Disconnected flag; because NetworkState is a flags enum, the
        /// value may hold a combination.
        /// </summary>
        public StateField<NetworkState> ConnectionState = new StateField<NetworkState>(NetworkState.Disconnected, null);
        public StateField<PhotonConnectionState> PhotonState = new StateField<PhotonConnectionState>(PhotonConnectionState.NotConnected, null);

        public enum LoadingBoxState
        {
            NotInsideLoadingBox,
            InsideLoadingBox
        }

        public StateField<LoadingBoxState> UserLoadingBoxState = new StateField<LoadingBoxState>(LoadingBoxState.NotInsideLoadingBox, null);

        public StateField<bool> BasicLightsActive = new StateField<bool>(true, null);

        public StateField<bool> CantConnectToHosts = new StateField<bool>(false, null);

		public StateField<bool> InTrainingMode = new StateField<bool>(false, null);

        public StateField<bool> DidFinishInitialLoadOfReception = new StateField<bool>(false, null);

        /// <summary>
        /// Like AutoTestMode and OfflineMode, built with the parameterless StateField constructor
        /// rather than an explicit value and null.
        /// </summary>
        public StateField<List<HostCheckItem>> BadHostChecks = new StateField<List<HostCheckItem>>();
    }
}
