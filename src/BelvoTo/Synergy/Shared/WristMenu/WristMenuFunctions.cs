/*
 * Exposes the wrist menu's buttons as C# events and delegates that other components subscribe to,
 * and keeps button visibility and interactivity in step with scenario, procedure,
 * measurement-unit, camera and video-call state. Awake records which child buttons start active,
 * listens to the WristMenu's active-state changes and waits for the platform and procedure state
 * singletons. Start then hooks permission, content-space and scenario-manager events and runs the
 * first RefreshInteractivity; OnEnable repeats that refresh only after Start has finished. The
 * cached _isScenarioOpen flag is shared state: SetScenarioOpen writes it and several click
 * handlers pass it on. OnDestroy removes the subscriptions made in Awake and Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Synergy.Modules.PopupSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.GenericWristMenu;
using BelvoTo.VRVoiceConnector;

namespace BelvoTo.Synergy.Shared.WristMenu
{
    using WristMenu = BelvoTo.GenericWristMenu.WristMenu;

    /// <summary>
    /// Awake looks the WristMenu up with GetComponentInParent, which checks this GameObject first,
    /// so this attribute guarantees that lookup finds one.
    /// </summary>
    [RequireComponent(typeof(WristMenu))]
    public class WristMenuFunctions : MonoBehaviour
    {
        //Editor fields
        [SerializeField] private WristButton _permissionsButton = default;
        /// <summary>
        /// The Button's normalColor switches between _defaultColor and _activeHighlightColor in
        /// SetScenarioOpen. That method does not null-check it, so it must be assigned.
        /// </summary>
        [SerializeField] private WristButton _scenarioFoldout = default;
        /// <summary>
        /// Made non-interactable when a scenario load starts and when a scenario is created or
        /// opened; no code in this class sets it back to interactable.
        /// </summary>
        [SerializeField] private WristButton _scenarioLoadButton = default;
        /// <summary>
        /// Recoloured with the same colour as _scenarioFoldout on every SetScenarioOpen call.
        /// </summary>
        [SerializeField] private PopoutArrow _scenarioBtnArrows = default;
        /// <summary>
        /// Slot i stands for speed index i + 1; see SetSpeedVisualsToCameraSpeed.
        /// </summary>
        [SerializeField] private WristButton[] _cameraSpeedButtons;
        /// <summary>
        /// Together with _cameraFlyButton, only the button for the mode not currently in use is
        /// interactable.
        /// </summary>
        [SerializeField] private WristButton _cameraWalkButton;
        [SerializeField] private WristButton _cameraFlyButton;
        [SerializeField] private WristButton _audioButton = default;
        /// <summary>
        /// Read on every RefreshInteractivity to show or hide _audioButton.
        /// </summary>
        [SerializeField] private bool _showAudioSettingsButton = default;
        /// <summary>
        /// Shown or hidden from RemoteVideoState.Enabled in UpdateRemoteVideoButtons.
        /// </summary>
        [SerializeField] private WristButton _videoMainButton;
        [SerializeField] private WristButton _startVideoChatButton;
        [SerializeField] private WristButton _stopVideoChatButton;
        /// <summary>
        /// With the disallow button, only the one that would change the current 3D-drawing state is
        /// shown.
        /// </summary>
        [SerializeField] private WristButton _global3DDrawerAllowButton;
        [SerializeField] private WristButton _global3DDrawerDisallowButton;
        /// <summary>
        /// SetScenarioOpen hides these buttons while a scenario is open and shows them when none
        /// is. It iterates this list and _enableInScenario without null checks. Buttons not
        /// recorded in _availableButtons are skipped.
        /// </summary>
        [SerializeField] private List<WristButton> _disableInScenario = default;
        [SerializeField] private List<WristButton> _enableInScenario = default;
        /// <summary>
        /// RefreshCondition is called on each entry during every RefreshInteractivity.
        /// </summary>
        [SerializeField] private List<PermissionInteractable> _refreshOnStateChange = default;
        /// <summary>
        /// Its OnHideGroup is relayed as OnDrawingMenuGroupClosed; it may be left unassigned.
        /// </summary>
        [SerializeField] private WristMenuGroup _drawingMenuGroup = default;

        //microphone
        [SerializeField] private Toggle _microphoneToggle = default;
        /// <summary>
        /// Its text is rewritten on every OnMicrophoneToggled to describe the next action.
        /// </summary>
        [SerializeField] private SynergyTooltipTrigger _mutetooltip;

        /// <summary>
        /// On VR platforms this group opens when the menu becomes active while a procedure runs in
        /// the space. It is swapped back to the default group when the procedure ends.
        /// </summary>
        [Header("Procedures")]
        [SerializeField] private WristMenuGroup _procedureShowMenuGroup;
        /// <summary>
        /// Shown only in procedure Editing mode with JumpEnabled set; see
        /// UpdateProcedureVisibility.
        /// </summary>
        [SerializeField] private WristButton _procedureNextButton;
        [SerializeField] private WristButton _procedurePreviousButton;
        /// <summary>
        /// Shown only in procedure Editing mode with GuidanceEnabled set.
        /// </summary>
        [SerializeField] private WristButton _repeatSpeakButton;

        /// <summary>
        /// Only one of the two objects is active at a time; the active one offers a switch to the
        /// unit not currently in use.
        /// </summary>
        [Header("Measurements")]
        [SerializeField] private GameObject _measurementSwapToInch;
        [SerializeField] private GameObject _measurementSwapToCM;

        /// <summary>
        /// _activeHighlightColor marks the scenario foldout and its arrows while a scenario is
        /// open; _defaultColor is used otherwise.
        /// </summary>
        [Header("Settings")]
        [SerializeField] private Color _defaultColor = default;
        [SerializeField] private Color _activeHighlightColor = default;

        /// <summary>
        /// Send content type and scenario prefix state
        /// </summary>
        public Action<ContentType, bool> OnContentEvent;
        /// <summary>
        /// The four beacon events hand the clicked WristButton on unchanged.
        /// </summary>
        public event Action<WristButton> OnBeaconStandardEvent;
        public event Action<WristButton> OnBeaconArrowEvent;
        public event Action<WristButton> OnBeaconCircleEvent;
        public event Action<WristButton> OnBeaconDeleteAllEvent;

        /// <summary>
        /// Unlike the members declared with event, plain delegate fields like this one can be
        /// assigned or invoked from outside. The same holds for the measurement, web-browser,
        /// scenario-add and 3D-drawing callbacks.
        /// </summary>
        public Action<WristButton> OnTextClickEvent;

        /// <summary>
        /// Raised by OnVideoCallStartClicked and OnVideoCallStopClicked.
        /// </summary>
        public event Action<WristButton> OnVideoCallStart;
        public event Action<WristButton> OnVideoCallStop;

        /// <summary>
        /// The axis lock comes from which of the three measurement handlers fired.
        /// </summary>
        public Action<WristButton, MeasurementAxisLock> OnMeasurementClickedEvent;
        public Action<WristButton> OnInchesSwapClickedEvent;
        public Action<WristButton> OnCMSwaplickedEvent;

        /// <summary>
        /// Receives the _isScenarioOpen value at click time, not the button.
        /// </summary>
        public event Action<bool> OnExitEvent;
        public event Action<bool> OnTipsAndTricksEvent;
        public event Action<WristButton> OnCloseScenarioEvent;
        public event Action<WristButton> OnCreateScenarioEvent;
        /// <summary>
        /// Carries the clicked button plus whether a scenario was open when it was clicked.
        /// </summary>
        public event Action<WristButton, bool> OnSaveEvent;
        public event Action<WristButton> OnContentClickEvent;
        public Action<WristButton> OnWebBrowserClickEvent;
        public Action<WristButton> OnAddScenarioTextClickEvent;
        public Action<WristButton> OnAddScenarioWebBrowserClickEvent;
        /// <summary>
        /// Parameterless events raised by the equipment, participant-list, environment-lock and
        /// space-report handlers.
        /// </summary>
        public event Action OnEquipmentEvent;
        public event Action OnParticipantListEvent;
        public event Action OnEnvironmentListEvent;
        public event Action OnSpaceReportEvent;
        public event Action<WristButton> OnCaptureImageEvent;
        public event Action<WristButton> OnCaptureVideoEvent;
        public event Action<WristButton> OnBoardClickEvent;
        public event Action<WristButton> OnAudioSettingsClickEvent;
        public event Action<WristButton> OnToggleCameraController;
        /// <summary>
        /// OnCameraSetFlyModeEvent and OnCameraSetSpeedIndexEvent forward the raw inspector
        /// argument without validation.
        /// </summary>
        public event Action<bool> OnCameraSetFlyModeEvent;
        public event Action<int> OnCameraSetSpeedIndexEvent;
        

        /// <summary>
        /// Anti MeShareAction
        /// </summary>
        public event Action OnAttentionPing;
        
        /// <summary>
        /// Raised by OnMuteAllOthers with the clicked button.
        /// </summary>
        public event Action<WristButton> OnMuteAllOthersEvent;
        
        public Action<bool> On3DDrawingAllowedEvent;
        public event Action OnAnimateToolEvent;
        
        /// <summary>
        /// Raised by the AR and VR mode buttons with no arguments.
        /// </summary>
        public event Action OnChangeToArMode;
        public event Action OnChangeToVrMode;

        /// <summary>
        /// These four procedure events are each raised by one matching button handler.
        /// </summary>
        public event Action ProcedurePanelUpdate;
        public event Action ProcedureRepeatSpeakEvent;
        public event Action ProcedurePreviousOperationEvent;
        public event Action ProcedureNextOperationEvent;
        
        /// <summary>
        /// Being static, this event is shared by every instance: any menu's OnEnable or
        /// ResetButtonStates notifies all subscribers. A static event keeps its handlers until they
        /// remove themselves.
        /// </summary>
        public static event Action OnUpdateWristMenu;
        
        /// <summary>
        /// The grab events pair the button with the last pointer-down data; the pen event also adds
        /// the button's sibling index.
        /// </summary>
        public event Action<WristButton, BaseEventData, int> OnPenColorGrabEvent;
        public event Action<WristButton, BaseEventData> OnEraserGrabEvent;
        public event Action<WristButton, BaseEventData> OnLaserPointerGrabEvent;
        public event Action<WristMenuGroup> OnDrawingMenuGroupClosed;
        
        /// <summary>
        /// Assigned in Start, so IsInScenario reports false before Start and OnDestroy skips the
        /// scenario unsubscriptions if Start never ran.
        /// </summary>
        private ContentScenarioManager _scenarioManager;
        /// <summary>
        /// Written only by SetScenarioOpen.
        /// </summary>
        private bool _isScenarioOpen;
        
        /// <summary>
        /// Stored by OnPointerDown and never cleared, so it is null before the first press and
        /// otherwise holds the most recent press.
        /// </summary>
        private BaseEventData _lastPointerDownEventData = null;
        public BaseEventData LastPointerDownEventData
        {
            get { return _lastPointerDownEventData; }
            set { _lastPointerDownEventData = value; }
        }

        /// <summary>
        /// Runs before OnEnable and Start. It sets up what later refreshes depend on: the button
        /// filter, the WristMenu link and the state singleton callbacks.
        /// </summary>
        private void Awake()
        {
            // includeInactive finds buttons under inactive parents, but only those whose own
            // GameObject is activeSelf now are kept. A button disabled in the prefab is therefore
            // never shown by SetWristButtonActive.
            _availableButtons = new HashSet<WristButton>(GetComponentsInChildren<WristButton>(true).Where(wristButton => wristButton.gameObject.activeSelf));
            _wristMenu = GetComponentInParent<WristMenu>();
            // OnActiveStateChanged can fire before the PlatformState callback below has run. Until
            // then _isVrOrHlPlatform is false, so only the video buttons are updated.
            _wristMenu.OnActiveStateChanged += OnActiveStateChanged;

            // The callback may run later; until it does, _isVrOrHlPlatform keeps its default
            // false.
            SynergyStateManager.WaitForSingleton<PlatformState>(this, () =>
            {
                _platformState = SynergyStateManager.GetSingleton<PlatformState>();
                _isVrOrHlPlatform = _platformState.IsVR;
            });
            // The VR check inside this callback reads _isVrOrHlPlatform as it stands when the
            // callback runs. The subscription therefore depends on the PlatformState callback
            // having already run.
            SynergyStateManager.WaitForSingleton<ProcedureActiveState>(this, () =>
            {
                _procedureActiveState = SynergyStateManager.GetSingleton<ProcedureActiveState>();
                if (_isVrOrHlPlatform)
                {
                    // Subscription is made only on VR platforms; elsewhere UpdateProcedureState is
                    // never driven by ActiveProcedureInSpace changes.
                    SynergyStateManager.Subscribe<WristMenuFunctions>(this, UpdateProcedureState, _procedureActiveState.ActiveProcedureInSpace);
                }
            });
            // Tracks which procedure viewer is current. UpdateProcedureVisibility then runs once
            // at once, so the buttons match the state present at this moment.
            SynergyStateManager.WaitForSingleton<LiveProcedureState>(this, () =>
            {
                _procedureEditorState = SynergyStateManager.GetSingleton<LiveProcedureState>();
                SynergyStateManager.Subscribe<WristMenuFunctions>(this, UpdateProcedureExistence, _procedureEditorState.CurrentIProcedureViewer);
                UpdateProcedureVisibility();
            });
            // Keeps the inch/cm swap objects in step with unit changes reported by the content
            // space.
            ContentSpaceManager.SafeInstance.UsingImperialSystem += UpdateMeasurementSystem;
            
        }

        /// <summary>
        /// Subscriptions that need the content space and its scenario manager are made here.
        /// RefreshInteractivity runs before _initialized is set, so OnEnable does not repeat work
        /// during startup.
        /// </summary>
        private void Start()
        {
            PermissionManager.PermissionsChanged += OnPermissionsChanged;

            ContentSpaceManager.SafeInstance.OnContentSpaceActivatedEvent += OnContentSpaceActivated;

            _scenarioManager = ContentSpaceManager.SafeInstance.GetScenarioManager();
            // Creating a scenario is handled the same way as opening one.
            _scenarioManager.ScenarioCreated += ScenarioManager_ScenarioOpened;
            _scenarioManager.ScenarioLoadStarted += ScenarioManager_ScenarioLoadStarted;
            _scenarioManager.ScenarioOpened += ScenarioManager_ScenarioOpened;
            _scenarioManager.ScenarioFailedToOpen += ScenarioManager_ScenarioFailedToOpen;
            _scenarioManager.ScenarioClosed += ScenarioManager_ScenarioClosed;
            ContentSpaceManager.SafeInstance.ScenarioDeleted += ScenarioManager_ScenarioDeleted;
            
            if (_drawingMenuGroup != null)
            {
              _drawingMenuGroup.OnHideGroup += OnDrawingGroupHidden;
            }

            RefreshInteractivity();

            // From now on OnEnable refreshes the menu itself.
            _initialized = true;
        }

        private void OnDrawingGroupHidden(WristMenuGroup menu)
        {
            OnDrawingMenuGroupClosed?.Invoke(menu);
        }

        /// <summary>
        /// Unity calls the first OnEnable before Start, when the scenario manager is still null.
        /// The _initialized guard skips that early refresh, and Start performs it instead.
        /// </summary>
        private void OnEnable()
        {
            if (_initialized) RefreshInteractivity();
            // Raised on every enable, including the first one before Start.
            OnUpdateWristMenu?.Invoke();
        }

        /// <summary>
        /// Recomputes button state from live sources, not from the cached flag. It is called from
        /// Start, OnEnable and every scenario open, create, delete, fail and close handler.
        /// </summary>
        private void RefreshInteractivity()
        {
            SetScenarioOpen(IsInScenario());

            // Without an active content space the measurement toggles keep their current state.
            if (ContentSpaceManager.SafeInstance.CurrentContentSpace != null)
            {
                var usingImperial = ContentSpaceManager.SafeInstance.CurrentContentSpace.UsingInches;
                UpdateMeasurementSystem(usingImperial);
            }

            if (_refreshOnStateChange != null)
            {
                foreach (var permissionInteractable in _refreshOnStateChange)
                {
                    permissionInteractable.RefreshCondition();
                }
            }

            // Goes through SetWristButtonActive, so the audio button changes only if it was active
            // at Awake.
            if (_audioButton != null)
            {
                SetWristButtonActive(_audioButton, _showAudioSettingsButton);
            }

            UpdateProcedureVisibility();
        }

        /// <summary>
        /// The viewer whose runtime Mode, GuidanceEnabled and JumpEnabled values currently drive
        /// UpdateProcedureVisibility.
        /// </summary>
        private IProcedureViewer _oldProcedureState;
        /// <summary>
        /// Acts only when the current viewer differs by reference from the remembered one. In that
        /// case it drops the old visibility subscription and subscribes to the new viewer's three
        /// runtime values. With no new viewer it refreshes directly so the procedure buttons hide.
        /// </summary>
        private void UpdateProcedureExistence()
        {
            IProcedureViewer procedureState = null;
            if (_procedureEditorState != null)
                procedureState = _procedureEditorState.CurrentIProcedureViewer.Value;

            if (procedureState != _oldProcedureState)
            {
                // The unsubscription is keyed by this handler, not by the old viewer's values.
                if (_oldProcedureState != null)
                    SynergyStateManager.Unsubscribe<WristMenuFunctions>(this, UpdateProcedureVisibility);
                _oldProcedureState = procedureState;
                if (procedureState != null)
                {
                    SynergyStateManager.Subscribe<WristMenuFunctions>(this, UpdateProcedureVisibility, procedureState.GetRuntimeState().Mode, procedureState.GetRuntimeState().GuidanceEnabled, procedureState.GetRuntimeState().JumpEnabled);
                }
                else
                {
                    UpdateProcedureVisibility();
                }
            }
        }

        /// <summary>
        /// Example: usingInches true turns _measurementSwapToCM on and _measurementSwapToInch off.
        /// Neither field is null-checked.
        /// </summary>
        private void UpdateMeasurementSystem(bool usingInches)
        {
            _measurementSwapToInch.SetActive(!usingInches);
            _measurementSwapToCM.SetActive(usingInches);
        }

        /// <summary>
        /// Shows the procedure buttons only when a viewer exists and its mode is Editing. Example:
        /// Editing with GuidanceEnabled true and JumpEnabled false shows previous and repeat-speak
        /// and hides next. Any other mode, or no viewer, hides all three.
        /// </summary>
        private void UpdateProcedureVisibility()
        {
            var isProcedure = false;
            var showNextPrev = false;
            var showRepeatSpeak = false;
            if (_procedureEditorState != null)
            {
                var edState = _procedureEditorState.CurrentIProcedureViewer.Value;
                if (edState != null)
                {
                    var rt = edState.GetRuntimeState();
                    if (rt.Mode.Value == ProcedurePlayerMode.Editing)
                    {
                        isProcedure = true;
                        showRepeatSpeak = rt.GuidanceEnabled;
                        showNextPrev = rt.JumpEnabled;
                    }
                }
            }
            _procedurePreviousButton?.SetButtonActive(isProcedure);
            _procedureNextButton?.SetButtonActive(showNextPrev);
            _repeatSpeakButton?.SetButtonActive(showRepeatSpeak);
        }

        /// <summary>
        /// ClearAllSubscriptions removes every state subscription this instance made, including the
        /// three-value one from UpdateProcedureExistence.
        /// </summary>
        private void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions<WristMenuFunctions>(this);
            PermissionManager.PermissionsChanged -= OnPermissionsChanged;
            // _wristMenu is dereferenced without a check; it was set in Awake.
            _wristMenu.OnActiveStateChanged -= OnActiveStateChanged;

            // The content-space manager may already be gone during teardown, so each
            // unsubscription from it is guarded.
            if (ContentSpaceManager.SafeInstance != null)
            {
                ContentSpaceManager.SafeInstance.OnContentSpaceActivatedEvent -= OnContentSpaceActivated;
                ContentSpaceManager.SafeInstance.UsingImperialSystem -= UpdateMeasurementSystem;
            }
            
            // Only non-null if Start ran, which is when these handlers were added.
            if (_scenarioManager != null)
            {
                _scenarioManager.ScenarioCreated -= ScenarioManager_ScenarioOpened;
                _scenarioManager.ScenarioLoadStarted -= ScenarioManager_ScenarioLoadStarted;
                _scenarioManager.ScenarioOpened -= ScenarioManager_ScenarioOpened;
                _scenarioManager.ScenarioFailedToOpen -= ScenarioManager_ScenarioFailedToOpen;
                _scenarioManager.ScenarioClosed -= ScenarioManager_ScenarioClosed;
                if (ContentSpaceManager.SafeInstance != null)
                {
                    ContentSpaceManager.SafeInstance.ScenarioDeleted -= ScenarioManager_ScenarioDeleted;
                }
            }

            if (_drawingMenuGroup != null)
            {
              _drawingMenuGroup.OnHideGroup -= OnDrawingGroupHidden;
            }
        }

        /// <summary>
        /// Resets the microphone toggle and notifies all menus, then passes !_isVrOrHlPlatform as
        /// the active flag. On VR that is false, so only the video buttons update. Elsewhere it is
        /// true but the platform check returns. Either way, only the video buttons change.
        /// </summary>
        private void OnContentSpaceActivated()
        {
            ResetButtonStates();
            OnActiveStateChanged(!_isVrOrHlPlatform);
        }

        /// <summary>
        /// Ignores its ContentSpace argument and forwards to the parameterless overload, which
        /// makes it fit an Action&lt;ContentSpace&gt; signature.
        /// </summary>
        private void ResetButtonStates(ContentSpace obj)
        {
            ResetButtonStates();
        }
        
        /// <summary>
        /// Reads the voice state from PlayerAudio and mirrors it onto the toggle. Assigning a Unity
        /// Toggle's isOn raises its onValueChanged when the value changes.
        /// </summary>
        private void ResetButtonStates()
        {
            _microphoneToggle.isOn = PlayerAudio.GetIsVoiceEnabled();
            OnUpdateWristMenu?.Invoke();
        }

        private void OnPermissionsChanged(UserPermission userPermission)
        {
        }

        private void ScenarioManager_ScenarioLoadStarted()
        {
            // Blocks a second load while one is in progress.
            _scenarioLoadButton.Button.interactable = false;
        }

        /// <summary>
        /// Shared by ScenarioCreated and ScenarioOpened. The load button is switched off after the
        /// refresh.
        /// </summary>
        private void ScenarioManager_ScenarioOpened()
        {
            RefreshInteractivity();
            _scenarioLoadButton.Button.interactable = false;
        }
        
        private void ScenarioManager_ScenarioDeleted()
        {
            RefreshInteractivity();
        }

        /// <summary>
        /// The menu is refreshed before the error popup, so the buttons reflect no open scenario
        /// while the popup shows.
        /// </summary>
        private void ScenarioManager_ScenarioFailedToOpen()
        {
            RefreshInteractivity();
            
            PopupSettings settings = new PopupSettings()
            {
                Message = "Something went wrong. Please try again.",
                MessageType = PopupManager.MessageType.error
            };
            PopupManager.Instance.CallFadePopup(settings);
        }

        /// <summary>
        /// RefreshInteractivity already calls SetScenarioOpen(IsInScenario()). The second call
        /// forces the closed layout whatever IsInScenario returned during the refresh.
        /// </summary>
        private void ScenarioManager_ScenarioClosed()
        {
            RefreshInteractivity();
            SetScenarioOpen(false);
        }

        /// <summary>
        /// False when Start has not yet run or no scenario is current.
        /// </summary>
        private bool IsInScenario()
        {
            return _scenarioManager != null && _scenarioManager.GetCurrentScenario() != null;
        }

        /// <summary>
        /// Opening a scenario also makes the wrist menu switch to its default group. Closing one
        /// leaves the active group as it is.
        /// </summary>
        private void SetScenarioOpen(bool scenarioOpen)
        {
            _isScenarioOpen = scenarioOpen;

            if (_isScenarioOpen)
            {
                WristMenu.SetDefaultGroupActive();
            }

            foreach (var wristButton in _disableInScenario)
            {
                SetWristButtonActive(wristButton, !_isScenarioOpen);
            }

            foreach (var wristButton in _enableInScenario)
            {
                SetWristButtonActive(wristButton, _isScenarioOpen);
            }

            var arrowColor = scenarioOpen ? _activeHighlightColor : _defaultColor;
            // Button.colors returns a ColorBlock struct copy, so it is changed and then assigned
            // back whole.
            var colors = _scenarioFoldout.Button.colors;
            colors.normalColor = arrowColor;
            _scenarioFoldout.Button.colors = colors;
            _scenarioBtnArrows.ChangeColor(arrowColor);
        }
        
        /// <summary>
        /// Example: fly true makes the walk button interactable and the fly button not, greying out
        /// the mode already in use.
        /// </summary>
        public void SetFlyVisualsToCameraButton(bool fly)
        {
            if (_cameraWalkButton != null)
                _cameraWalkButton.Button.interactable = fly;
            if (_cameraFlyButton != null)
                _cameraFlyButton.Button.interactable = !fly;
        }

        /// <summary>
        /// speedIndex is 1-based. Example: 2 becomes 1, so slot 1 is non-interactable and the rest
        /// interactable. A value of 0, or one beyond the array, leaves every slot interactable.
        /// </summary>
        public void SetSpeedVisualsToCameraSpeed(int speedIndex)
        {
            speedIndex--;
            for (int i = 0; i < _cameraSpeedButtons.Length; i++)
            {
                if (_cameraSpeedButtons[i] != null)
                    _cameraSpeedButtons[i].Button.interactable = speedIndex != i;
            }
        }

        /// <summary>
        /// Flags returned by RequestRemoteVideoState; Enabled gates both CanStart and CanStop.
        /// </summary>
        public class RemoteVideoState
        {
            public bool Enabled;
            public bool CanStart;
            public bool CanStop;
        }
        
        /// <summary>
        /// Runs on every WristMenu active-state change and on content-space activation. With no
        /// provider assigned, all flags default to false, which hides the main button and disables
        /// start and stop.
        /// </summary>
        public void UpdateRemoteVideoButtons()
        {
            var state = RequestRemoteVideoState?.Invoke() ?? new RemoteVideoState() { };
            if (_videoMainButton != null)
            {
                _videoMainButton.gameObject.SetActive(state.Enabled);
            }
            if (_startVideoChatButton != null)
            {
                _startVideoChatButton.Button.interactable = state.Enabled && state.CanStart;
            }
            if (_stopVideoChatButton != null)
            {
                _stopVideoChatButton.Button.interactable = state.Enabled && state.CanStop;
            }
        }
        
        /// <summary>
        /// Example: allowed true hides the allow button and shows the disallow button.
        /// </summary>
        public void UpdateGlobal3DDrawingAllowedState(bool allowed)
        {
            _global3DDrawerAllowButton.SetButtonActive(!allowed);
            _global3DDrawerDisallowButton.SetButtonActive(allowed);
        }

        /// <summary>
        /// Changes a button only if it is assigned and was recorded as active at Awake.
        /// </summary>
        private void SetWristButtonActive(WristButton wristButton, bool active)
        {
            if (wristButton == null) return;
            if (_availableButtons == null || !_availableButtons.Contains(wristButton)) return;
            wristButton.SetButtonActive(active);
        }

        /// <summary>
        /// As a Func field, only one provider is effectively used: with several handlers combined,
        /// the last one's return value is taken.
        /// </summary>
        public Func<RemoteVideoState> RequestRemoteVideoState;

        /// <summary>
        /// VideoCall Button Event Calls
        /// </summary>
        [UsedImplicitly]
        public void OnBeaconStandardClicked(WristButton button)
        {
            // The click handlers from here down are marked [UsedImplicitly] because they are
            // reached without direct C# calls. Most only forward to their event, and ?.Invoke
            // makes a click with no subscribers do nothing.
            OnBeaconStandardEvent?.Invoke(button);
        }
        
        [UsedImplicitly]
        public void OnBeaconArrowClicked(WristButton button)
        {
            OnBeaconArrowEvent?.Invoke(button);
        }
        
        [UsedImplicitly]
        public void OnBeaconCircleClicked(WristButton button)
        {
            OnBeaconCircleEvent?.Invoke(button);
        }
        
        [UsedImplicitly]
        public void OnBeaconDeleteAllClicked(WristButton button)
        {
            OnBeaconDeleteAllEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnVideoCallStartClicked(WristButton button)
        {
            OnVideoCallStart?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnVideoCallStopClicked(WristButton button)
        {
            OnVideoCallStop?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnCloseScenarioClicked(WristButton button)
        {
            // Clicks while no scenario is open are dropped.
            if (!_isScenarioOpen) return;
            OnCloseScenarioEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnExitClicked(WristButton button)
        {
            // Subscribers learn whether a scenario was open, not which button fired.
            OnExitEvent?.Invoke(_isScenarioOpen);
        }

        [UsedImplicitly]
        public void OnSaveClicked(WristButton button)
        {
            OnSaveEvent?.Invoke(button, _isScenarioOpen);
        }

        [UsedImplicitly]
        public void OnAttentionPingClicked(WristButton button)
        {
            OnAttentionPing?.Invoke();
        }
        
        [UsedImplicitly]
        public void OnSummonAllClicked(WristButton button)
        {
        }

        [UsedImplicitly]
        public void OnParticipantListClicked()
        {
            OnParticipantListEvent?.Invoke();
        }

        [UsedImplicitly]
        public void OnEnvironmentLockListClicked()
        {
            OnEnvironmentListEvent?.Invoke();
        }

        [UsedImplicitly]
        public void OnSpaceReportClicked()
        {
            OnSpaceReportEvent?.Invoke();
        }

        [UsedImplicitly]
        public void OnContentClicked(WristButton button)
        {
            OnContentClickEvent?.Invoke(button);
        }


        //Legacy buttons
        [UsedImplicitly]
        public void OnContentClicked(string typeName)
        {
            // Matching ignores case, so "portal" gives ContentType.Portal. Enum.TryParse also
            // accepts numeric strings such as "99" even if no member has that value. A failed
            // parse logs an exception and does not throw.
            if (Enum.TryParse(typeName, true, out ContentType value))
            {
                OnContentEvent?.Invoke(value, _isScenarioOpen);
            }
            else
            {
                Debug.LogException(new Exception($"Can't parse '{typeName}' to ContentType"));
            }
        }

        public void OnEquipmentClicked()
        {
            OnEquipmentEvent?.Invoke();
        }

        [UsedImplicitly]
        public void OnContentClickedSelectCashed()
        {
            // This and the following add-content pairs pass a fixed scenario flag, not
            // _isScenarioOpen: false for the plain button and true for the scenario variant.
            OnContentEvent?.Invoke(ContentType.SelectCashed, false);
        }

        [UsedImplicitly]
        public void OnContentClickedSelectCashedScenario()
        {
            OnContentEvent?.Invoke(ContentType.SelectCashed, true);
        }

        [UsedImplicitly]
        public void OnCreateScenarioClicked(WristButton button)
        {
            OnCreateScenarioEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnCaptureImageClicked(WristButton button)
        {
            OnCaptureImageEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnCaptureVideoClicked(WristButton button)
        {
            OnCaptureVideoEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnBoardClicked(WristButton button)
        {
            OnBoardClickEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnTextClicked(WristButton button)
        {
            Debug.Log("On Text Clicked Event invoke");
            OnTextClickEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnMeasurementHorizontalClicked(WristButton button)
        {
            OnMeasurementClickedEvent?.Invoke(button, MeasurementAxisLock.Horizontal);
        }

        [UsedImplicitly]
        public void OnMeasurementVerticalClicked(WristButton button)
        {
            OnMeasurementClickedEvent?.Invoke(button, MeasurementAxisLock.Vertical);
        }

        [UsedImplicitly]
        public void OnMeasurementFreeformClicked(WristButton button)
        {
            OnMeasurementClickedEvent?.Invoke(button, MeasurementAxisLock.Freeform);
        }

        [UsedImplicitly]
        public void OnSwapToInches(WristButton button)
        {
            Debug.Log("On Measurement Clicked Event invoke");
            OnInchesSwapClickedEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnSwapToCM(WristButton button)
        {
            Debug.Log("On Measurement Clicked Event invoke");
            OnCMSwaplickedEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnAddScenarioTextClicked(WristButton button)
        {
            Debug.Log("On Text Clicked Event invoke");
            OnAddScenarioTextClickEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnAddIoTClicked()
        {
            OnContentEvent?.Invoke(ContentType.IotDashboard, false);
        }

        [UsedImplicitly]
        public void OnAddIoTScenarioClicked()
        {
            OnContentEvent?.Invoke(ContentType.IotDashboard, true);
        }

        [UsedImplicitly]
        public void OnAddPortalClicked()
        {
            OnContentEvent?.Invoke(ContentType.Portal, false);
        }

        [UsedImplicitly]
        public void OnAddScenarioPortalClicked()
        {
            OnContentEvent?.Invoke(ContentType.Portal, true);
        }

        [UsedImplicitly]
        public void OnWebBrowserClicked(WristButton button)
        {
            OnWebBrowserClickEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnAddScenarioWebBrowserClicked(WristButton button)
        {
            OnAddScenarioWebBrowserClickEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnTipsAndTricksClicked(WristButton button)
        {
            OnTipsAndTricksEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnPointerDown(BaseEventData eventData)
        {
            // Kept so the grab handlers below can pass the press that started the current click.
            _lastPointerDownEventData = eventData;
        }

        [UsedImplicitly]
        public void OnLaserPointerClicked(WristButton button)
        {
            // Non-interactable buttons raise no grab event, even though the click reached this
            // handler.
            if (button.Button.interactable)
                OnLaserPointerGrabEvent?.Invoke(button, _lastPointerDownEventData);
        }

        [UsedImplicitly]
        public void OnPenColorClicked(WristButton button)
        {
            // The sibling index selects the colour. Example: the third child of its parent sends
            // 2.
            if (button.Button.interactable)
                OnPenColorGrabEvent?.Invoke(button, _lastPointerDownEventData, button.transform.GetSiblingIndex());
        }

        [UsedImplicitly]
        public void OnEraserClicked(WristButton button)
        {
            if (button.Button.interactable)
                OnEraserGrabEvent?.Invoke(button, _lastPointerDownEventData);
        }

        /// <summary>
        /// Flips the voice state read from PlayerAudio, not the toggle's own value. It writes the
        /// result to the toggle and to PlayerAudio, then sets the tooltip from a fresh read.
        /// Example: voice on gives false, the toggle turns off and the tooltip reads "Unmute
        /// microphone".
        /// </summary>
        public void OnMicrophoneToggled()
        {
            //Not Microphone Active Set vice versa
            var temp = !PlayerAudio.GetIsVoiceEnabled();
            _microphoneToggle.isOn = temp;
            PlayerAudio.SetIsVoiceEnabled(temp);

            if (PlayerAudio.GetIsVoiceEnabled() == true)
            {
                _mutetooltip.SetTooltip("Mute microphone");
            }
            else
            {
                _mutetooltip.SetTooltip("Unmute microphone");
            }
        }

        [UsedImplicitly]
        public void OnMuteAllOthers(WristButton button)
        {
            OnMuteAllOthersEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnAllow3DDrawing(bool allowed)
        {
            // Passes the inspector's bool through unchanged.
            On3DDrawingAllowedEvent?.Invoke(allowed);
        }

        [UsedImplicitly]
        public void OnAudioSettingsClicked(WristButton button)
        {
            OnAudioSettingsClickEvent?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnCameraClicked(WristButton button)
        {
            OnToggleCameraController?.Invoke(button);
        }

        [UsedImplicitly]
        public void OnCameraSetFlyMode(bool fly)
        {
            OnCameraSetFlyModeEvent?.Invoke(fly);
        }

        [UsedImplicitly]
        public void OnCameraSetSpeed(int speedIndex)
        {
            // Forwards the index as given; no range check is made here.
            OnCameraSetSpeedIndexEvent?.Invoke(speedIndex);
        }

        [UsedImplicitly]
        public void OnChangeToArModeButtonPressed()
        {
            OnChangeToArMode?.Invoke();
        }

        [UsedImplicitly]
        public void OnChangeToVrModeButtonPressed()
        {
            OnChangeToVrMode?.Invoke();
        }

        [UsedImplicitly]
        public void OnProcedurePanelButtonPressed()
        {
            ProcedurePanelUpdate?.Invoke();
        }

        [UsedImplicitly]
        public void OnProcedureRepeatSpeakButtonPressed()
        {
            ProcedureRepeatSpeakEvent?.Invoke();
        }

        [UsedImplicitly]
        public void OnProcedurePreviousOperationButtonPressed()
        {
            ProcedurePreviousOperationEvent?.Invoke();
        }

        [UsedImplicitly]
        public void OnProcedureNextOperationButtonPressed()
        {
            ProcedureNextOperationEvent?.Invoke();
        }

        /// <summary>
        /// Filled once in Awake; SetWristButtonActive changes only buttons in this set.
        /// </summary>
        private HashSet<WristButton> _availableButtons;
        private WristMenu _wristMenu;
        private bool _initialized;

        private PlatformState _platformState;
        private ProcedureActiveState _procedureActiveState;
        private LiveProcedureState _procedureEditorState;
        private SynergyBackendUserSettings _userBackendState;
        /// <summary>
        /// Copied once from PlatformState.IsVR; later changes to IsVR are not followed.
        /// </summary>
        private bool _isVrOrHlPlatform;

        /// <summary>
        /// When the active procedure ends while the procedure group is showing, the menu returns to
        /// its default group. Other groups are left alone.
        /// </summary>
        private void UpdateProcedureState()
        {
            if (!_isVrOrHlPlatform) return;
            if (!_procedureActiveState.ActiveProcedureInSpace.Value && _procedureShowMenuGroup != null)
            {
                if (_wristMenu.activeGroup == _procedureShowMenuGroup)
                {
                    _wristMenu.SetActiveGroup(_wristMenu.DefaultGroup);
                }
            }
        }

        /// <summary>
        /// Every change, showing or hiding, updates the video buttons first. The procedure group is
        /// opened only on activation on a VR platform with the group assigned and a procedure
        /// active. Example: the menu opens with no active group, so the default group is hidden and
        /// the procedure group set.
        /// </summary>
        private void OnActiveStateChanged(bool isActive)
        {
            UpdateRemoteVideoButtons();

            if (!isActive) return;
            if (_procedureShowMenuGroup == null) return;
            if (!_isVrOrHlPlatform) return;
            
            if (_procedureActiveState.ActiveProcedureInSpace.Value)
            {
                // With no active group, the default group is hidden explicitly before the
                // procedure group takes over.
                if(_wristMenu.activeGroup == null)
                    _wristMenu.DefaultGroup.Hide();
                
                if (_wristMenu.IsDefaultGroupActive() || _wristMenu.activeGroup == null)
                {
                    _wristMenu.SetActiveGroup(_procedureShowMenuGroup);
                }
            }
        }
    }
}
