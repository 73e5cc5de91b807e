using System;
using Synergy.SynergyAppState;
using BelvoTo.GenericWristMenu;
using UnityEngine;
using Synergy.StateManager;
using Synergy;

namespace BelvoTo.Synergy.Shared
{
    /// <summary>
    /// Shows the equipment button only while the current procedure has not been started, and hides
    /// the category parent when no sister button is visible.
    /// </summary>
    public class EquipmentButtonSetup : WristButtonSetup
    {
        private LiveProcedureState _procedureEditorState;
        private ProcedureActiveState _procedureActiveState;

        private IProcedureViewer _currentRuntimeProcedure = null;
        private WristButton _thisWristButton;
        private WristButton _categoryParent;

        public static event Action OnEquipmentButtonDeactivated;

        public async override void Setup()
        {
            // If the gameobject the script is attached to is unassigned, assume the script belongs to the same
            // gameobject and assign it.
            if (_thisWristButton == null)
            {
                _thisWristButton = GetComponent<WristButton>();
            }

            if (_categoryParent == null)
            {
                // Starts from the parent so the search does not return this button's own
                // WristButton.
                _categoryParent = transform.parent.GetComponentInParent<WristButton>();

            }


            // Guard so repeated Setup calls from OnEnable and content-space changes do not add
            // duplicate subscriptions.
            if (_procedureEditorState == null)
            {
                _procedureEditorState = await SynergyStateManager.GetSingletonAsync<LiveProcedureState>(this);
                // For now, we need to subscribe here, because if the Compiled Procedure choice goes from null to a Runtime Procedure,
                // we need to go ahead and show the equipment button
                SynergyStateManager.Subscribe<EquipmentButtonSetup>(
                    this, OnProcedureExistenceUpdated,
                    _procedureEditorState.CurrentIProcedureViewer);

                _procedureActiveState = await SynergyStateManager.GetSingletonAsync<ProcedureActiveState>(this);
                // If the Executer gets deactivated, we want to get rid of this button -- that is, bring the parent button
                // up one step, displaying the Category Parent instead.
                SynergyStateManager.Subscribe<EquipmentButtonSetup>(
                    this, OnProcedureActiveStateChanged,
                    _procedureActiveState.ActiveProcedureInSpace);
            }
        }

        private void OnProcedureExistenceUpdated()
        {
            var currentProcedure = _procedureEditorState.CurrentIProcedureViewer.Value;
            // Make sure the currently active one is actually new
            if (currentProcedure == _currentRuntimeProcedure)
            {
                return;
            }

            // Unsubscribe from the old one
            if (_currentRuntimeProcedure != null)
            {
                // Drops the started-state listener of the previous procedure before following the
                // new one.
                SynergyStateManager.Unsubscribe<EquipmentButtonSetup>(this, UpdateEquipmentButtonState);
            }

            _currentRuntimeProcedure = currentProcedure;

            if (currentProcedure != null)
            {
                SynergyStateManager.Subscribe<EquipmentButtonSetup>(
                    this, UpdateEquipmentButtonState,
                    currentProcedure.GetRuntimeState().HasBeenStarted);
            }
            else
            {
                // With no procedure the button falls back to visible.
                UpdateEquipmentButtonState();
            }
        }

        private void UpdateEquipmentButtonState()
        {
            var currentState = true;
            var runtimeState = _currentRuntimeProcedure?.GetRuntimeState();
            if (runtimeState != null)
            {
                currentState = !runtimeState.HasBeenStarted.Value;
            }

            // No change means no event, so listeners only hear about real visibility flips.
            if (gameObject.activeSelf == currentState) return;
            UpdateEquipmentParentState(currentState);
            gameObject.SetActive(currentState);
            OnEquipmentButtonDeactivated?.Invoke();
        }

        private void UpdateEquipmentParentState(bool active)
        {
            var shouldSwitch = true;
            // The parent is toggled only when no other sub-button is visible, so hiding this one
            // never hides sisters that are still shown.
            foreach (var sister in _categoryParent.SubButtons)
            {
                if (sister == _thisWristButton) continue;
                if (sister.gameObject.activeSelf)
                {
                    shouldSwitch = false;
                }
            }
            if(shouldSwitch)
            {
                _categoryParent.gameObject.SetActive(active);
            }
        }

        private void OnProcedureActiveStateChanged()
        {
            if (_procedureActiveState.ActiveProcedureInSpace.Value) return; // we don't care if procedures are becoming active

            // Once procedures stop, both buttons are shown again and the next procedure is treated
            // as new.
            _categoryParent.gameObject.SetActive(true);
            gameObject.SetActive(true);

            // Unsubscribe from the old one
            SynergyStateManager.Unsubscribe<EquipmentButtonSetup>(this, UpdateEquipmentButtonState);
            _currentRuntimeProcedure = null;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SynergyStateManager.ClearAllSubscriptions(this);
        }
    }
}
