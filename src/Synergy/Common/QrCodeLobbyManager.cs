/*
 * Runs an in-app QR code scan that leads from the lobby into a space. Awake resolves the shared
 * state singletons and picks the iOS or Android UI root, canvas, anchor prefab and scanner, then
 * listens to the user flow state. When that state becomes ScanQrCodeFromMenu, the scanner starts;
 * on iOS, AR mode is switched on first. A found code is decoded into launch arguments and shown as
 * a preview. The preview's join button launches into the workspace and then the space, and its
 * close button starts a new scan. Failure paths end in AbortQrScan, which cancels scanning,
 * removes the preview and returns to the lobby.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Synergy.Modules.PopupSystem;
using Synergy.Platforms.AugmentedReality;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;
using Pelberia.Common;
using BelvoTo.Synergy.Shared.DeepLink;

namespace Synergy.Common
{
    public class QrCodeLobbyManager : MonoBehaviour
    {
        [Header("iOS")]
        [SerializeField] private GameObject _iosUIRoot;
        /// <summary>
        /// Parent transform for the preview on iOS; screen-space, so the preview is not moved to
        /// the code's pose there.
        /// </summary>
        [SerializeField] private Canvas _iOSScreenCanvas;
        /// <summary>
        /// Shown only on iOS while a join is in progress; SetWaitingUI does nothing on other
        /// platforms.
        /// </summary>
        [SerializeField] private GameObject _iosWaitingOverlayUI;
        /// <summary>
        /// Prefab instantiated as the preview; it must carry a QrCodePreview component or the
        /// preview setup will fail.
        /// </summary>
        [SerializeField] private GameObject _iOSAnchor;

        [Header("Android")]
        [SerializeField] private GameObject _androidUIRoot;
        [SerializeField] private Canvas _androidWorldCanvas;
        [SerializeField] private GameObject _androidAnchor;

        [Header("General")]
        [SerializeField] private CMDLineParamManager _cmdLineParamManager;

        [Header("Debug")]
        [SerializeField] private bool _editorDebug = false;
        [SerializeField] private string _qrCodeDebugEditor;

        // State
        SynergyUserState _userState;
        SynergySessionState _sessionState;
        SpaceListState _spaceListState;
        PlatformState _platformState;
        AnchorAlignmentState _anchorAlignmentState;

        // Scanner
        private QrCodePreview _visibleQrCodePreview;
        /// <summary>
        /// Chosen per platform in Awake; FindFirstObjectByType returns null if no such controller
        /// is in the scene.
        /// </summary>
        QrAlignmentController _qrCodeScanner;

        // Lobby scene objects
        private GameObject _platformUIRoot;
        private GameObject _platformAnchor;
        private Transform _platformCanvasParent;

        // QR re-scan delay
        private const float QR_CODE_RETRY_SCAN_DELAY = 4f;




        /// <summary>
        /// Each await can finish on a later frame, so all fields stay unset until the last
        /// singleton resolves.
        /// </summary>
        async void Awake()
        {
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            _sessionState = await SynergyStateManager.GetSingletonAsync<SynergySessionState>(this);
            _spaceListState = await SynergyStateManager.GetSingletonAsync<SpaceListState>(this);
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            _anchorAlignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);

            // Any platform that is not iOS takes the Android/VR branch.
            if (_platformState.IsIOS)
            {
                _qrCodeScanner = FindFirstObjectByType<QrAlignmentControllerIos>();
                _platformUIRoot = _iosUIRoot;
                _platformCanvasParent = _iOSScreenCanvas.transform;
                _platformAnchor = _iOSAnchor;
            }
            else // android
            {
                _qrCodeScanner = FindFirstObjectByType<QrAlignmentControllerVR>();
                _platformUIRoot = _androidUIRoot;
                _platformCanvasParent = _androidWorldCanvas.transform;
                _platformAnchor = _androidAnchor;
            }

            // Subscribing last means OnUserFlowStateChanged can only run once every field above
            // has been assigned.
            SynergyStateManager.Subscribe(this, OnUserFlowStateChanged, _userState.UserFlowState);
        }


        private void OnDestroy()
        {
            // This also drops the connection-state subscription added while joining, if the object
            // dies first.
            SynergyStateManager.ClearAllSubscriptions(this);
        }


        private void OnUserFlowStateChanged()
        {
            // Only the transition into ScanQrCodeFromMenu starts a scan; all other flow states are
            // ignored here.
            if (_userState.UserFlowState.Value == SynergyUserState.FlowState.ScanQrCodeFromMenu)
            {
                StartQrCodeScanner();
            }
        }

        private async void StartQrCodeScanner()
        {
            // Clears any preview left from an earlier scan before a new one begins.
            DestroyPreviewInstance();
            if (_platformState.IsIOS)
            {
                try
                {
                    // StartArMode ends any active space and creates a temporary one before
                    // switching to AR.
                    ArManager.ARChangeResult result = await StartArMode();

                    if (result == ArManager.ARChangeResult.Success)
                    {
                        _platformUIRoot.SetActive(true);
                        _anchorAlignmentState.AlignmentSystem.Set(AnchorAlignmentState.EAlignmentSystem.QrAlignment, false);
                        // The task is not awaited, so this method returns as soon as scanning has
                        // begun.
                        RunScanner();
                    }
                    else
                    {
                        // Aborting before the popup puts the user back in the lobby behind the
                        // warning.
                        AbortQrScan();
                        RequestPopupSettings settings = new()
                        {
                            Header = "Error",
                            Message = "Could not access camera. Make sure your camera is not covered",
                            MessageType = PopupManager.MessageType.warning,
                            Buttons = new System.Collections.Generic.List<PopupButton>()
                            {
                                new PopupButton("Ok", () => { }, global::Common.CVI.StylableButton.ColorTheme.Red)
                            }
                        };
                        MonoSingleton<PopupManager>.Instance.CallRequestPopup(settings);
                    }
                }
                catch (Exception e)
                {
                    AbortQrScan();
                    Debug.LogError($"Could not start in-app QR Code scanner. {e}");
                }
            }
            else
            {
                // Android skips the AR mode switch and shows its UI at once.
                _platformUIRoot.SetActive(true);
                _anchorAlignmentState.AlignmentSystem.Set(AnchorAlignmentState.EAlignmentSystem.QrAlignment, false);
                RunScanner();
            }
        }

        private async Task RunScanner()
        {
            this._anchorAlignmentState.GuidanceFlow.Set(AnchorAlignmentState.EGuidanceFlow.QrCodeLauncher, false);
            // Pressing cancel in the guidance UI leads to AbortQrScan and back to the lobby.
            AnchorGuidanceController.Instance.CancelButtonAction = AbortQrScan;
            QrCodeInfo qrCodeInfo = await _qrCodeScanner.GetQrCodePoseAsync();
            // A null result ends this run with no preview and no rescan.
            if (qrCodeInfo != null)
                OnQrCodeFound(qrCodeInfo);
        }

        private async void OnQrCodeFound(QrCodeInfo qrCodeInfo)
        {
            // If QrCodeResult is null, a null link text is passed on to the decoder.
            string linkText = qrCodeInfo.QrCodeResult?.Text;

            // Decoding happens before the preview check, so a code found while a preview is open
            // is still decoded, then dropped.
            var result = await _cmdLineParamManager.DecodeDeepLinkArgs(linkText, false);
            CMDLineParamManager.LaunchArguments launchArguments = result;

            // Show a 3d preview for the space name
            if (_visibleQrCodePreview != null)
            {
                // Only one preview exists at a time; later detections are ignored until it is
                // closed or destroyed.
                return;
            }

            // The training-mode flag is read now and handed to the preview setup.
            var state = _userState.InTrainingMode;
            _visibleQrCodePreview = Instantiate(_platformAnchor, _platformCanvasParent).GetComponent<QrCodePreview>();

            // On VR the preview is placed at the scanned code's world pose so it appears on the
            // code.
            if(_platformState.IsVR)
            {
                _visibleQrCodePreview.transform.position = qrCodeInfo.Position;
                _visibleQrCodePreview.transform.rotation = qrCodeInfo.Rotation;
            }

            // The join callback uses IsQrCodeSpace, treating a null preview info as false; the
            // close callback destroys the preview and scans again.
            await _visibleQrCodePreview.SetupQrCodePreview(launchArguments, 
                                                            (spacePreviewInfo) => OnQrPreviewJoinButtonPressed(qrCodeInfo, launchArguments, spacePreviewInfo?.IsQrCodeSpace ?? false),
                                                            ()=> ClosePreviewRunScanner(),  // close button
                                                            state, 
                                                            qrCodeInfo.WallCode);     
        }

        private void SetWaitingUI(bool active)
        {
            if (_platformState.IsIOS)
            {
                _iosWaitingOverlayUI.SetActive(active);
            }
        }

        private void ClosePreviewRunScanner()
        {
            DestroyPreviewInstance();
            // Rescanning resets the guidance flow and cancel action before waiting for the next
            // code.
            RunScanner();
        }

        private async void OnQrPreviewJoinButtonPressed(QrCodeInfo qrCodeInfo, CMDLineParamManager.LaunchArguments launchArguments, bool isQrCodeSpace)
        {
            // Only a successful LaunchIntoSpace sets this, and the finally block aborts the scan
            // whenever it is still false.
            bool joinedSpace = false;
            try
            {
                // The preview is removed first so its join button cannot be used twice while the
                // launch is pending.
                DestroyPreviewInstance();
                SetWaitingUI(true);

                var result = await _cmdLineParamManager.LaunchIntoWorkspace(launchArguments, false);
                // Returning here still runs the finally block, which aborts and returns to the
                // lobby.
                if (!result) // could not connect to photon server
                    return;

                // We'll wait until either we connect to or fail to connect to a photon lobby before handling the QR code results
                SynergyStateManager.Subscribe(this, OnUserConnectionStateChanged, _userState.ConnectionState, _userState.PhotonState);

                // QR Code scanned and connected to a photon lobby. Tell the content space manager to align to the space using the qr code results
                if (qrCodeInfo != null && isQrCodeSpace)
                {
                    // The pose is stored only for QR code spaces, so the loaded content space is
                    // aligned to the scanned code.
                    MonoSingleton<ContentSpaceManager>.Instance.SpaceAlignmentPose = new ContentSpaceManager.AlignmentPose()
                    {
                        Position = qrCodeInfo.Position,
                        Rotation = qrCodeInfo.Rotation,
                        HeightFromFloor = qrCodeInfo.HeightFromFloor
                    };

                    // Both handlers are removed again by UnsubscribeSpaceEvents on either
                    // activation or load failure, so each join adds one pair.
                    MonoSingleton<ContentSpaceManager>.Instance.OnContentSpaceActivatedEvent += OnSpaceActivated;
                    MonoSingleton<ContentSpaceManager>.Instance.ContentSpaceLoadFailed += OnSpaceLoadFailed;
                }

                // Ends the temporary or current session before the new space is loaded.
                MonoSingleton<ContentSpaceManager>.Instance.EndSession();

                result = await _cmdLineParamManager.LaunchIntoSpace(launchArguments, false);
                if (!result)
                    return;

                // Don't abort deep link flow once a content space gets loaded
                joinedSpace = true;
            }
            catch (Exception e)
            {
                
                Debug.LogException(e);
                Debug.Log($"Could not start deep link flow: {e.Message}");
            }
            finally
            {
                // The waiting overlay and scanning UI are hidden on success, early return and
                // exception alike.
                HideScanningUI();
                if (!joinedSpace)
                    AbortQrScan();
            }

            void HideScanningUI()
            {
                SetWaitingUI(false);
                _platformUIRoot.SetActive(false);
            }

            // A failed load clears the stored pose so a later non-QR space load does not reuse it.
            static void OnSpaceLoadFailed(ContentSpaceManager.ContentSpaceLoadFailedReason reason, string message, string details)
            {
                MonoSingleton<ContentSpaceManager>.Instance.SpaceAlignmentPose = null;
                UnsubscribeSpaceEvents();
            }

            // The static local functions are the same method groups that were added, so the
            // removals match the earlier additions.
            static void UnsubscribeSpaceEvents()
            {
                MonoSingleton<ContentSpaceManager>.Instance.OnContentSpaceActivatedEvent -= OnSpaceActivated;
                MonoSingleton<ContentSpaceManager>.Instance.ContentSpaceLoadFailed -= OnSpaceLoadFailed;
            }

            static void OnSpaceActivated()
            {
                UnsubscribeSpaceEvents();
            }
        }

    private async Task<ArManager.ARChangeResult> StartArMode()
    {
        // Any open space is ended first so only the temporary space exists when AR starts.
        if (MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace != null)
        {
            MonoSingleton<ContentSpaceManager>.Instance.EndSession();
        }

        // A placeholder space named "tempSpace" is created so AR mode has a space to run in.
        MonoSingleton<ContentSpaceManager>.Instance.CreateContentSpace("tempSpace", null);
        return await MonoSingleton<ArManager>.Instance.ChangeToArMode();
    }

        /// <summary>
        /// The &gt;= comparison relies on enum order: Connected and every later NetworkState value
        /// count as connected.
        /// </summary>
        private void OnUserConnectionStateChanged()
        {
            // give up if we connect to a photon lobby or fail while connecting
            if (_userState.ConnectionState.Value >= SynergyUserState.NetworkState.Connected
                || _userState.PhotonState.Value == SynergyUserState.PhotonConnectionState.Failed)
            {
                // Unsubscribing first means this cleanup runs once per join.
                SynergyStateManager.Unsubscribe(this, OnUserConnectionStateChanged);
                AnchorGuidanceController.Instance.CancelAlignment();
                _qrCodeScanner.CancelScanning();
                _userState.UserFlowState.Set(SynergyUserState.FlowState.Normal);
                MonoSingleton<ArManager>.Instance.TurnOffArModeSoft();
            }
        }

        /// <summary>
        /// Scanning is cancelled before the preview and UI are removed so no detection arrives
        /// after the lobby is shown.
        /// </summary>
        private void AbortQrScan()
        {
            _qrCodeScanner.CancelScanning();
            DestroyPreviewInstance();
            ReturnToLobby();
            _platformUIRoot.SetActive(false);
        }

        private void ReturnToLobby()
        {
            // Update user state for proper lobby displaying
            SynergyStateManager.CallbackAsOne(() =>
            {
                _userState.UserFlowState.Set(SynergyUserState.FlowState.Normal);
                _userState.UserCreateArSpaceSubState.Set(SynergyUserState.CreateArSpaceSubState.None);
            });

            MonoSingleton<ContentSpaceManager>.Instance.EndSession();
            // The space list is reloaded so the lobby shows current spaces after the scan.
            _spaceListState.CallbackHandler.UserRequestReloadOfSpaceList();
            MonoSingleton<ArManager>.Instance.ExitArModeReturnToLobby();
        }

        private void DestroyPreviewInstance()
        {
            // Destroy our preview if we already have one visible
            if (_visibleQrCodePreview != null)
            {
                Destroy(_visibleQrCodePreview.gameObject);
            }
            // Clearing the field even when the object is already gone keeps later null checks
            // consistent.
            _visibleQrCodePreview = null;
        }
    }
}
