/*
 * Runs the reception lobby: it places the avatar, loads or unloads the reception scene, shows a
 * spawn box while content loads, and watches for a new Photon game version. Initialize must be
 * called first. It hooks the match maker's room join and leave events and the content loader's
 * start and complete events, then waits for the state singletons and subscribes to login, flow, AR
 * setup and display name changes. Joining a room unloads the reception, and leaving one loads it
 * again unless the player is jumping between rooms. Pausing and resuming the app drive a VR
 * reposition check and an extra version check.
 */
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using BelvoTo.Multiplayer;
using Synergy.Common.Multiplayer;
using Synergy.Common.Setup;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using BelvoTo.Utilities;
using System;
using System.Threading.Tasks;
using BelvoTo.ContentSystem.Utilities;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.MenuSystem;
using Microsoft.MixedReality.Toolkit.Utilities;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Teleport;
using BelvoTo.InternalBackend;
using Photon.Pun;
using VRMeetingRoom.MRTKIntegration;
using BelvoTo.Synergy.Shared;
using Debug = UnityEngine.Debug;

namespace VRMeetingRoom.Lobby
{
    public class LobbyManager : MonoBehaviour
    {
        /// <summary>
        /// Pause length, compared in whole seconds, beyond which a VR user outside a session may be
        /// moved back in front of the login panel on resume.
        /// </summary>
        [Header("Settings")]
        [SerializeField] private float _vrFocusLostResetTimer = 10f; // seconds
        /// <summary>
        /// Minimum gap between app settings polls. RegularVersionChecker sleeps one second longer,
        /// so a poll made when its wait began is 1801 s old when the wait ends and passes the 1800
        /// s check.
        /// </summary>
        private const double GameVersionCheckIntervalSeconds = 1800; // 30 min
        
        [SerializeField] private Transform _userStartPoint2d;
        [SerializeField] private Transform _unknownUserStartPosition;
        [SerializeField] private Transform _knownUserStartPosition;

        /// <summary>
        /// Target used when the avatar is centred in front of the login panel.
        /// </summary>
        [SerializeField] private Transform _panelCenterPosition;

        private CommonSceneManager _sceneManager;
        private ReferenceManager _referenceManager;
        private IMatchMaker _matchMaker;
        private ContentSystemLoaderBase _contentSystemLoaderBase;

        private SpawnBox _spawnBox;

        private Coroutine _buzzRoutine;
        /// <summary>
        /// Skybox captured before the reception scene is unloaded and put back by
        /// ResetToDefaultLighting.
        /// </summary>
        private Material _receptionSkyboxMaterial;

        #region Cached State Managers

        private SynergySessionState _sessionState;
        private SynergyUserState _userState;
        private PlatformState _platformState;
        private SynergyBackendUserSettings _userSettings;

        #endregion

        /// <summary>
        /// Gates HideBoxAfterLoad. DoEnterLoadingBox clears it, so a load-complete callback does
        /// nothing until DoHideLoadingBox or a reception load sets it again.
        /// </summary>
        private bool _hideBox;

        private Stopwatch _vrFocusTimer;
        private readonly float _buzzDelay = 2.0f;
        private readonly float _buzzDuration = 1f;
        private readonly float _buzzAmplitude = 0.5f;

        /// <summary>
        /// MinValue makes the first delta far larger than the interval, so the first refreshable
        /// check polls at once.
        /// </summary>
        private DateTime _lastGameVersionCheck = DateTime.MinValue;
        private Coroutine _regularVersionChecker;
        /// <summary>
        /// Set when a new version arrived while a refresh was not allowed; the next check then
        /// polls regardless of the interval.
        /// </summary>
        private bool _forceVersionPoll;

        public void Initialize(ReferenceManager refManager)
        {
            _sceneManager = MonoSingleton<CommonSceneManager>.Instance;
            _referenceManager = refManager;

            _matchMaker = refManager.MatchMaker;
            _matchMaker.EventJoinRoomSucceeded += OnConnectedToRoom;
            _matchMaker.EventLeftRoom += OnDisconnectedFromRoom;

            _contentSystemLoaderBase = refManager.ContentSystemLoaderBase;
            _contentSystemLoaderBase.OnLoadingProcessStarted += DoEnterLoadingBox;
            _contentSystemLoaderBase.OnLoadingProcessComplete += DoHideLoadingBox;

            // The user state subscriptions and the version coroutine start only after
            // PlatformState exists, because handlers such as OnUserLoginStateChanged read
            // _platformState. Session state is fetched in the same chain, and user settings are
            // fetched independently.
            SynergyStateManager.WaitForSingleton<PlatformState>(this, () =>
            {
                _platformState = SynergyStateManager.GetSingleton<PlatformState>();
                SynergyStateManager.WaitForSingleton<SynergyUserState>(this, () =>
                {
                    _userState = SynergyStateManager.GetSingleton<SynergyUserState>();
                    SynergyStateManager.Subscribe<LobbyManager>(this, OnUserLoginStateChanged, _userState.UserLoginState);
                    SynergyStateManager.Subscribe<LobbyManager>(this, OnUserFlowStateChanged, _userState.UserFlowState);
                    SynergyStateManager.Subscribe<LobbyManager>(this, HandleReceptionLoadOnARStateChange, _userState.UserCreateArSpaceSubState);
                    // Any change to flow, login, connection or offline state triggers a version
                    // check, and the check itself decides whether to poll.
                    SynergyStateManager.Subscribe<LobbyManager>(this, CheckForGameVersionRefresh, _userState.UserFlowState, _userState.UserLoginState,
                                                                _userState.ConnectionState, _userState.OfflineMode);
                    
                    _regularVersionChecker = StartCoroutine(RegularVersionChecker());
                });
                SynergyStateManager.WaitForSingleton<SynergySessionState>(this, () => { _sessionState = SynergyStateManager.GetSingleton<SynergySessionState>(); });
            });
            SynergyStateManager.WaitForSingleton<SynergyBackendUserSettings>(this, () =>
            {
                _userSettings = SynergyStateManager.GetSingleton<SynergyBackendUserSettings>();
                SynergyStateManager.Subscribe<LobbyManager>(this, OnUserDisplayNameChanged, _userSettings.UserDisplayName);
            });
        }

        private IEnumerator RegularVersionChecker()
        {
            while (true)
            {
                yield return new WaitForSeconds((float)(GameVersionCheckIntervalSeconds + 1));
                CheckForGameVersionRefresh();
            }
        }

        /// <summary>
        /// A refresh is allowed only when the flow is Normal, the user is logged in and the
        /// connection state is at most 16.
        /// </summary>
        private bool IsGameVersionRefreshable()
        {
            if (_userState.UserFlowState.Value != SynergyUserState.FlowState.Normal ||
                _userState.UserLoginState.Value != SynergyUserState.LoginState.HasAppSettings ||
                _userState.ConnectionState.Value > SynergyUserState.NetworkState.Connected)
            {
                return false;
            }
            return true;
        }

        private void CheckForGameVersionRefresh()
        {
            if (!IsGameVersionRefreshable())
                return;
            DateTime now = DateTime.Now;
            double delta = (now - _lastGameVersionCheck).TotalSeconds;
            // Example: if the last poll was 1000 s ago and no poll is forced, this returns. After
            // 1800 s, or with _forceVersionPoll set, the time is stored, the flag is cleared and
            // settings are requested for the selected workspace.
            if (!_forceVersionPoll && delta < GameVersionCheckIntervalSeconds)
                return;
            _lastGameVersionCheck = now;
            _forceVersionPoll = false;
            PollAppSettings(_userState.SelectedWorkSpace.Value); 
        }

        private async void PollAppSettings(WorkspaceAccess value)
        {
            Debug.Log("Polling app settings");
            // The workspace is captured before the request so the callback can tell whether the
            // selection changed while the request was in flight.
            string workspaceId = value.WorkspaceId;
            ((BackendConnection)_referenceManager.ContentSystemManager
                .StorageManager)
                .GetApplicationSettings(settings =>
                {
                    Debug.Log($"Old game version: {PhotonNetwork.GameVersion} " + 
                        $"new {settings.photonGameVersion}");
                    // A reply is applied only when its version differs from the running one and
                    // the same workspace is still selected. Refreshability is checked again
                    // because the state may have changed while waiting.
                    if (settings.photonGameVersion != PhotonNetwork.GameVersion && 
                        workspaceId == _userState.SelectedWorkSpace.Value.WorkspaceId)
                    {
                        if (IsGameVersionRefreshable())
                        {
                            Debug.Log("Applying new app settings " + settings.photonGameVersion);
                            // Both values are set as one callback, so subscribers reacting to
                            // UnpackingAppSettings already see the new settings.
                            SynergyStateManager.CallbackAsOne(() =>
                            {
                                _userState.AppSettings.Set(settings);
                                _userState.UserLoginState.Set(SynergyUserState.LoginState.UnpackingAppSettings);
                            });
                        }
                        else
                        {
                            Debug.Log("Postpone update of game version");
                            // The update is deferred: the next CheckForGameVersionRefresh, from a
                            // state change, the timer or an app resume, polls again without
                            // waiting for the interval.
                            _forceVersionPoll = true;
                        }
                    }
                },
                    error => Debug.Log("Failed to refresh app settings " + error),
                    _ => { });
        }

        /// <summary>
        /// RunningARSetup unloads the reception scene and FinishedARSetup loads it. Other sub-states
        /// leave it as it is.
        /// </summary>
        private void HandleReceptionLoadOnARStateChange()
        {
            // Acts only while the flow is CreateARSpace; the null-conditional reads make it do
            // nothing before _userState is set.
            if (_userState?.UserFlowState?.Value == SynergyUserState.FlowState.CreateARSpace)
            {
                if (_userState?.UserCreateArSpaceSubState?.Value == SynergyUserState.CreateArSpaceSubState.RunningARSetup)
                {
                    HandleReceptionSceneLoading(false);
                }
                else if (_userState?.UserCreateArSpaceSubState?.Value == SynergyUserState.CreateArSpaceSubState.FinishedARSetup)
                {
                    HandleReceptionSceneLoading(true);
                }
            }
        }

        private void Start()
        {
            // The basic lighting recorded here is what ResetToDefaultLighting restores after the
            // reception scene loads.
            LightingStateHelper.RecordBasicLightingState();
        }

        private void OnDestroy()
        {
            if (_regularVersionChecker != null)
            {
                StopCoroutine(_regularVersionChecker);
                _regularVersionChecker = null;
            }
            
            // Drops the state subscriptions registered for this instance in Initialize.
            SynergyStateManager.ClearAllSubscriptions<LobbyManager>(this);

            if (_matchMaker != null)
            {
                _matchMaker.EventJoinRoomSucceeded -= OnConnectedToRoom;
                _matchMaker.EventLeftRoom -= OnDisconnectedFromRoom;
            }
            _contentSystemLoaderBase.OnLoadingProcessStarted -= DoEnterLoadingBox;
            _contentSystemLoaderBase.OnLoadingProcessComplete -= DoHideLoadingBox;
        }

        private void OnUserLoginStateChanged()
        {
            // Placement starts without being awaited, so the code below runs while the delayed
            // avatar move is still pending.
            if (_userState.UserLoginState.Value == SynergyUserState.LoginState.HasAppSettings) SetInitialPlacement();
            
            Debug.Log("LobbyManager OnUserLoginStateChanged: " + _userState.UserLoginState.Value);

            if (_userState.UserLoginState.Value == SynergyUserState.LoginState.UnpackingAppSettings)
            {
                ApplicationSettings appSettings = _userState.AppSettings.Value;
                
                // Networking is started from here now with photons parameters
                _referenceManager.SynergyMultiplayer.SetPhotonParameters(appSettings);
                // Settings are applied to multiplayer before the callback handler is told they are
                // unpacked.
                _userState.CallbackHandler.PhotonParametersUnpacked();
            }

            // A logged-out user on a non-2D platform is moved to face the login panel.
            if (_userState.UserLoginState.Value == SynergyUserState.LoginState.LoggedOutWithoutRefreshToken && !_platformState.Is2dPlatform)
            {
                CenterAvatarInFrontOfLoginPanel();
            }
        }

        private async Task CenterAvatarInFrontOfLoginPanel()
        {
            // Moves the avatar at once and again after the avatar wait. MoveAvatar drops the y
            // Euler angle, while the later moves use the full rotation.
            MoveAvatar(_panelCenterPosition.position, _panelCenterPosition.eulerAngles);
            await MoveAfterAvatarChangedAsync(_panelCenterPosition);
        }

        private void OnUserFlowStateChanged()
        {
            Debug.Log("UserFlowState changed to " + _userState.UserFlowState);
            UpdateControllerHintVisibility();
        }

        private void OnUserDisplayNameChanged()
        {
            string displayName = _userSettings?.UserDisplayName.Value;
            _matchMaker.UserDisplayName = displayName;
            // The name is also stored in PlayerPrefs so it persists between sessions.
            PlayerPrefs.SetString("Prefs_Username_k10bg091j2b", displayName);
        }

        // This function is used to position the users depending on how they arrived to the reception
        private async Task SetInitialPlacement()
        {
            Transform startposition = GetStartPosition();

            MoveAvatar(startposition.position, startposition.eulerAngles);
            await MoveAfterAvatarChangedAsync(startposition);
        }

        private void UpdateControllerHintVisibility()
        {
            // Intro shows the hints and schedules a controller rumble; every other flow state
            // hides them.
            if (_userState.UserFlowState.Value == SynergyUserState.FlowState.Intro)
            {
                TriggerControllerHints();
                return;
            }
            
            HintHolder.ShowControllerHints(false);
        }

        /// <summary>
        /// Priority: the 2D point first, then the known-user point for any flow other than Intro,
        /// otherwise the unknown-user point.
        /// </summary>
        private Transform GetStartPosition()
        {
            if (_platformState.Is2dPlatform)
            {
                return _userStartPoint2d;
            }

            if (_userState.UserFlowState.Value != SynergyUserState.FlowState.Intro)
            {
                return _knownUserStartPosition;
            }
            return _unknownUserStartPosition;
        }

        private void TriggerControllerHints()
        {
            HintHolder.ShowControllerHints(true);
            _buzzRoutine = StartCoroutine(DelayedControllerBuzz());
        }

        private IEnumerator DelayedControllerBuzz()
        {
            // After 2 s, both controllers rumble for 1 s at half amplitude, but only when the
            // device manager singleton is an MRTKDeviceManager.
            yield return new WaitForSeconds(_buzzDelay);
            MRTKDeviceManager mrtkDeviceManager = ((MonoSingleton<BaseXRDeviceManager>.Instance) as MRTKDeviceManager);
            if (mrtkDeviceManager != null)
            {
                mrtkDeviceManager.ActivateControllerRumble(_buzzDuration, _buzzAmplitude, Handedness.Both);
            }
        }

        private void OnConnectedToRoom()
        {
            // Joining a room unloads the reception scene.
            HandleReceptionSceneLoading(false);
        }

        private void ShowLoadingBoxOnReceptionLoad()
        {
            // Picks the first SpawnBox found. _hideBox is set so that the HideBoxAfterLoad call at
            // the end of the reception load can hide it. With no box, the avatar is not moved and
            // the loading box state is left as it was.
            _spawnBox = null;
            _hideBox = true;
            SpawnBox[] spawnBoxes = FindObjectsOfType<SpawnBox>();
            if (spawnBoxes.Length > 0)
            {
                _spawnBox = spawnBoxes[0];
                RenderBoxModel();
                MoveAvatar(_spawnBox.transform.position, _spawnBox.transform.eulerAngles);
                _userState.UserLoadingBoxState.Set(SynergyUserState.LoadingBoxState.InsideLoadingBox);
            }
        }
        
        private void DoEnterLoadingBox()
        {
            _hideBox = false;
            EnterLoadingBox();
        }

        private void DoHideLoadingBox()
        {
            _hideBox = true;
            HideBoxAfterLoad();
        }

        private void RenderBoxModel()
        {
            // In VR the box model stays hidden; only other platforms show it.
            if (_platformState.IsVR.Value)
            {
                return;
            }
            _spawnBox?.ShowModel();
        }

        private void EnterLoadingBox()
        {
            _spawnBox = null;
            // The state is set even when no box exists; in that case the avatar is not moved.
            _userState.UserLoadingBoxState.Set(SynergyUserState.LoadingBoxState.InsideLoadingBox);
            // Each player gets a box by Photon actor number: actor 1 takes index 0, and actor 5
            // with three boxes takes 4 % 3 = 1. Max keeps the index from going negative.
            int spawnBoxIndex = Mathf.Max(PhotonNetwork.LocalPlayer.ActorNumber - 1, 0);
            SpawnBox[] spawnBoxes = FindObjectsOfType<SpawnBox>();
            if (spawnBoxes.Length > 0)
            {
                int boxCount = spawnBoxes.Length;
                int index = spawnBoxIndex % boxCount;
                _spawnBox = spawnBoxes[index];
                MoveAvatar(_spawnBox.transform.position, _spawnBox.transform.eulerAngles);
            }
            RenderBoxModel();
            MonoSingleton<ContentSpaceManager>.Instance.Loader.RegisterLoadingCompleteCallback(HideBoxAfterLoad, true); // Hide loading box when teleport in complete
            MoveLoadingView();
        }

        /// <summary>
        /// Load path: show the loading box, load the scene, place the avatar again, restore
        /// lighting, hide the box and mark the first reception load as done. Unload path: keep the
        /// current skybox if none is kept yet, unload the scene and release unused assets.
        /// </summary>
        private async void HandleReceptionSceneLoading(bool load)
        {
            if (_sceneManager == null)
            {
                Debug.LogError("CommonSceneManager reference not set to an instance");
                return;
            }
            if (load)
            {
                ShowLoadingBoxOnReceptionLoad();
                await _sceneManager.LoadReceptionScene();
                // Need to move the avatar again, since the scene move operator spawns us back to the 0,0,0 position
                await MovePlayerToStartPos();
                ResetToDefaultLighting();
                HideBoxAfterLoad();
                _userState.DidFinishInitialLoadOfReception.Set(true);
            }
            else
            {
                if (_receptionSkyboxMaterial == null && RenderSettings.skybox != null)
                {
                    _receptionSkyboxMaterial = RenderSettings.skybox;
                }
                await _sceneManager.UnloadReceptionScene();
                
                Resources.UnloadUnusedAssets();
            }
        }

        private void ResetToDefaultLighting()
        {
            if (_receptionSkyboxMaterial != null)
            {
                RenderSettings.skybox = _receptionSkyboxMaterial;
            }
            LightingStateHelper.RestoreBasicLightingState();
        }

        private async Task MovePlayerToStartPos()
        {
            // Unlike SetInitialPlacement, this skips the immediate MoveAvatar and relies only on
            // the two moves in MoveAfterAvatarChanged.
            Transform startposition = GetStartPosition();
            await MoveAfterAvatarChangedAsync(startposition);
        }

        private void OnDisconnectedFromRoom()
        {
            // Nothing is reloaded while the app is quitting.
            if (PlatformState.IsQuitting)
            {
                return;
            }
            
            // During a jump to another room, the player waits in a loading box instead of
            // returning to the reception.
            if (MonoSingleton<SynergyMultiplayerManager>.Instance.IsJumping)
            {
                EnterLoadingBox();
                ResetToDefaultLighting();
                return;
            }
            
            HandleReceptionSceneLoading(true);
        }

        private async Task MoveAfterAvatarChangedAsync(Transform startPos)
        {
            // Wraps the coroutine in a Task: the callback completes the TaskCompletionSource after
            // the second move, so async callers can await it.
            var tcs = new TaskCompletionSource<bool>();
            StartCoroutine(MoveAfterAvatarChanged(startPos, () => { tcs.SetResult(true); }));
            await tcs.Task;
        }

        // The avatar changes do not happen instantly so we need to wait a couple of frames for the correct avatar to appear
        private IEnumerator MoveAfterAvatarChanged(Transform startPos, Action onFinished)
        {
            if (_referenceManager.NavigationInputBase != null)
            {
                _referenceManager.NavigationInputBase.SetPlayerPlacement(startPos.position, startPos.forward);
            }

            // The position is set both before and after the 0.2 s wait, so the avatar that appears
            // in the meantime still ends up at the start point.
            MonoSingleton<BaseXRDeviceManager>.Instance.SetPositionAndRotation(startPos.position, startPos.eulerAngles);

            // Wait for avatar to load before teleportation
            yield return new WaitForSeconds(0.2f);

            MonoSingleton<BaseXRDeviceManager>.Instance.SetPositionAndRotation(startPos.position, startPos.eulerAngles);

            onFinished?.Invoke();
        }

        private static void MoveAvatar(Vector3 position, Vector3 rotation)
        {
            // Drops the y Euler component and keeps x and z, so (10, 90, 0) becomes (10, 0, 0).
            if (rotation != Vector3.zero)
            {
                rotation = new Vector3(rotation.x, 0, rotation.z);
            }
            MonoSingleton<BaseXRDeviceManager>.Instance.SetPositionAndRotation(position, rotation);
        }

        private void MoveLoadingView()
        {
            Transform teleportTransform = MonoSingleton<BaseXRDeviceManager>.Instance.GetBaseTransform();
            Transform head = MonoSingleton<BaseXRDeviceManager>.Instance.GetHeadTransform();

            // The panel is placed 2.5 units ahead in VR and 3.5 units otherwise.
            float distance = _platformState.IsVR ? 2.5f : 3.5f;

            // Inactive children are included because the UI may be hidden at this point.
            ContentLoaderUI loadingUI = MonoSingleton<ContentSpaceManager>.Instance.GetComponentInChildren<ContentLoaderUI>(true);

            Vector3 directionFacing = head.forward;
            // Starts from the head's position at the rig base's height and adds the full head
            // forward, tilt included. A head at (1, 1.7, 0) facing (0, 0, 1), with the base at y
            // 0, gives (1, 0, 2.5) in VR. The UI is then turned to face back toward the user.
            Vector3 newViewPosition = head.position.WithY(teleportTransform.position.y) + directionFacing * distance;
            loadingUI.gameObject.SetActive(true);
            loadingUI.ShowAtLocation(newViewPosition, directionFacing * -1);

        }

        private void HideBoxAfterLoad()
        {
            // Runs only when hiding is allowed and a box is held. Clearing _spawnBox at the end
            // turns repeat calls into no-ops.
            if (!_hideBox)
            {
                return;
            }
            if (_spawnBox == null)
            {
                return;
            }
            // Unlike MoveLoadingView, this lookup skips inactive children, so a UI that is already
            // hidden is left alone.
            var loadingUI = MonoSingleton<ContentSpaceManager>.Instance.GetComponentInChildren<ContentLoaderUI>();
            if (loadingUI != null)
            {
                loadingUI.gameObject.SetActive(false);
            }
            _spawnBox.HideModel();
            _spawnBox = null;
            _userState.UserLoadingBoxState.Set(SynergyUserState.LoadingBoxState.NotInsideLoadingBox);
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            // Pausing starts the focus timer; resuming checks whether to reposition a VR user and
            // also runs a version check.
            if (pauseStatus)
            {
                StartVrFocusTimer();
            }
            else
            {
                CheckIfRepositionVrPlayer();
                CheckForGameVersionRefresh();
            }
        }

        private void StartVrFocusTimer()
        {
            if (_platformState.IsVR.Value == false)
            {
                return;
            }

            // Any running timer is dropped so the pause is measured from now.
            if (_vrFocusTimer != null)
            {
                _vrFocusTimer?.Stop();
                _vrFocusTimer = null;
            }
            _vrFocusTimer = new Stopwatch();
            _vrFocusTimer.Start();
        }

        private void CheckIfRepositionVrPlayer()
        {
            if (_platformState.IsVR.Value == false)
            {
                return;
            }

            if (_vrFocusTimer is null)
            {
                return;
            }

            _vrFocusTimer.Stop();
            // Elapsed time is truncated to whole seconds: a pause of 10.9 s gives 10, which does
            // not exceed the default of 10 and so causes no move.
            int duration = (int)_vrFocusTimer.Elapsed.TotalSeconds;
            // Users in a session are left where they are.
            if (_sessionState.UserInSessionState.Value)
            {
                return;
            }
            if (duration <= _vrFocusLostResetTimer)
            {
                return;
            }

            // When a floor is found under the player's head, the user is left in place and not
            // moved.
            if (MonoSingleton<TeleportManager>.Instance.GetFloorPositionAtPlayersHead(out Vector3 _))
            {
                return;
            }

            Debug.Log("Repositioning VR player after having put the headset back on...");
            CenterAvatarInFrontOfLoginPanel();
        }
    }
}
