/*
 * Stands in as the review-anchors panel by showing a popup that asks the user to inspect the AR
 * space, with Expand area and Save buttons. The two setters only store actions, and
 * HasBecomeActive(true) reads them when it builds the popup buttons, so the setters must run
 * before activation. Re-activating closes the earlier popup before opening a new one, so this
 * component keeps at most one open. Scan progress only makes the root visible.
 */
using System;
using System.Collections.Generic;
using Common.CVI;
using Synergy.Modules.PopupSystem;
using static Synergy.SynergyAppState.CreateArSpaceUiState;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.Utilities;

public class ReviewAnchorUIState : MonoBehaviour, ICallbackHandler
{
    [SerializeField] private GameObject _rootGameObject;

    private Action _saveAction;
    private Action _keepExpandingAction;
    private SynergyPopup _popup;

    public void HasBecomeActive(bool active)
    {
        // Deactivating hides the root but leaves any open popup in place; that popup is closed
        // only on the next activation.
        _rootGameObject.SetActive(active);

        if (active)
        {
            if (_popup != null)
                _popup.ClosePopup();

            // The actions are read here, so an action stored after this point does not reach the
            // popup already shown.
            var buttonSettingsList = new List<PopupButton>
            {
                new PopupButton("Expand area", _keepExpandingAction),
                new PopupButton("Save", _saveAction)
            };
            
            RequestPopupSettings settings = new RequestPopupSettings
            {
                Header = "Inspect your AR Space",
                Message =
                    $"Look around to inspect the placement of AR anchors.\nHave you walked around the entire area of your AR Space?\nContent far away from an AR anchor is less stable.",
                MessageType = PopupManager.MessageType.generic,
                Buttons = buttonSettingsList
            };
            _popup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(settings);
        }   
    }

    public void AnchorProgressUpdate(float progress)
    {
        
    }
    public void ProcessScanProgressUpdated(float progress)
    {
        // Progress shows the root if hidden but does not open the popup.
        if (!_rootGameObject.activeSelf)
            _rootGameObject.SetActive(true);
    }

    /// <summary>
    /// The stored action becomes the Expand area popup button, not an abort.
    /// </summary>
    public void SetAbortScanButtonOnClick(Action keepExpandingAction)
    {
        _keepExpandingAction = keepExpandingAction;
    }

    /// <summary>
    /// The stored action becomes the Save popup button.
    /// </summary>
    public void SetSetupFinishedButtonOnClick(Action saveAction)
    {
        _saveAction = saveAction;
    }

    public void SetSetupFinishedButtonInteractable(bool interactable)
    {
        
    }

    public void SetFinishedButtonText(string text)
    {
        
    }

    public void SetFinishedButtonActive(bool active)
    {
        
    }
}
