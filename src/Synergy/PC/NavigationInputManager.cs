/*
 * Bridges the shared movement lock to the PC camera controller and the teleport system. Awake
 * publishes a NavigationInputState whose MovementLock is held under separate keys: one for a modal
 * platform sub-state, one for the shown load UI and one for a selected text field. Each change of
 * that lock runs UpdateNavigation, which turns camera movement and teleporting off together while
 * locked and back on together otherwise. Init has to run before the fly and speed helpers, because
 * it finds the CoreMovementController when none is assigned and resets fly mode and speed. The
 * Subscribe helpers push the current value once and then forward later changes.
 */
using System;
using Synergy.Common.Setup;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using TMPro;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.MenuSystem;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Emulators;
using BelvoTo.XRCore.Teleport;

namespace Synergy.PC
{
    public class NavigationInputManager : NavigationInputBase
    {
        /// <summary>
        /// Index written to CameraController.SpeedIndex by Init, so every Init starts at this speed
        /// step whatever the scene had.
        /// </summary>
        [SerializeField]
        private int _defaultSpeed = 2;
        [SerializeField]
        public CoreMovementController CameraController;

        /// <summary>
        /// Mirrors the last value pushed to TeleportManager, and only the two teleport helpers set
        /// it.
        /// </summary>
        private bool _teleportingAllowed;
        
        private ContentSpaceManager _contentSpaceManager;

        private NavigationInputState _navigationInputState;
        private PlatformState _platformState;

        protected void Awake()
        {
            // The lock subscription made next is what drives UpdateNavigation for the whole
            // lifetime of this object.
            _navigationInputState = new NavigationInputState();
            _navigationInputState.Publish(true);
            SynergyStateManager.Subscribe<NavigationInputManager>(this, OnMovementLockStateChanged, _navigationInputState.MovementLock);
        }

        private void OnMovementLockStateChanged()
        {
            UpdateNavigation();
        }
        
        internal void SubscribeToFlyMode(Action<bool> setFlyVisualsToCameraButton)
        {
            // The callback is called once with the current fly mode so the button matches before
            // any change event fires. A null CameraController throws here, so call this only after
            // Init.
            setFlyVisualsToCameraButton(CameraController.FlyMode);
            CameraController.OnFlyModeChanged += setFlyVisualsToCameraButton;
        }

        internal void UnsubscribeFromFlyMode(Action<bool> setFlyVisualsToCameraButton)
        {
            // The null check lets this run during teardown when the camera controller is already
            // gone.
            if (CameraController != null)
            {
                CameraController.OnFlyModeChanged -= setFlyVisualsToCameraButton;
            }
        }

        internal void SubscribeToSpeedChange(Action<int> setSpeedVisualsToCameraSpeed)
        {
            setSpeedVisualsToCameraSpeed(CameraController.SpeedIndex);
            CameraController.OnSpeedChanged += setSpeedVisualsToCameraSpeed;
        }

        internal void UnsubscribeFromSpeedChange(Action<int> setSpeedVisualsToCameraSpeed)
        {
            if (CameraController != null)
            {
                CameraController.OnSpeedChanged -= setSpeedVisualsToCameraSpeed;
            }
        }

        internal bool GetFlyMode()
        {
            return CameraController != null && CameraController.FlyMode;
        }

        public override void Init(CommonSetupScript commonSetup)
        {
            base.Init(commonSetup);

            if (CameraController == null)
            {
                CameraController = FindObjectOfType<CoreMovementController>();
            }
            
            InputFieldHandler.FieldSelected += OnTextFieldSelected;
            InputFieldHandler.FieldDeselected += OnTextFieldDeselected;
            ContentLoaderUI.ActiveState += OnLoadUiShown;
            
            // Every Init forces walking mode and the default speed before any content is loaded.
            CameraController.FlyMode = false;
            SetSpeed(_defaultSpeed);

            _contentSpaceManager = commonSetup.ContentSpaceManager;
            // Unloading a content space also drops the camera out of fly mode.
            _contentSpaceManager.ContentSpaceUnloaded += ContentSpaceManager_ContentSpaceUnloaded;

            // PlatformState may not exist yet, so subscribing to its sub-state waits until the
            // singleton appears.
            SynergyStateManager.WaitForSingleton<PlatformState>(this, () => {
                _platformState = SynergyStateManager.GetSingleton<PlatformState>(false);
                SynergyStateManager.Subscribe<NavigationInputManager>(this, OnPlatformSubStateChanged, _platformState.PlatformSubState);
            });
        }

        private void ContentSpaceManager_ContentSpaceUnloaded(ContentSpace obj)
        {
            if (CameraController != null)
            {
                CameraController.FlyMode = false;
            }
        }

        private void OnDestroy()
        {
            // While the application is quitting, all unsubscribing and unpublishing below is
            // skipped.
            if (PlatformState.IsQuitting)
            {
                return;
            }
            
            InputFieldHandler.FieldSelected -= OnTextFieldSelected;
            InputFieldHandler.FieldDeselected -= OnTextFieldDeselected;
            ContentLoaderUI.ActiveState -= OnLoadUiShown;
            if (_contentSpaceManager != null)
            {
                _contentSpaceManager.ContentSpaceUnloaded -= ContentSpaceManager_ContentSpaceUnloaded;
            }
            _navigationInputState.UnPublish();
            SynergyStateManager.ClearAllSubscriptions<NavigationInputManager>(this);
        }

        private void OnPlatformSubStateChanged()
        {
            // Locks the "platformSubState" key only while the sub-state is Modals and releases it
            // otherwise. The keys are independent, so a focused text field keeps movement locked
            // after the modal closes.
            _navigationInputState.MovementLock.SetLockedForKey("platformSubState",
                _platformState.PlatformSubState.Value == PlatformState.SubState.Modals);
        }

        private void OnLoadUiShown(bool shown)
        {
            if (shown)
            {
                _navigationInputState.MovementLock.LockForKey("loadUi");
                // Each time the load UI appears, the view is reset to face world forward.
                CameraController.SetLookDirection(Vector3.forward);
            }
            else
            {
                _navigationInputState.MovementLock.UnlockForKey("loadUi");
            }
            
        }

        private void OnTextFieldSelected(TMP_InputField field)
        {
            _navigationInputState.MovementLock.LockForKey("keyboardSelected");
        }

        private void OnTextFieldDeselected(TMP_InputField field)
        {
            _navigationInputState.MovementLock.UnlockForKey("keyboardSelected");
        }

        internal void SetSpeed(int speedIndex)
        {
            CameraController.SpeedIndex = speedIndex;
        }

        internal void SetFlyMode(bool fly)
        {
            CameraController.FlyMode = fly;
        }

        public override void SetPlayerPlacement(Vector3 footPosition, Vector3 lookDirection)
        {
            CameraController.SetFootPosition(footPosition);
            CameraController.SetLookDirection(lookDirection);
        }

        private void UpdateNavigation()
        {
            // With an open modal plus a focused text field, Value stays true until both keys are
            // released.
            if (_navigationInputState.MovementLock.Value)
            {
                DisableNavigationInput();
                DisableTeleporting();
            }
            else
            {
                EnableNavigationInput();
                EnableTeleporting();
            }
        }

        private void EnableNavigationInput()
        {
            // The null-conditional call makes a lock change that arrives before Init has found a
            // controller do nothing.
            CameraController?.Enable();
        }

        private void DisableNavigationInput()
        {
            CameraController?.Disable();
        }

        private void DisableTeleporting()
        {
            _teleportingAllowed = false;
            // Setting the field and the TeleportManager in one place keeps them in step.
            TeleportManager.Instance.SetIsTeleportingEnabled(_teleportingAllowed);
        }

        private void EnableTeleporting()
        {
            _teleportingAllowed = true;
            TeleportManager.Instance.SetIsTeleportingEnabled(_teleportingAllowed);
        }
    }
}
