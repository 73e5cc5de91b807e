/*
 * Chooses which of four UI panels drives the create-AR-space flow from a shared user sub-state,
 * and routes scan and anchor events to the current panel through the ICallbackHandler interface.
 * Awake finds one handler per panel, awaits the user state, subscribes to sub-state changes, then
 * hooks scan-controller and anchor-system events and caches the popup manager. Each sub-state
 * change deactivates the old handler, builds a CreateArSpaceUiState holding the matching handler,
 * wires its buttons, activates it and publishes it. Saving runs through a name popup; closing it
 * without a button opens a cancel confirmation, and closing that without a button reopens the name
 * popup. Results leave the class through the EndScanEvent, AbortScanEvent and ProcessScanEvent
 * events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.CVI;
using Synergy.Common;
using Synergy.Modules.PopupSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using static Synergy.SynergyAppState.CreateArSpaceUiState;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;

namespace VRMeetingRoom.CreateArSpaceUI
{
    public class CreateArSpaceUiController : MonoBehaviour
    {
        [Header("Ui States")]
        [SerializeField] private GameObject _scanState;
        [SerializeField] private GameObject _processScanState;
        [SerializeField] private GameObject _anchorOnlyState;
        [SerializeField] private GameObject _reviewAnchorsState;

        [Header("References")]
        [SerializeField] private IosTextureScanController _scanController;

        private PopupManager _popupManager;
        
        /// <summary>
        /// Filled once in Awake; comparing against _anchorOnlyCallbackHandler is how the
        /// anchor-only panel is recognised later.
        /// </summary>
        private ICallbackHandler _scanStateCallbackHandler;
        private ICallbackHandler _processScanStateCallbackHandler;
        private ICallbackHandler _anchorOnlyCallbackHandler;
        private ICallbackHandler _reviewAnchorCallbackHandler;
        
        /// <summary>
        /// Null in the None, Failure and Done sub-states and before the first change, which is why
        /// calls through it use null-conditionals.
        /// </summary>
        private CreateArSpaceUiState _currentUiState;

        private SynergyUserState _userState;
        
        public const float ProcessingPercentageDivider = .5f;

        /// <summary>
        /// The latest popup of each kind is kept so a new one can detach the close handler from the
        /// old and close it first.
        /// </summary>
        private SynergyPopup _saveScanPopup;
        private SynergyPopup _cancelScanPopup;

        public event Action EndScanEvent;
        public event Action AbortScanEvent;
        public event Action ScanAgainEvent;
        public event Action<string> ProcessScanEvent;

        /// <summary>
        /// Awake is async void, so the steps after the await run in a later continuation: until the
        /// user state resolves, no sub-state, scan or anchor events are handled and _popupManager
        /// is null, and an exception after the await has no caller to observe it.
        /// </summary>
        private async void Awake()
        {
            GetICallbackHandlers();
            
            await InitializeStateHolderReferences();
            // Must follow the await, since the subscription reads _userState.
            SubscribeToStateHolders();

            SubscribeToEvents();

            InitializeReferences();
        }

        private void GetICallbackHandlers()
        {
            // This overload searches only active objects, so each panel must be active when Awake
            // runs or its handler stays null.
            _scanStateCallbackHandler = _scanState.GetComponentInChildren<ICallbackHandler>();
            _anchorOnlyCallbackHandler = _anchorOnlyState.GetComponentInChildren<ICallbackHandler>();
            _processScanStateCallbackHandler = _processScanState.GetComponentInChildren<ICallbackHandler>();
            _reviewAnchorCallbackHandler = _reviewAnchorsState.GetComponentInChildren<ICallbackHandler>();
        }

        private async Task InitializeStateHolderReferences()
        {
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
        }

        private void SubscribeToStateHolders()
        {
            // Keyed to this controller so ClearAllSubscriptions in OnDestroy can drop it.
            SynergyStateManager.Subscribe<CreateArSpaceUiController>(this,
                OnCreateArSpaceSubStateChanged,
                _userState.UserCreateArSpaceSubState);
        }

        private void SubscribeToEvents()
        {
            // The scan controller is optional; with none assigned, panels get no progress or
            // ready-to-save calls.
            if (_scanController != null)
            {
                _scanController.ProcessScanProgressUpdated += OnProcessScanProgressUpdated;
                _scanController.AnchorMapHasMinimumData += OnAnchorMapReadyToSave;
            }

            // This subscription is not removed in OnDestroy.
            MonoSingleton<ContentSpaceManager>.Instance.AnchorSystem.OnWorldMapCreated += OnAnchorCreated;
        }

        private void InitializeReferences()
        {
            _popupManager = MonoSingleton<PopupManager>.Instance;
        }
        
        private void OnProcessScanProgressUpdated(float progress)
        {
            // Progress is forwarded only to the current handler and dropped when no panel is
            // active.
            _currentUiState?.CallbackHandler?.ProcessScanProgressUpdated(progress);
        }

        /// <summary>
        /// Besides the scan controller event, this is called directly when the anchor-only panel is
        /// set up and when a world map is created while that panel is current.
        /// </summary>
        private void OnAnchorMapReadyToSave()
        {
            _currentUiState?.CallbackHandler?.SetFinishedButtonActive(true);
            _currentUiState?.CallbackHandler?.SetSetupFinishedButtonInteractable(true);
            
            // Against a null current state this compares null with the anchor-only handler, but
            // every call that uses the text is skipped anyway.
            string buttonText = _currentUiState?.CallbackHandler == _anchorOnlyCallbackHandler
                ? "Save"
                : "Complete scan and save";
            
            _currentUiState?.CallbackHandler?.SetFinishedButtonText(buttonText);
        }

        private void OnCreateArSpaceSubStateChanged()
        {
            // The new value is read from the user state rather than passed in by the subscription.
            SetUpUiState(_userState.UserCreateArSpaceSubState.Value);
        }

        private void SetUpUiState(SynergyUserState.CreateArSpaceSubState subState)
        {
            // The old handler is deactivated before the new one is wired; for the scan and
            // anchor-only panels that removes their old button listeners. Re-entering the same
            // sub-state deactivates and re-wires the same handler.
            _currentUiState?.CallbackHandler?.HasBecomeActive(false);
            _currentUiState = null;
            switch (subState)
            {
                case SynergyUserState.CreateArSpaceSubState.Scan:
                    SetScanEnvironmentCallbackHandler();
                    break;
                
                case SynergyUserState.CreateArSpaceSubState.Save:
                    SetProcessAndSaveScanCallbackHandler();
                    break;
                
                case SynergyUserState.CreateArSpaceSubState.AnchorsOnly:
                    SetAnchorsOnlyEnvironmentCallbackHandler();
                    break;
                
                case SynergyUserState.CreateArSpaceSubState.ReviewAnchors:
                    SetReviewAnchorCallbackHandler();
                    break;
                
                // None, Failure and Done leave no current panel, so forwarded scan and anchor
                // events are ignored until another sub-state arrives.
                case SynergyUserState.CreateArSpaceSubState.None:
                    break;
                
                case SynergyUserState.CreateArSpaceSubState.Failure:
                    break;
                
                case SynergyUserState.CreateArSpaceSubState.Done:
                    break;

                default:
                    break;
            }
            // Activation comes after the buttons are wired; the review panel depends on this
            // because it builds its popup from the actions stored by the setters.
            _currentUiState?.CallbackHandler?.HasBecomeActive(true);
            _currentUiState?.Publish();
        }

        private void SetScanEnvironmentCallbackHandler()
        {
            // The scan finish button starts disabled with Keep scanning... until the scan
            // controller reports enough anchor-map data.
            _currentUiState = new CreateArSpaceUiState();
            _currentUiState.CallbackHandler = _scanStateCallbackHandler;
            _currentUiState.CallbackHandler.SetAbortScanButtonOnClick(OnAbortScanButtonClicked);
            _currentUiState.CallbackHandler.SetSetupFinishedButtonInteractable(false);
            _currentUiState.CallbackHandler.SetFinishedButtonText("Keep scanning...");
            _currentUiState.CallbackHandler.SetSetupFinishedButtonOnClick(OnScanFinishedButtonClicked);
        }
        
        private void SetAnchorsOnlyEnvironmentCallbackHandler()
        {
            _currentUiState = new CreateArSpaceUiState();
            // The current state must hold this handler before OnAnchorMapReadyToSave runs below,
            // so the label resolves to Save.
            _currentUiState.CallbackHandler = _anchorOnlyCallbackHandler;
            _currentUiState.CallbackHandler.SetAbortScanButtonOnClick(OnAbortScanButtonClicked);

            // With no ContentSpaceManager instance the finish button is disabled with a blank
            // label; otherwise it is shown and enabled as Save straight away.
            if (MonoSingleton<ContentSpaceManager>.Instance == null)
            {
                _currentUiState.CallbackHandler.SetSetupFinishedButtonInteractable(false);
                _currentUiState.CallbackHandler.SetFinishedButtonText("");
            }
            else
                OnAnchorMapReadyToSave();

            _currentUiState.CallbackHandler.SetSetupFinishedButtonOnClick(OnAnchorReviewButtonClicked);
        }

        #region Scan callbacks

        private void OnAbortScanButtonClicked()
        {
            // Passing AbortScanEvent passes its current delegate value, so only handlers
            // subscribed when this popup is built run on Stop scanning.
            RequestPopupSettings settings = new RequestPopupSettings
            {
                Header = "Stop scan",
                Message = "Do you want to stop your scan?",
                MessageType = PopupManager.MessageType.warning,
                Buttons = new List<PopupButton> {
                    new PopupButton("Stop scanning", AbortScanEvent, StylableButton.ColorTheme.Red),
                    new PopupButton("Keep scanning", null, StylableButton.ColorTheme.Red),
                }
            };
            MonoSingleton<PopupManager>.Instance.CallRequestPopup(settings);
        }

        private void OnScanFinishedButtonClicked()
        {
            // The finish button is hidden first so it cannot be pressed again while the save flow
            // runs; EndScanEvent fires before the name popup appears.
            _currentUiState.CallbackHandler.SetFinishedButtonActive(false);
            EndScanEvent?.Invoke();
            ShowSavePopup();
        }

        #endregion
 
        // anchors only

        private void OnAnchorReviewButtonClicked()
        {
            _currentUiState.CallbackHandler.SetFinishedButtonActive(false);
            // Switching to ReviewAnchors runs SetUpUiState through the sub-state subscription,
            // which swaps in the review panel.
            _userState.UserCreateArSpaceSubState.Set(SynergyUserState.CreateArSpaceSubState.ReviewAnchors, forceTrigger: false);
        }

        /// <summary>
        /// Wired as the review panel's Expand area action; returning to AnchorsOnly re-wires the
        /// anchor-only panel.
        /// </summary>
        private void KeepAddingAnchorsBtnCliked()
        {
            _userState.UserCreateArSpaceSubState.Set(SynergyUserState.CreateArSpaceSubState.AnchorsOnly, forceTrigger: false);
        }

        private void SaveAnchorOnlySpaceBtnCliked()
        {
            ShowSavePopup();
        }

        private void ShowSavePopup()
        {
            string userInput = "";

            // The old popup's close handler is detached before it is closed, so closing it here
            // does not open the cancel confirmation.
            if (_saveScanPopup != null)
            {
                _saveScanPopup.OnPopupClose -= OnSavePopupClose;
                _saveScanPopup.ClosePopup();
            }

            _saveScanPopup = _popupManager.CallInputPopup(
                header: "Name space",
                defaultInputString: "AR_" + $"{DateTime.Now:MM_d_HH_mm_ss}",
                userInput: (text) =>
                {
                    // Captured by the Save lambda, so Save sends the latest typed text; the popup
                    // calls this with the default at once, so with no typing Save sends the default.
                    userInput = text;
                },
                type: PopupManager.MessageType.warning,
                buttons: new List<PopupButton>
                {
                    new PopupButton("Cancel scan", OnCancelScanButtonPressed, StylableButton.ColorTheme.Red),
                    new PopupButton("Save", () => { OnSaveSpacePopupButtonPressed(userInput); }, StylableButton.ColorTheme.Red)
                }
            );

            // Attached after creation and detached when Cancel scan or Save is pressed, so only
            // other ways of closing the popup reach OnSavePopupClose.
            _saveScanPopup.OnPopupClose += OnSavePopupClose;
        }

        private void OnSaveSpacePopupButtonPressed(string userInput)
        {
            // Detached before raising the event, so a close that follows the button press does not
            // open the cancel confirmation.
            _saveScanPopup.OnPopupClose -= OnSavePopupClose;
            ProcessScanEvent?.Invoke(userInput);
        }
        
        private void OnCancelScanButtonPressed()
        {
            // Shared by the name popup's Cancel scan button and the cancel confirmation's Cancel
            // button.
            _saveScanPopup.OnPopupClose -= OnSavePopupClose;
            AbortScanEvent?.Invoke();
        }

        private void OnSavePopupClose(SynergyPopup popup)
        {
            // Closing popup because the user pressed the backdrop or X instead of the buttons
            if (_cancelScanPopup != null)
            {
                _cancelScanPopup.OnPopupClose -= OnSavePopupClose;
                _cancelScanPopup.ClosePopup();
            }
            _cancelScanPopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(new RequestPopupSettings
            {
                Header = "Cancel setup?",
                Message = "This will cancel current setup. Are you sure?",
                MessageType = PopupManager.MessageType.warning,
                Buttons = new List<PopupButton> {
                    new PopupButton("Cancel", () =>
                    {
                        // Detaching before acting keeps the confirmation's close from also
                        // reopening the name popup.
                        _cancelScanPopup.OnPopupClose -= OnCancelScanPopupClose;
                        OnCancelScanButtonPressed();
                    }, StylableButton.ColorTheme.Red),
                    new PopupButton("Save", () =>
                    {
                        _cancelScanPopup.OnPopupClose -= OnCancelScanPopupClose;
                        // Save goes back to the name popup rather than saving directly, so a name
                        // is still chosen there.
                        ShowSavePopup();
                    }, StylableButton.ColorTheme.Red)
                }
            });
            _cancelScanPopup.OnPopupClose += OnCancelScanPopupClose;
        }

        /// <summary>
        /// Dismissing the confirmation without a button returns the user to the name popup, so the
        /// flow ends only through a button.
        /// </summary>
        private void OnCancelScanPopupClose(SynergyPopup popup)
        {
            _cancelScanPopup.OnPopupClose -= OnCancelScanPopupClose;
            ShowSavePopup();
        }

        /// <summary>
        /// No buttons are wired for the Save sub-state; its panel only receives activation and
        /// progress calls.
        /// </summary>
        private void SetProcessAndSaveScanCallbackHandler()
        {
            _currentUiState = new CreateArSpaceUiState();
            _currentUiState.CallbackHandler = _processScanStateCallbackHandler;
        }
        
        private void SetReviewAnchorCallbackHandler()
        {
            _currentUiState = new CreateArSpaceUiState();
            // The abort slot carries the keep-adding action and the finish slot the save action,
            // which the review panel shows as its popup buttons.
            _currentUiState.CallbackHandler = _reviewAnchorCallbackHandler;
            _currentUiState.CallbackHandler.SetSetupFinishedButtonInteractable(true);
            _currentUiState.CallbackHandler.SetAbortScanButtonOnClick(KeepAddingAnchorsBtnCliked);
            _currentUiState.CallbackHandler.SetSetupFinishedButtonOnClick(SaveAnchorOnlySpaceBtnCliked);
        }

        /// <summary>
        /// State subscriptions are set up once in Awake, so they are cleared only at destroy and
        /// last while the object is inactive.
        /// </summary>
        private void OnDestroy()
        {
            ClearStateHolderSubscriptions();

            // Only the scan-controller handlers are removed here.
            UnsubscribeFromEvents();
        }

        private void ClearStateHolderSubscriptions()
        {
            SynergyStateManager.ClearAllSubscriptions<CreateArSpaceUiController>(this);
        }

        private void UnsubscribeFromEvents()
        {
            if (_scanController != null)
            {
                _scanController.ProcessScanProgressUpdated -= OnProcessScanProgressUpdated;
                _scanController.AnchorMapHasMinimumData -= OnAnchorMapReadyToSave;
            }
        }

        private void OnAnchorCreated()
        {
            // Anchors created outside the anchor-only panel change nothing.
            if (_currentUiState == null || _currentUiState.CallbackHandler == null)
                return;

            // Reuses the ready-to-save path, so a new world map shows and enables the Save button.
            if (_currentUiState.CallbackHandler == _anchorOnlyCallbackHandler)
                OnAnchorMapReadyToSave();
        }
    }
}
