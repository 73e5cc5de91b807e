/*
 * Scene bootstrap built on the shared setup script: it finds optional scene components, sets
 * platform-dependent limits, and wires app state to hands, offline mode and video.
 * FindSceneReferences caches components into properties and leaves null any that are absent.
 * InitSceneComponents initialises the components it finds, each behind a null check, and reads the
 * command-line intent for offline mode, auto-launch and auto-test into SynergyUserState. It then
 * subscribes three handlers to that state. These keep the local hands, their lighting and the
 * online or offline mode in step as connection, loading-box, login and flow values change.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Modules.RemoteVideoSystem;
using Modules.StreamingConnectionManager;
using Synergy.Common.Multiplayer;
using Synergy.Common.Multiplayer.Avatars;
using Synergy.Common.Setup;
using Synergy.Common.VideoChat;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.ContentSystem.ErrorHandling;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Synergy.Common.MRTKIntegration;
using BelvoTo.Synergy.Shared.DeepLink;
using BelvoTo.Synergy.Shared.Network;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using VRMeetingRoom.Avatar;
using VRMeetingRoom.Lobby;
using VRMeetingRoom.UI.Keyboard;
using Synergy.Modules.PopupSystem;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.ContentSystem.PermissionSystem;

namespace VRMeetingRoom
{
    public class ReferenceManager : CommonSetupScript
    {
        [SerializeField] private Transform _vrUiParent;
        private SynergyUserState _userState;
        private PlatformState _platformState;
        private bool _handsSpawned;
        /// <summary>
        /// Static, so other code can reach the UI parent without a reference to this instance; it
        /// is set in FindSceneReferences.
        /// </summary>
        public static Transform VRUIParent { get; private set; }
        public ContentErrorUIManager ContentErrorManager { get; private set; }
        public LobbyManager LobbyManager { [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")] get; private set; }
        public VRKeyboard Keyboard { get; private set; }
        public HandSpawnerAndTracker HandSpawn { get; private set; }
        public MRTK_HandPoseTrigger HandPoseTrigger { get; private set; }
        public ObjectSpawner Spawner { get; private set; }
        public UserNameManager UserNameManager { get; private set; }
        public PermissionConfig PermissionConfig { get; private set; }
        public PhotonOfflineModeHandler PhotonOfflineModeHandler { get; private set; }
        public VideoChatScreenController VideoChatScreenController { get; private set; }
        public AgoraConnectionManager AgoraConnectionManager { get; private set; }
        public RemoteVideoManager RemoteVideoManager { get; private set; }

        /// <summary>
        /// Desktop players and the editor are capped at 60 frames per second before the base setup
        /// runs; other platforms keep their default.
        /// </summary>
        protected override void Awake()
        {
            if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer || Application.isEditor)
            {
                Application.targetFrameRate = 60;
            }
            base.Awake();
        }

        /// <summary>
        /// The order matters. The platform state is read before memory monitoring, and
        /// AgoraConnectionManager.Init runs before RemoteVideoManager.Init, which is handed that
        /// manager.
        /// </summary>
        protected override void InitSceneComponents()
        {
            Debug.Log("ReferenceManager InitSceneComponents on platform " + PlatformSpecificSetup.Instance.PlatformType);
            base.InitSceneComponents();

            if (PhotonOfflineModeHandler != null)
            {
                PhotonOfflineModeHandler.Init(MatchMaker);
            }

            if (UserNameManager != null)
            {
                UserNameManager.Init();
            }

            // Must be read before SetupMemoryMonitoring, which checks IsVelbebexHeadset on Android.
            _platformState = SynergyStateManager.GetSingleton<PlatformState>(true);

            SetupMemoryMonitoring();

            // Content and memory errors get a handler here only in the editor, debug builds and
            // desktop players.
            if (Application.isEditor || Debug.isDebugBuild || Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer)
            {
                // Content errors are wrapped in an exception carrying the error's text, so they
                // appear as logged exceptions.
                ContentErrorManager.OnDisplayError += OnDisplayContentError;
                ContentErrorManager.OnDisplayMemoryError += memoryError => OnDisplayMemoryError(memoryError);
            }

            PhotonManager.ResetPhotonIDs();

            if (Keyboard != null)
            {
                Debug.Log("Setting up keyboard");
                Keyboard.Setup();
            }
            else
            {
                Debug.Log("Keyboard NULL");
            }

            if (LobbyManager != null)
            {
                LobbyManager.Initialize(this);
            }
            // The delegate looks up the device manager singleton on every call instead of keeping
            // one reference.
            MRPlatformReferences.SetCameraPositionDelegate(() => MonoSingleton<BaseXRDeviceManager>.Instance.GetLogicalCameraTransform());


            RuntimePlatform platform = Application.platform;

            _userState = SynergyStateManager.GetSingleton<SynergyUserState>(true);
            // A null user state skips all flag handling and subscriptions and only logs an error.
            if (_userState != null)
            {
                bool wantsOfflineMode = MonoSingleton<SpecialStateEntryPoint>.Instance.CheckForOfflineMode();
                bool autoLaunchCommandLineFlagPresent = MonoSingleton<SpecialStateEntryPoint>.Instance.CheckForLmsAutoStartParams();
                bool wantsAutoTest = MonoSingleton<SpecialStateEntryPoint>.Instance.CheckForAutoTestParams();
                // Offline mode wins over auto-launch: the flag is cleared and a popup tells the
                // user, so AutolaunchState becomes Disabled.
                if (autoLaunchCommandLineFlagPresent && wantsOfflineMode)
                {
                    Debug.LogError("[Training Launcher] Cannot perform auto launch while in offline mode! Skipping auto launch...");
                    RequestPopupSettings setts = new RequestPopupSettings()
                    {
                        Header = "Offline mode",
                        Message = "Auto launch is not supported in offline mode",
                        MessageType = PopupManager.MessageType.error,
                        Buttons = new() { new("Ok", null) }
                    };
                    MonoSingleton<PopupManager>.Instance.CallRequestPopup(setts);
                    autoLaunchCommandLineFlagPresent = false;
                }
                // Example: the auto-launch flag alone gives DeterminingLoginFlowType. If offline
                // mode is also requested, the flag was cleared above, which gives Disabled.
                _userState.AutolaunchState.Set(autoLaunchCommandLineFlagPresent ? SynergyUserState.EAutolaunchState.DeterminingLoginFlowType : SynergyUserState.EAutolaunchState.Disabled);
                _userState.AutoTestMode.Set(wantsAutoTest);
                _userState.OfflineMode.Set(wantsOfflineMode);
                // All three state flags are written before any mode change or special flow starts.
                if (wantsOfflineMode)
                {
                    ChangeToOfflineMode();
                }
                // Each flow whose flag is present runs (auto-launch not in offline mode, cleared above).
                if (autoLaunchCommandLineFlagPresent)
                {
                    MonoSingleton<SpecialStateEntryPoint>.Instance.RunLmsAutoStart();
                }
                if (wantsAutoTest)
                {
                    MonoSingleton<SpecialStateEntryPoint>.Instance.RunAutoTestMode();
                }
                // Each subscription is keyed to this component: SpawnHands follows the connection
                // state, ChangeLoadingAvatarHands the loading box and lights, and
                // ChangeOfflineMode the login and flow state.
                SynergyStateManager.Subscribe<ReferenceManager>(this, SpawnHands, _userState.ConnectionState);
                SynergyStateManager.Subscribe<ReferenceManager>(this, ChangeLoadingAvatarHands, _userState.UserLoadingBoxState, _userState.BasicLightsActive);
                SynergyStateManager.Subscribe<ReferenceManager>(this, ChangeOfflineMode, _userState.UserLoginState, _userState.UserFlowState);
            }
            else
            {
                Debug.LogError("Reference Manager could not get user state");
            }
            Debug.Log("ReferenceManager InitSceneComponents complete");
            if (HandPoseTrigger != null)
            {
                // HandSpawn is passed as found and may be null if the scene has no spawner.
                HandPoseTrigger.Initialize(HandSpawn, MatchMaker);
            }
            UserManager.AutoStart();
            if (VideoChatScreenController != null)
            {
                // The video chat controller receives RemoteVideoManager before that manager's own
                // Init call below.
                VideoChatScreenController.Init(RemoteVideoManager);
            }
            if (AgoraConnectionManager != null)
            {
                AgoraConnectionManager.Init(MultiplayerStateManager);
            }
            if (RemoteVideoManager != null)
            {
                RemoteVideoManager.Init(AgoraConnectionManager, MultiplayerStateManager, MultiplayerManager);
            }
        }

        /// <summary>
        /// The editor is handled first and returns with an 8 GiB (8,589,934,592 bytes) limit. Other
        /// desktop players get the same limit, and iOS uses a reader built without a limit
        /// argument.
        /// </summary>
        private void SetupMemoryMonitoring()
        {
            if (Application.isEditor)
            {
                MemoryManager.SetMemoryReader(new DefaultMemoryReader(8d * 1024 * 1024 * 1024));
                return;
            }

            if (Application.platform == RuntimePlatform.Android)
            {
                // Android limits differ by headset: 300 MiB (314,572,800 bytes) on Velbebex, 200 MiB
                // otherwise.
                if (_platformState.IsVelbebexHeadset)
                {
                    MemoryManager.SetMemoryReader(new AndroidMemoryReader(300L * 1024 * 1024));
                }
                else
                {
                    // 200 MiB is 209,715,200 bytes.
                    MemoryManager.SetMemoryReader(new AndroidMemoryReader(200L * 1024 * 1024));

                }
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                MemoryManager.SetMemoryReader(new IosMemoryReader());
            }
            else
            {
                MemoryManager.SetMemoryReader(new DefaultMemoryReader(8d * 1024 * 1024 * 1024));
            }
        }

        private static void OnDisplayMemoryError(MemoryError memoryError)
        {
            Debug.LogError(memoryError);
        }

        private static void OnDisplayContentError(SynergyHttpError synergyHttpError)
        {
            Debug.LogException(new Exception(synergyHttpError.ToString()));
        }

        /// <summary>
        /// Each property stays null when no matching object exists. VideoChatScreenController and
        /// RemoteVideoManager are found even on inactive objects; the other searches cover active
        /// objects only.
        /// </summary>
        protected override void FindSceneReferences()
        {
            Debug.Log("ReferenceManager FindSceneReferences");
            base.FindSceneReferences();
            VRUIParent = _vrUiParent;
            ContentErrorManager = FindObjectOfType<ContentErrorUIManager>();
            // The VR keyboard is looked up only when the base setup has a KeyboardManager.
            // Otherwise Keyboard is null, and InitSceneComponents logs this and skips it.
            if (KeyboardManager != null)
            {
                Debug.Log("Looking for VRKeyboard");
                Keyboard = PlatformSpecifics.GetSetupObjectWithComponent<VRKeyboard>();
            }
            else
            {
                Debug.Log("Skipping VR Keyboard");
                Keyboard = null;
            }

            Debug.Log("VRKeyboard found: " + (Keyboard != null ? Keyboard.name : "NULL"));

            LobbyManager = FindObjectOfType<LobbyManager>();

            HandSpawn = FindObjectOfType<HandSpawnerAndTracker>();
            HandPoseTrigger = FindObjectOfType<MRTK_HandPoseTrigger>();
            Spawner = FindObjectOfType<ObjectSpawner>();

            // Taken from this GameObject rather than searched for across the scene.
            UserNameManager = GetComponent<UserNameManager>();

            PermissionConfig = FindObjectOfType<PermissionConfig>();

            PhotonOfflineModeHandler = FindObjectOfType<PhotonOfflineModeHandler>();
            VideoChatScreenController = FindObjectOfType<VideoChatScreenController>(true);
            AgoraConnectionManager = FindObjectOfType<AgoraConnectionManager>();
            RemoteVideoManager = FindObjectOfType<RemoteVideoManager>(true);

            // The instance is read and discarded; only the access itself takes effect.
            CurrentPlayerSettings _ = MonoSingleton<CurrentPlayerSettings>.Instance;
        }

        /// <summary>
        /// _handsSpawned makes repeated notifications at the same connection level do nothing. The
        /// first connect calls Initialize, and later reconnects reactivate hands for the
        /// controllers present.
        /// </summary>
        private void SpawnHands()
        {
            if (HandSpawn == null)
            {
                return;
            }
            // Any state at or below TryingToConnect counts as disconnected; states between that and
            // Connected change nothing.
            if (_handsSpawned && _userState.ConnectionState.Value <= SynergyUserState.NetworkState.TryingToConnect)
            {
                _handsSpawned = false;
                HandSpawn.RemoveHands();
            }
            else if (!_handsSpawned && _userState.ConnectionState.Value >= SynergyUserState.NetworkState.Connected)
            {
                _handsSpawned = true;
                if (HandSpawn.Initialized)
                {
                    HandSpawn.ActivateHandsForAvailableControllers();
                }
                else
                {
                    HandSpawn.Initialize(this);
                }
            }
        }

        /// <summary>
        /// Light probes stay on unless the user is inside the loading box without basic lights.
        /// Example: inside the box with lights off gives false; inside with lights on, or outside,
        /// gives true. Both hands always get the same value.
        /// </summary>
        private void ChangeLoadingAvatarHands()
        {
            if (HandSpawn == null || HandSpawn.avatar == null)
            {
                return;
            }

            bool isLoading = _userState.UserLoadingBoxState.Value == SynergyUserState.LoadingBoxState.InsideLoadingBox;
            bool hasBasicLights = _userState.BasicLightsActive.Value;

            HandSpawn.avatar.LeftHand.AvatarHandVisuals.SetLightProbeMode(hasBasicLights || !isLoading);
            HandSpawn.avatar.RightHand.AvatarHandVisuals.SetLightProbeMode(hasBasicLights || !isLoading);
        }

        /// <summary>
        /// Acts only once login has reached HasAppSettings; flow states other than the two mode
        /// changes are ignored.
        /// </summary>
        private void ChangeOfflineMode()
        {
            if (_userState.UserLoginState.Value != SynergyUserState.LoginState.HasAppSettings)
            {
                return;
            }

            switch (_userState.UserFlowState.Value)
            {
                case SynergyUserState.FlowState.ChangeToOfflineMode:
                    ChangeToOfflineMode();
                    break;
                case SynergyUserState.FlowState.ChangeToOnlineMode:
                    ChangeToOnlineMode();
                    break;
            }
        }

        /// <summary>
        /// Called at startup for the offline command-line flag and later from flow-state changes.
        /// Photon connects in offline mode only if a handler was found.
        /// </summary>
        private void ChangeToOfflineMode()
        {
            SpecialStateEntryPoint.SetupOfflineMode(_userState);
            if (PhotonOfflineModeHandler != null)
            {
                PhotonOfflineModeHandler.ConnectWithOfflineMode(true);
            }
        }

        /// <summary>
        /// Only the app state is switched here; the Photon handler is not called.
        /// </summary>
        private void ChangeToOnlineMode()
        {
            SpecialStateEntryPoint.SetupOnlineMode(_userState);
        }
    }
}
