/*
 * Switches the app between a virtual view and camera-based AR for content spaces, and keeps the
 * shared platform, user and alignment state in step with that switch. When a content space loads,
 * the manager decides whether to enter AR. Entering AR covers the screen, initializes the XR
 * loader if needed, marks the platform sub-state as AR, attaches feathered meshes and a plane
 * manager, then polls the AR session until it tracks or fails. Changes in the alignment state
 * drive a small state machine: a requesting state picks the manual or QR system and moves to
 * Aligning, which starts that system. QR scanning ends by setting the state to Aligned. On the
 * master client, locally detected planes are batched and sent about every 3 seconds through the
 * multiplayer state manager, and plane batches received from it rebuild meshes keyed by trackable
 * id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.CVI;
using DG.Tweening;
using Microsoft.MixedReality.Toolkit;
using Photon.Pun;
using Synergy.Common;
using Synergy.Common.Multiplayer;
using Synergy.Modules.PopupSystem;
using Synergy.Platforms.AugmentedReality.Model;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.XR.Management;
using BelvoTo.ContentSystem;
using BelvoTo.Multiplayer;
using BelvoTo.Synergy.Common.MRTKIntegration;
using BelvoTo.Synergy.Shared.Tools;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

using Debug = UnityEngine.Debug;

namespace Synergy.Platforms.AugmentedReality
{
    /// <summary>
    /// Scene-wide singleton that holds the AR Foundation components, the alignment controllers and
    /// the fade overlay; other code reaches the AR Foundation components through
    /// GetArFoundationObjects.
    /// </summary>
    public class ArManager : MonoSingleton<ArManager>
    {
        /// <summary>
        /// Outcome of entering AR: CheckArSubSystem returns CameraPermissionNotGranted when
        /// permission is still missing after a one-second grace, and returns Failure when the
        /// session is unsupported, needs an install, or has not tracked within 60 seconds.
        /// </summary>
        public enum ARChangeResult
        {
            Success,
            CameraPermissionNotGranted,
            Failure
        }

        /// <summary>
        /// Seconds the overlay alpha takes to go from 1 to 0 in HideFadeOverlay, after a 0.01 s
        /// delay.
        /// </summary>
        private const float FadeDuration = 0.1f;

        [Header("AR Foundation")]
        [SerializeField] private ARSession _arSession;
        [SerializeField] private ARRaycastManager _arRaycastManager;
        [SerializeField] private ARCameraManager _arCameraManager;
        [SerializeField] private ARSessionOrigin _arSessionOrigin;
        [SerializeField] private AROcclusionManager _arOcclusionManager;
        /// <summary>
        /// Prefab the ARPlaneManager spawns for planes this device detects itself.
        /// </summary>
        [SerializeField] private GameObject _onSitePlanePrefab;
        /// <summary>
        /// Prefab instantiated for planes received from other clients; UpdateArPlane reads a
        /// MeshFilter and a MeshRenderer from it.
        /// </summary>
        [SerializeField] private GameObject _offSitePlanePrefab;

        [Header("Alignment")]
        [SerializeField] private ManualAlignmentController _manualAlignmentController;
        [SerializeField] private QrAlignmentController _qrAlignmentController;

        [Header("Mesh")]
        [SerializeField] private Material _featheredMeshMaterial;

        [Header("Fade")]
        [SerializeField] private Canvas _fadeCanvas;
        [SerializeField] private Image _fadeImage;
        
        [Header("Environment")]
        [SerializeField] private GameObject _lightSetup;

        private SynergyUserState _userState;
        /// <summary>
        /// Last connection state seen by OnConnectionStateChanged, kept so that a drop out of
        /// Connected can be told apart from other transitions.
        /// </summary>
        private SynergyUserState.NetworkState _currentNetworkState = SynergyUserState.NetworkState.Disconnected;
        private PlatformState _platformState;
        /// <summary>
        /// Created and published in Awake; its AlignmentState is the value that
        /// OnAnchorAlignmentStateChanged reacts to.
        /// </summary>
        private AnchorAlignmentState _anchorAlignmentState;
        private AnchorGuidanceController _guidanceController;
        private MultiplayerStateManager _multiplayerStateManager;

        private GameObject _arPlanesParent;
        /// <summary>
        /// Pending batch of local plane changes; it is created on the first change after a send and
        /// reset to null by the scheduled send.
        /// </summary>
        private ArPlanesUpdate _arPlaneUpdatesToSend;
        /// <summary>
        /// Game time before which new local plane changes only join the pending batch instead of
        /// scheduling another send.
        /// </summary>
        private float _arPlanesNextScheduledUpdate;
        /// <summary>
        /// Maps a remote plane's trackable id to the MeshFilter of its instance, so later updates
        /// reuse that object and removals can find it.
        /// </summary>
        private readonly Dictionary<string, MeshFilter> _arPlaneMeshFilters = new Dictionary<string, MeshFilter>();

        /// <summary>
        /// Async so it can await the state singletons. The alignment state is set up before the
        /// first await, and the subscriptions are registered only after both singletons resolve, so
        /// those callbacks never see a null _userState or _platformState.
        /// </summary>
        private async void Awake()
        {
            _anchorAlignmentState = new AnchorAlignmentState();
            _anchorAlignmentState.Publish(true);

            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            // Mesh subsystem support is sampled once here and stored for other code to read.
            _platformState.IsMeshSubsystemSupported.Set(IsMeshSubsystemSupported());

            SynergyStateManager.Subscribe<ArManager>(this, OnConnectionStateChanged, _userState.ConnectionState);
            SynergyStateManager.Subscribe<ArManager>(this, OnPlatformSubStateChanged, _platformState.PlatformSubState);
            SynergyStateManager.Subscribe<ArManager>(this, OnAnchorAlignmentStateChanged, _anchorAlignmentState.AlignmentState);

            MonoSingleton<ContentSpaceManager>.Instance.ContentSpaceLoaded += OnSpaceLoaded;
            MonoSingleton<ContentSpaceManager>.Instance.ContentSpaceUnloading += ContentSpaceDeactivated;

            // The guidance controller is used only to install the cancel action for QR
            // realignment.
            _guidanceController = FindObjectOfType<AnchorGuidanceController>();
            
            _multiplayerStateManager = FindObjectOfType<MultiplayerStateManager>();
            _multiplayerStateManager.ArPlanesUpdated += OnRemotePlanesChanged;
        }

        /// <summary>
        /// Enters AR only for spaces that CheckIfShouldSwapToARMode accepts. The player is moved to
        /// the start position when no SpaceAlignmentPose is stored, or when the manager is missing.
        /// Any result other than Success sends the user back to the lobby with an error popup.
        /// </summary>
        private async void OnSpaceLoaded(ContentSpace contentSpace)
        {
            if (CheckIfShouldSwapToARMode(contentSpace))
            {
                var result = await ChangeToArMode(MonoSingleton<ContentSpaceManager>.SafeInstance?.SpaceAlignmentPose == null);
                if (result != ARChangeResult.Success)
                {
                    ExitArModeReturnToLobby("Failed to start AR mode");
                }
            }
        }

        /// <summary>
        /// VR devices skip the camera entirely: the environment is hidden and the AR lights are
        /// switched on. On other platforms the black overlay and spinner are opened before the
        /// first await, and the finally block closes them whatever the outcome, including
        /// exceptions. StartARSubSystemsIos runs on every non-VR platform that reaches this point,
        /// not only iOS.
        /// </summary>
        public async Task<ARChangeResult> ChangeToArMode(bool movePlayerToStartPosition = false)
        {
            if (_platformState.IsVR)
            {
                MonoSingleton<ContentSpaceManager>.Instance.TurnOffEnvironment(true);
                ToggleARLightSetup(true);
                return ARChangeResult.Success;
            }

            SynergyPopup progressPopup = null;
            try
            {
                ShowFadeOverlay();
                progressPopup = MonoSingleton<PopupManager>.Instance.CallProgressSpinner("Starting camera");
                progressPopup.RemoveTranslucency();

                await StartARSubSystemsIos();
                var result = await CheckArSubSystem();
                if (result == ARChangeResult.Success)
                {
                    // The player move and the AR lights happen only after the session reports
                    // tracking, so a failed start leaves both untouched.
                    if (movePlayerToStartPosition)
                    {
                        MonoSingleton<ContentSpaceManager>.Instance.MovePlayerToStartPosition();
                    }

                    ToggleARLightSetup(true);
                }
                return result;
            }
            finally
            {
                // The null check covers a failure in ShowFadeOverlay or CallProgressSpinner, which
                // happens before the popup exists.
                if (progressPopup != null)
                {
                    progressPopup.ClosePopup();
                }

                HideFadeOverlay();
            }
        }

        private void ToggleARLightSetup(bool on)
        {
            _lightSetup.SetActive(on);
        }

        /// <summary>
        /// Full exit: the sub-state returns to Virtual, the QR creation flow and lights are turned
        /// off, the anchor system is stopped and the multiplayer room is left. A popup appears only
        /// when an error text is passed; an empty string still shows one, while an unplanned
        /// disconnect passes nothing.
        /// </summary>
        public void ExitArModeReturnToLobby(string error = null)
        {
            // Stop listen to planes
            _platformState.PlatformSubState.Set(PlatformState.SubState.Virtual);
            
            // Stop QR flow
            _platformState.IsARQuickARCreationFlow.Set(false);
            
            ToggleARLightSetup(false);

            MonoSingleton<ContentSpaceManager>.Instance.StopAnchorSystem();
            MatchMakerReference.Implementation.LeaveRoom();

            if (error != null)
            {
                // Show error message
                var settings = new RequestPopupSettings
                {
                    Header = "Error",
                    Message = error,
                    MessageType = PopupManager.MessageType.error,
                    Buttons = new List<PopupButton>
                    {
                        new PopupButton("Ok")
                    }
                };
                MonoSingleton<PopupManager>.Instance.CallRequestPopup(settings);
            }
        }

        /// <summary>
        /// Same state and light changes as ExitArModeReturnToLobby, but the anchor system and the
        /// room are left running and no popup is shown.
        /// </summary>
        public void TurnOffArModeSoft()
        {
            // Stop listen to planes
            _platformState.PlatformSubState.Set(PlatformState.SubState.Virtual);

            // Stop QR flow
            _platformState.IsARQuickARCreationFlow.Set(false);

            ToggleARLightSetup(false);
        }

        #region Alignment

        /// <summary>
        /// Installed as the guidance cancel button during QR realignment. Content is shown again,
        /// and on iOS the master position is declared stable, as SwapToQrMode does. The finally
        /// block resets the alignment and guidance flow even if cancelling the scan throws.
        /// </summary>
        private void CancelQrRealignment()
        {
            try
            {
                _qrAlignmentController.CancelScanning();
                MonoSingleton<ContentSpaceManager>.Instance.ToggleContent(true);
                if (_platformState.IsIOS)
                {
                    MonoSingleton<ContentSpaceManager>.Instance.OnMasterPositionStabilized();
                }
            }
            finally
            {
                // Reset alignment state to Ready so the app can resume normal anchor handling
                _anchorAlignmentState.AlignmentState.Set(AnchorAlignmentState.EAlignmentState.Aligned);
                _anchorAlignmentState.GuidanceFlow.Set(AnchorAlignmentState.EGuidanceFlow.None);
            }
        }

        /// <summary>
        /// On iOS it first waits for the AR session to track, and ignores the result. Content is
        /// made visible before placement starts so the user can see what they are positioning.
        /// </summary>
        private async Task StartManualAlignment()
        {
            if (_platformState.IsIOS)
            {
                await CheckArSubSystem();
            }

            MonoSingleton<ContentSpaceManager>.Instance.ToggleContent(true);

            if (_manualAlignmentController != null)
            {
                _manualAlignmentController.StartManualPlacement();
            }
        }

        private void CancelManualAlignment()
        {
            if (_manualAlignmentController != null)
            {
                _manualAlignmentController.CancelManualPlacement();
            }
        }

        #endregion

        /// <summary>
        /// Runs when a space unloads: remote plane objects are destroyed and any running manual
        /// placement is cancelled, so nothing carries over to the next space.
        /// </summary>
        private void ContentSpaceDeactivated(ContentSpace obj)
        {
            ClearArPlanes();
            CancelManualAlignment();
        }

        #region Callbacks

        /// <summary>
        /// _currentNetworkState is updated before the early returns, so the previous state stays
        /// accurate even for ignored callbacks. The callback is handled only inside an AR space, or
        /// with no space loaded while the sub-state is AR. Example: Connected to Leaving shows the
        /// black screen and also exits to the lobby, because Leaving is not Connected.
        /// </summary>
        private void OnConnectionStateChanged()
        {
            var previousState = _currentNetworkState;
            _currentNetworkState = _userState.ConnectionState.Value;

            var currentContentSpace = MonoSingleton<ContentSpaceManager>.SafeInstance?.CurrentContentSpace;

            // Ignore this callback when this client in inside a createAR space without anchor  
            // (connecting to room which will lead to a new contentSpace)
            if (currentContentSpace != null)
            {
                if (!currentContentSpace.IsARSpace)
                {
                    return;
                }
            }
            // Or we're moving from Mars/lobby/scenery space to new scenery/graphs/CreateARSpace 
            // (connecting to room which will lead to a new contentSpace)
            else if (_platformState.PlatformSubState.Value != PlatformState.SubState.AR)
            {
                return;
            }
            
            if (_userState.ConnectionState.Value == SynergyUserState.NetworkState.Leaving)
            {
                // Fire-and-forget: the overlay task runs on its own while the exit below proceeds.
                ShowBlackScreenWhileLeavingSpace();
            }

            if (previousState == SynergyUserState.NetworkState.Connected &&
                _userState.ConnectionState.Value != SynergyUserState.NetworkState.Connected)
            {
                // Unplanned disconnect
                ExitArModeReturnToLobby();
            }
        }

        /// <summary>
        /// Any change of platform sub-state, in either direction, drops the tool currently in use.
        /// </summary>
        private void OnPlatformSubStateChanged()
        {
            ToolManager.StaticReference.RemoveCurrentTool();
        }

        /// <summary>
        /// Each requesting state records the system in AlignmentSystem and then sets AlignmentState
        /// to Aligning; the Aligning cases select their action from AlignmentSystem, so it must be
        /// written first. States not listed here, such as Aligned, do nothing.
        /// </summary>
        private async void OnAnchorAlignmentStateChanged()
        {
            if (_anchorAlignmentState.AlignmentState.Value == AnchorAlignmentState.EAlignmentState.RequestingManualRealignment ||
                _anchorAlignmentState.AlignmentState.Value == AnchorAlignmentState.EAlignmentState.RequestingQrRealignment)
            {
                // Both realignment requests mark the current space as realigned before the switch
                // changes the state further.
                MonoSingleton<ContentSpaceManager>.Instance.CurrentContentSpace.ReAligned = true;
            }

            switch (_anchorAlignmentState.AlignmentState.Value)
            {
                case AnchorAlignmentState.EAlignmentState.RequestingManual:
                case AnchorAlignmentState.EAlignmentState.RequestingManualRealignment:
                    _anchorAlignmentState.AlignmentSystem.Set(AnchorAlignmentState.EAlignmentSystem.Manual);
                    _anchorAlignmentState.AlignmentState.Set(AnchorAlignmentState.EAlignmentState.Aligning);
                    break;
                case AnchorAlignmentState.EAlignmentState.RequestingQr:
                {
                    // Without QR camera access, a first alignment asks the user whether to use
                    // manual alignment or go back to the lobby. A realignment switches straight to
                    // manual realignment without asking.
                    if (!_anchorAlignmentState.QrCamAccess.Value)
                    {   
                        var wantQrManualSwap = await QRNotAvailableAskSwapToManual();

                        if (wantQrManualSwap)
                        {
                            _anchorAlignmentState.AlignmentState.Set(AnchorAlignmentState.EAlignmentState.RequestingManual);
                        }
                        else
                        {
                            // Go back to the lobby
                            ExitArModeReturnToLobby();
                        }

                        return;
                    }

                    _anchorAlignmentState.AlignmentSystem.Set(AnchorAlignmentState.EAlignmentSystem.QrAlignment);
                    _anchorAlignmentState.AlignmentState.Set(AnchorAlignmentState.EAlignmentState.Aligning);
                    break;
                }
                case AnchorAlignmentState.EAlignmentState.RequestingQrRealignment:
                {
                    if (!_anchorAlignmentState.QrCamAccess.Value)
                    {   
                        _anchorAlignmentState.AlignmentState.Set(AnchorAlignmentState.EAlignmentState.RequestingManualRealignment);
                        break;
                    }

                    // Cancel button
                    _guidanceController.CancelButtonAction = CancelQrRealignment;
                    _anchorAlignmentState.AlignmentSystem.Set(AnchorAlignmentState.EAlignmentSystem.QrAlignment);
                    _anchorAlignmentState.AlignmentState.Set(AnchorAlignmentState.EAlignmentState.Aligning);
                    break;
                }
                // The alignment tasks are started without awaiting, so this handler returns while
                // placement or scanning continues.
                case AnchorAlignmentState.EAlignmentState.Aligning when _anchorAlignmentState.AlignmentSystem.Value == AnchorAlignmentState.EAlignmentSystem.Manual:
                    StartManualAlignment();
                    break;
                case AnchorAlignmentState.EAlignmentState.Aligning when _anchorAlignmentState.AlignmentSystem.Value == AnchorAlignmentState.EAlignmentSystem.QrAlignment:
                    SwapToQrMode();
                    break;
            }
        }

        /// <summary>
        /// Popup buttons are indexed in list order: 0 is Cancel and returns false, and any other
        /// index, here only Manual alignment, returns true.
        /// </summary>
        private async Task<bool> QRNotAvailableAskSwapToManual()
        {
            var settings = new RequestPopupSettings
            {
                Header = _anchorAlignmentState.QrNotAvailableHeaderGeneral,
                Message = _anchorAlignmentState.QrNotAvailableMessageGeneral,
                MessageType = PopupManager.MessageType.warning,
                Buttons = new List<PopupButton>
                {
                    new PopupButton("Cancel"),
                    new PopupButton("Manual alignment", buttonColor: StylableButton.ColorTheme.Dark)
                }
            };

            var result = await MonoSingleton<PopupManager>.Instance.CallRequestPopupAsync(settings);

            if (result == 0)
            {
                return false;
            }
            else
            {
                // Manual alignment
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Removes the state subscriptions and the remote-plane handler before the base singleton
        /// cleanup.
        /// </summary>
        public override void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions(this);
            _multiplayerStateManager.ArPlanesUpdated -= OnRemotePlanesChanged;
            base.OnDestroy();
        }

        #region Alignment

        /// <summary>
        /// Manual placement is cancelled and content is hidden while the camera scans. A null pose
        /// leaves the master position unchanged, but the finally block still sets the state to
        /// Aligned and, on iOS, marks the position stable. QrCodeType is written only while it is
        /// None, so the first successful scan decides wall or floor and later scans keep it.
        /// </summary>
        private async Task SwapToQrMode()
        {
            CancelManualAlignment();

            MonoSingleton<ContentSpaceManager>.Instance.ToggleContent(false);

            try
            {
                var qrCode = await _qrAlignmentController.GetQrCodePoseAsync();

                if (qrCode != null)
                {
                    MonoSingleton<ContentSpaceManager>.Instance.OnMasterPositionFound(qrCode.Position, qrCode.Rotation,
                        qrCode.HeightFromFloor);

                    if (MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.QrCodeType ==
                        ContentSpaceSetup.EQrCodeType.None)
                    {
                        MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.QrCodeType =
                            qrCode.WallCode
                                ? ContentSpaceSetup.EQrCodeType.Wall
                                : ContentSpaceSetup.EQrCodeType.Floor;
                    }
                }
            }
            finally
            {
                if (_platformState.IsIOS)
                {
                    MonoSingleton<ContentSpaceManager>.Instance.OnMasterPositionStabilized();
                }

                _anchorAlignmentState.AlignmentState.Set(AnchorAlignmentState.EAlignmentState.Aligned);
            }
        }

        #endregion

        /// <summary>
        /// Old components are removed first, so entering AR again never stacks two FeatheredMesh
        /// components on one renderer.
        /// </summary>
        private void AddFeatheredMeshToEnvironment()
        {
            RemoveFeatheredMeshFromEnvironment();

            foreach (var renderer in MonoSingleton<ContentSpaceManager>.Instance.GetEnvironmentRenderers())
            {
                var feathered = renderer.gameObject.AddComponent<FeatheredMesh>();
                feathered.MeshMaterial = _featheredMeshMaterial;
            }
        }

        private void RemoveFeatheredMeshFromEnvironment()
        {
            foreach (Renderer renderer in MonoSingleton<ContentSpaceManager>.Instance.GetEnvironmentRenderers())
            {
                var feathered = renderer.gameObject.GetComponent<FeatheredMesh>();
                if (feathered != null)
                {
                    // Immediate destruction makes the component disappear within this call, before
                    // the caller adds a new one; a deferred Destroy would leave both in place
                    // until the end of the frame.
                    DestroyImmediate(feathered);
                }
            }
        }

        #region AR Plane Manager

        /// <summary>
        /// The manager is disabled, its plane objects are scheduled for destruction, and the
        /// component itself is destroyed immediately so AddPlaneManager can add a fresh one in the
        /// same call.
        /// </summary>
        private void RemovePlaneManager()
        {
            var plantManager = _arSessionOrigin.gameObject.GetComponent<ARPlaneManager>();
            if (plantManager != null)
            {
                plantManager.enabled = false;
                foreach (var plane in plantManager.trackables)
                {
                    Destroy(plane.gameObject);
                }

                DestroyImmediate(plantManager);
            }
        }

        /// <summary>
        /// The plane manager is always removed and is re-added only for the AR space creation flow
        /// or an AR or old AR space, so elsewhere no planes are detected.
        /// </summary>
        private void AddPlaneManager()
        {
            RemovePlaneManager();

            var userFlowState = _userState.UserFlowState.Value;

            var currentSpaceIsAr = false;
            var currentSpaceIsOldAr = false;
            var currentContentSpace = MonoSingleton<ContentSpaceManager>.SafeInstance?.CurrentContentSpace;
            if (currentContentSpace != null)
            {
                currentSpaceIsAr = currentContentSpace.IsARSpace;
                currentSpaceIsOldAr = currentContentSpace.IsOldARSpace;
            }

            var areWeInBuildOrCollabDesign = userFlowState == SynergyUserState.FlowState.CreateARSpace;

            // Planes are detected in the AR space creation flow, or in any AR or old AR
            // space.
            var shouldStartListeningPlanes = areWeInBuildOrCollabDesign ||
                                             currentSpaceIsAr || currentSpaceIsOldAr;

            if (shouldStartListeningPlanes)
            {
                var planeManager = _arSessionOrigin.gameObject.AddComponent<ARPlaneManager>();
                planeManager.planePrefab = _onSitePlanePrefab;
                planeManager.requestedDetectionMode = PlaneDetectionMode.Horizontal | PlaneDetectionMode.Vertical;
                planeManager.planesChanged += OnLocalPlanesChanged;
            }
        }

        /// <summary>
        /// Only the master client shares its planes. Example with the next send time at 0: a change
        /// at t=10 sets it to 10 and sends after 0 s. A change at t=11 sets it to max(11, 13)=13
        /// and sends after 2 s. A change at t=12 only joins that pending batch.
        /// </summary>
        private void OnLocalPlanesChanged(ARPlanesChangedEventArgs planesChangedEventArgs)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (_arPlaneUpdatesToSend == null)
            {
                _arPlaneUpdatesToSend = new ArPlanesUpdate();
            }

            _arPlaneUpdatesToSend.Add(planesChangedEventArgs);

            // Wait for update schedule
            if (Time.time < _arPlanesNextScheduledUpdate)
            {
                return;
            }
            
            // Schedule a new update
            _arPlanesNextScheduledUpdate = Mathf.Max(Time.time, _arPlanesNextScheduledUpdate + 3);  // +3 = update once every 3 seconds
            var updateAfterSeconds = Mathf.Max(0, _arPlanesNextScheduledUpdate - Time.time);
            
            StartCoroutine(CoroutineRunner.RunAfterSeconds(() =>
            {
                // A batch can end up empty after its changes are merged, so nothing is sent then;
                // the batch is dropped either way.
                if (_arPlaneUpdatesToSend.HasAny())
                {
                    _multiplayerStateManager.SendArPlanesUpdate(JsonHelper.ToJson(_arPlaneUpdatesToSend));
                }
                _arPlaneUpdatesToSend = null;
            }, updateAfterSeconds));
        }

        /// <summary>
        /// Applies a plane batch received as JSON through the multiplayer state manager.
        /// </summary>
        private void OnRemotePlanesChanged(string json)
        {
            var planesUpdate = JsonHelper.FromJson<ArPlanesUpdate>(json);
            UpdateArPlanes(planesUpdate);
        }

        /// <summary>
        /// Additions and updates are applied before removals, so an id that appears in both lists
        /// ends up removed. Removed ids that were never created are ignored.
        /// </summary>
        private void UpdateArPlanes(ArPlanesUpdate planesUpdate)
        {
            foreach (var plane in planesUpdate.UpdatedOrAddedPlanes)
            {
                UpdateArPlane(plane);
            }

            foreach (var removedPlane in planesUpdate.RemovedPlanes)
            {
                if (_arPlaneMeshFilters.ContainsKey(removedPlane))
                {
                    Destroy(_arPlaneMeshFilters[removedPlane].gameObject);
                    _arPlaneMeshFilters.Remove(removedPlane);
                }
            }
        }

        /// <summary>
        /// The parent is created lazily at the world origin with unit scale, and instances keep
        /// their world pose when parented. A new Mesh is built on every update. Position and
        /// rotation are set in world space, while the scale is relative to the unit-scale parent.
        /// </summary>
        private void UpdateArPlane(ArPlaneModel plane)
        {
            // Create a parent in case there is none
            if (_arPlanesParent == null)
            {
                _arPlanesParent = new GameObject("AR Planes");
                _arPlanesParent.transform.position = Vector3.zero;
                _arPlanesParent.transform.rotation = Quaternion.identity;
                _arPlanesParent.transform.localScale = Vector3.one;
            }

            // Create entry in case there is none
            if (!_arPlaneMeshFilters.ContainsKey(plane.TrackableId))
            {
                var instance = Instantiate(_offSitePlanePrefab);
                instance.transform.SetParent(_arPlanesParent.transform, true);
                _arPlaneMeshFilters[plane.TrackableId] = instance.GetComponent<MeshFilter>();
            }

            var newMesh = new Mesh
            {
                vertices = plane.Vertices,
                normals = plane.Normals,
                tangents = plane.Tangents,
                triangles = plane.Triangles,
                uv = plane.Uv
            };

            var meshFilter = _arPlaneMeshFilters[plane.TrackableId];
            meshFilter.mesh = newMesh;
            
            var planeGo = meshFilter.gameObject;
            planeGo.transform.position = plane.Position;
            planeGo.transform.eulerAngles = plane.Rotation;
            planeGo.transform.localScale = plane.Scale;

            var meshRenderer = planeGo.GetComponent<MeshRenderer>();
            // The renderer is switched on explicitly, so planes are shown whatever the prefab's
            // initial renderer state.
            meshRenderer.enabled = true;
        }

        /// <summary>
        /// Destroying the parent removes every remote plane with it, and clearing the map makes the
        /// next update create fresh instances and a new parent.
        /// </summary>
        private void ClearArPlanes()
        {
            if (_arPlanesParent != null)
            {
                Destroy(_arPlanesParent);
                _arPlanesParent = null;
            }

            _arPlaneMeshFilters.Clear();
        }

        #endregion

        #region AR Subsystems

        /// <summary>
        /// When the XR loader has not finished initializing, it is deinitialized and initialized
        /// again through a coroutine, and the method awaits a TaskCompletionSource that the
        /// coroutine completes. Then the sub-state is set to AR before AddPlaneManager runs, and
        /// the environment is swapped for feathered meshes.
        /// </summary>
        private async Task StartARSubSystemsIos()
        {
            // The editor skips XR loader setup, feathered meshes and plane detection, and only
            // sets the sub-state to AR.
            if (Application.isEditor)
            {
                _platformState.PlatformSubState.Set(PlatformState.SubState.AR);
                return;
            }

            // Start AR session
            if (XRGeneralSettings.Instance.Manager.isInitializationComplete == false)
            {
                Debug.LogError("[ArManager] Initializing AR subsystems");

                // Deinitialize the loader (if initialized before)
                XRGeneralSettings.Instance.Manager.DeinitializeLoader();
                
                // Initialize the loader again
                var onSubsystemsInitializedTask = new TaskCompletionSource<bool>();
                StartCoroutine(InitializeSubsystems(() => { onSubsystemsInitializedTask.SetResult(true); }));
                
                // Wait for task to complete
                await onSubsystemsInitializedTask.Task;
            }

            _platformState.PlatformSubState.Set(PlatformState.SubState.AR);

            AddFeatheredMeshToEnvironment();
            MonoSingleton<ContentSpaceManager>.Instance.TurnOffEnvironment(false);
            AddPlaneManager();

            // Don't allow pointers to reach through tp surface planes
            var layerMasks = CoreServices.InputSystem.InputSystemProfile.PointerProfile.PointingRaycastLayerMasks;
            // Only the last pointer raycast mask is changed: the TeleportSurface bit is cleared,
            // so if that layer were 10 the mask would be ANDed with ~1024.
            layerMasks[layerMasks.Length - 1].value &= ~(1 << LayerMask.NameToLayer("TeleportSurface"));
        }

        /// <summary>
        /// After the loader coroutine ends, completion is polled once per fixed update, and the
        /// callback runs only when isInitializationComplete is true.
        /// </summary>
        private IEnumerator InitializeSubsystems(Action onLoaderInitialized)
        {
            yield return XRGeneralSettings.Instance.Manager.InitializeLoader();

            while (XRGeneralSettings.Instance.Manager.isInitializationComplete == false)
            {
                yield return new WaitForFixedUpdate();
            }

            onLoaderInitialized?.Invoke();
        }
        
        /// <summary>
        /// Polls roughly every 10 ms in game time. The editor succeeds at once. Missing camera
        /// permission is tolerated for one second, so it fails at about start+1.01. Unsupported or
        /// NeedsInstall fail immediately, and SessionTracking succeeds. The check after the loop
        /// only trips when the loop ends by passing 60 seconds without tracking.
        /// </summary>
        private async Task<ARChangeResult> CheckArSubSystem()
        {
            var startTime = Time.time;

            // Check AR subsystem
            do
            {
                if (Application.isEditor)
                {
                    return ARChangeResult.Success;
                }

                // Check access permission
                if (!HasCameraPermission() && Time.time > startTime + 1)
                {
                    Debug.LogError("[ArManager] User did not grant camera permissions");
                    return ARChangeResult.CameraPermissionNotGranted;
                }

                var arState = ARSession.state;

                // Detect an error
                if (arState == ARSessionState.Unsupported || arState == ARSessionState.NeedsInstall)
                {
                    Debug.LogError($"[ArManager] AR subsystem error: {arState}");
                    return ARChangeResult.Failure;
                }

                // Running -> OK
                if (ARSession.state == ARSessionState.SessionTracking)
                {
                    break;
                }

                // Still nothing, wait a little while
                await Task.Delay(10);
            }
            while (Time.time <= startTime + 60);

            if (Time.time > startTime + 60)
            {
                Debug.LogError($"[ArManager] Timed out waiting for AR session to start");
                return ARChangeResult.Failure;
            }

            return ARChangeResult.Success;
        }

        /// <summary>
        /// PC and Mac never switch automatically, and old AR spaces are excluded; only a space
        /// flagged as AR, and not old AR, returns true.
        /// </summary>
        private bool CheckIfShouldSwapToARMode(ContentSpace contentSpace)
        {
            if (_platformState.IsPC || _platformState.IsMac)
            {
                return false;
            }

            if (contentSpace.IsOldARSpace)
            {
                return false;
            }

            if (contentSpace.IsARSpace)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when at least one XRMeshSubsystem instance exists at the time of the call, whether
        /// or not it is running.
        /// </summary>
        private  bool IsMeshSubsystemSupported()
        {
            var subsystems = new List<XRMeshSubsystem>();
            SubsystemManager.GetSubsystems(subsystems);
            return subsystems.Any();
        }

        #endregion

        private bool HasCameraPermission()
        {
            return _arCameraManager.permissionGranted;
        }

        /// <summary>
        /// Fire-and-forget overlay for leaving a space. After a fixed 1 s, it waits for whichever
        /// comes first: 2 more seconds, or a connection state that is neither Leaving nor
        /// Disconnected while Photon is no longer Connected. The screen therefore stays black for
        /// between 1 and 3 seconds.
        /// </summary>
        private async Task ShowBlackScreenWhileLeavingSpace()
        {
            // Show black screen
            ShowFadeOverlay();

            // Wait for photon to disconnect and for room to be left
            await Task.Delay(TimeSpan.FromSeconds(1));
            var cts = new List<Task>();
            cts.Add(Task.Delay(TimeSpan.FromSeconds(2)));
            cts.Add(TaskUtil.WaitForCondition(() =>
            {
                var networkState = _userState.ConnectionState.Value;
                return networkState != SynergyUserState.NetworkState.Leaving && 
                       networkState != SynergyUserState.NetworkState.Disconnected &&
                       _userState.PhotonState.Value != SynergyUserState.PhotonConnectionState.Connected;
            }));
                
            await Task.WhenAny(cts);

            HideFadeOverlay();
        }

        #region Fade

        private void ShowFadeOverlay()
        {
            // The active object is deselected even when no overlay is assigned.
            MonoSingleton<ObjectInteractionManager>.Instance.DeselectActiveGameObject();
            
            if (_fadeCanvas == null || _fadeImage == null)
            {
                return;
            }

            // The alpha is reset to fully opaque here because HideFadeOverlay leaves the image at
            // alpha 0.
            _fadeImage.color = new Color(0, 0, 0, 1);
            _fadeCanvas.gameObject.SetActive(true);
        }

        private void HideFadeOverlay()
        {
            if (_fadeCanvas == null || _fadeImage == null)
            {
                return;
            }

            // After a 0.01 s interval the image alpha tweens to 0 over FadeDuration, and only when
            // that finishes is the canvas deactivated.
            DOTween.Sequence()
                .AppendInterval(0.01f)
                .Append(DOTween.ToAlpha(() => _fadeImage.color, color => _fadeImage.color = color, 0, FadeDuration))
                .Play().OnComplete(() => { _fadeCanvas.gameObject.SetActive(false); });
        }

        #endregion

        /// <summary>
        /// Returns the serialized AR Foundation references as a named tuple, so callers can
        /// deconstruct them.
        /// </summary>
        public (ARSession ARSession, ARSessionOrigin ARSessionOrigin, ARCameraManager ARCameraManager,
            ARRaycastManager ARRaycastManager) GetArFoundationObjects()
        {
            return (_arSession, _arSessionOrigin, _arCameraManager, _arRaycastManager);
        }

        public ArManager()
        {
        }
    }
}
