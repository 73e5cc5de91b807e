/*
 * Shows and hides the PC wrist menu from shared state and passes its camera controls on to the
 * navigation manager. Visibility needs both _hideHud to be false and the aggregated AllowedLock to
 * be free. That lock holds keys for being outside the room, for manual alignment or anchor
 * guidance, and for a connection state other than TryingToConnect or Leaving. Ctrl+H toggles
 * _hideHud only while the lock is free. The menu is built on the first OnRoomReady, which wires
 * the fly, speed and laser events and waits for the user, procedure and alignment singletons
 * before subscribing to them. DestroyWristMenu undoes this and clears the created flag.
 */
using System;
using Synergy.Common.Procedures;
using Synergy.Common.Setup;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.EventSystems;
using BelvoTo.ContentSystem;
using BelvoTo.GenericWristMenu;
using BelvoTo.Synergy.Shared.Tools;
using BelvoTo.Synergy.Shared.UI;
using BelvoTo.Synergy.Shared.WristMenu;
using BelvoTo.Utilities;

namespace Synergy.PC
{
    public class PCWristMenuController : CommonWristMenuSetup
    {
        /// <summary>
        /// Set by Ctrl+H and by the alignment, connection and room handlers;
        /// UpdateWristMenuVisibility reads it together with the lock.
        /// </summary>
        protected bool _hideHud;

        private NavigationInputManager _navigationManager;
        /// <summary>
        /// Guards OnRoomReady so the menu is created at most once until DestroyWristMenu clears the
        /// flag.
        /// </summary>
        private bool _created;
        /// <summary>
        /// Last visibility applied to the menu, used to skip repeated Show and Hide calls.
        /// </summary>
        private bool _visible;

        private AnchorAlignmentState _anchorAlignmentState;
        private SynergyUserState _synergyUserState;
        private ProcedureManagerState _procedureManagerState;

        /// <summary>
        /// Key owned by this controller for the in-room condition. OnLeftRoom locks it, and room
        /// readiness or an anchor snap unlocks it.
        /// </summary>
        private object _inRoomLock;

        protected WristMenuVisibilityState VisibilityState;

        /// <summary>
        /// True only when this controller last chose to show the menu and the menu itself reports
        /// being active.
        /// </summary>
        public bool IsVisible => _visible && _wristMenu.IsActive;
        
        // ReSharper disable once InconsistentNaming
        private GameObject _laserObject;

        public override void Initialize(CommonSetupScript commonSetup)
        {
            base.Initialize(commonSetup);
            
            VisibilityState = new WristMenuVisibilityState();
            VisibilityState.Publish(true);
            // The key is created once here and reused by every later lock and unlock of the
            // in-room condition.
            _inRoomLock = VisibilityState.AllowedLock.CreateKey();

            // The menu's fly and speed controls go through this reference. The as cast gives null
            // unless the setup's navigation object is a NavigationInputManager.
            _navigationManager = commonSetup.NavigationInputBase as NavigationInputManager;
            // Lets WorldspacePlacer place objects relative to the current main camera.
            WorldspacePlacer.SetGetCameraTransformFunction(GetCameraTransform);
            
            UpdateWristMenuVisibility();
        }

        /// <summary>
        /// Published state whose AllowedLock gathers every keyed reason that the menu may not be
        /// shown.
        /// </summary>
        protected class WristMenuVisibilityState : StateHolder<WristMenuVisibilityState>
        {
            public readonly AggregatedLockedStateField AllowedLock = new AggregatedLockedStateField();
        }

        protected virtual void Update()
        {
            // While any key holds the lock, Ctrl+H is ignored, so the user cannot reveal the menu
            // during alignment or before entering the room.
            if (VisibilityState == null || VisibilityState.AllowedLock.Value)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.H))
            {
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    _hideHud = !_hideHud;
                    UpdateWristMenuVisibility();
                }
            }
        }

        protected override void CreateWristMenu(WristMenu wristMenu)
        {
            base.CreateWristMenu(wristMenu);

            WristMenuFunctions wristMenuFunctions = wristMenu.GetComponent<WristMenuFunctions>();
            wristMenuFunctions.OnCameraSetFlyModeEvent += WristMenuFunction_SetFlyMode;
            wristMenuFunctions.OnCameraSetSpeedIndexEvent += WristMenuFunction_SetSpeed;
            wristMenuFunctions.OnLaserPointerGrabEvent += WristMenuFunctions_OnLaserPointerGrabEvent;

            // Each call sets the menu buttons to the current fly mode or speed right away and
            // keeps them in sync afterwards.
            _navigationManager.SubscribeToFlyMode(wristMenuFunctions.SetFlyVisualsToCameraButton);
            _navigationManager.SubscribeToSpeedChange(wristMenuFunctions.SetSpeedVisualsToCameraSpeed);
            
            ContentSpaceManager.Instance.ContentSpaceLoadedAnchorsSnapped += OnAnchorsSnapped;

            // The nested waits mean these subscriptions start only once both the user and the
            // procedure singletons exist, whichever appears first.
            SynergyStateManager.WaitForSingleton<SynergyUserState>(this, () => {
                SynergyStateManager.WaitForSingleton<ProcedureManagerState>(this, () => {
                    _synergyUserState = SynergyStateManager.GetSingleton<SynergyUserState>(false);
                    _procedureManagerState = SynergyStateManager.GetSingleton<ProcedureManagerState>(false);
                    SynergyStateManager.Subscribe<PCWristMenuController>(this, OnProcedureStateChange, _procedureManagerState.ProcedureEditMode, _procedureManagerState.ProcedureMode );
                    SynergyStateManager.Subscribe<PCWristMenuController>(this, OnConnectionStateChange, _synergyUserState.ConnectionState );
                    UpdateWristMenuVisibility();
                });
            });

            SynergyStateManager.WaitForSingleton<AnchorAlignmentState>(this, () => {
                _anchorAlignmentState = SynergyStateManager.GetSingleton<AnchorAlignmentState>(false);
                SynergyStateManager.Subscribe<PCWristMenuController>(this, OnAlignmentStateChange, _anchorAlignmentState.AlignmentState, _anchorAlignmentState.AlignmentSystem, _anchorAlignmentState.AnchorGuidance );
                UpdateWristMenuVisibility();
            });

            // The forced update calls Show or Hide even when _visible already matches, so the new
            // menu reflects the current state.
            UpdateWristMenuVisibility(true);
        }

        private void WristMenuFunction_SetSpeed(int speedIndex)
        {
            _navigationManager.SetSpeed(speedIndex);
        }

        private void WristMenuFunction_SetFlyMode(bool fly)
        {
            _navigationManager.SetFlyMode(fly);
        }

        protected override void DestroyWristMenu(WristMenu wristMenu)
        {
            WristMenuFunctions wristMenuFunctions = wristMenu.GetComponent<WristMenuFunctions>();
            if (wristMenuFunctions != null)
            {
                wristMenuFunctions.OnCameraSetFlyModeEvent -= WristMenuFunction_SetFlyMode;
                wristMenuFunctions.OnCameraSetSpeedIndexEvent -= WristMenuFunction_SetSpeed;
                wristMenuFunctions.OnLaserPointerGrabEvent -= WristMenuFunctions_OnLaserPointerGrabEvent;
                
                // The null check covers teardown when no content space manager instance is
                // available.
                ContentSpaceManager cspMan = ContentSpaceManager.SafeInstance;
                if (cspMan != null)
                {
                    cspMan.ContentSpaceLoadedAnchorsSnapped -= OnAnchorsSnapped;
                }

                if (_navigationManager != null)
                {
                    _navigationManager.UnsubscribeFromFlyMode(wristMenuFunctions.SetFlyVisualsToCameraButton);
                }

                if (_navigationManager != null)
                {
                    _navigationManager.UnsubscribeFromSpeedChange(wristMenuFunctions.SetSpeedVisualsToCameraSpeed);
                }
            }
            // Clears the subscriptions made in CreateWristMenu, so a later creation subscribes
            // afresh.
            SynergyStateManager.ClearAllSubscriptions<PCWristMenuController>(this);
            base.DestroyWristMenu(wristMenu);
            _created = false;
        }

        private Transform GetCameraTransform()
        {
            // Reads Camera.main on every call, so a swapped main camera is picked up.
            return Camera.main.transform;
        }

        protected override void OnDestroy()
        {
            DestroyWristMenu(_wristMenu);

            base.OnDestroy();
        }

        private void OnAlignmentStateChange()
        {
            // Either a manual alignment request or any anchor guidance locks the menu and hides
            // the HUD. Only when both have cleared is the key released and _hideHud reset.
            if (_anchorAlignmentState.AlignmentState.Value == AnchorAlignmentState.EAlignmentState.RequestingManual ||
                _anchorAlignmentState.AnchorGuidance.Value != AnchorAlignmentState.EAnchorGuidance.None)
            {
                VisibilityState.AllowedLock.LockForKey("AlignmentState");
                _hideHud = true;
            }
            else
            {
                VisibilityState.AllowedLock.UnlockForKey("AlignmentState");
                _hideHud = false;
            }
            UpdateWristMenuVisibility();
        }

        /// <summary>
        /// Only the TryingToConnect and Leaving states unlock this key; every other connection
        /// state locks the menu and hides the HUD.
        /// </summary>
        private void OnConnectionStateChange()
        {
            if (_synergyUserState.ConnectionState.Value != SynergyUserState.NetworkState.TryingToConnect &&
                _synergyUserState.ConnectionState.Value != SynergyUserState.NetworkState.Leaving)
            {
                VisibilityState.AllowedLock.LockForKey("ConnectionState");
                _hideHud = true;
            }
            else
            {
                // Unlocking leaves _hideHud as it is, so a HUD hidden by an earlier connection
                // state stays hidden until the room, anchor or alignment handler clears it.
                VisibilityState.AllowedLock.UnlockForKey("ConnectionState");
            }
            UpdateWristMenuVisibility(true);
        }

        private void UpdateWristMenuVisibility()
        {
            UpdateWristMenuVisibility(false);
        }

        /// <summary>
        /// Shows the menu while no AllowedLock key is held and the HUD is not hidden; the menu is
        /// only shown or hidden on a change, or when forced.
        /// </summary>
        private void UpdateWristMenuVisibility(bool force)
        {
            // With _hideHud false and no key held, visible is true. If _visible was already true
            // and force is false, Show is not called again.
            bool visible = !_hideHud && !VisibilityState.AllowedLock.Value;
            if (visible == _visible && !force)
            {
                return;
            }

            _visible = visible;
            if (visible)
            {
                _wristMenu.Show();
            }
            else
            {
                _wristMenu.Hide();
            }
        }

        protected override void OnRoomReady()
        {
            // Must wait until we are fully in the room before spawning the "In meeting" menu
            if (!_created)
            {
                // The menu is shown before it is created, and CreateWristMenu then ends with a
                // forced visibility update.
                _wristMenu.Show();
                CreateWristMenu(_wristMenu);
                _created = true;
            }

            // Entering the room releases the in-room key and clears _hideHud, then forces the menu
            // to match the result.
            VisibilityState.AllowedLock.UnlockForKey(_inRoomLock);
            _hideHud = false;
            UpdateWristMenuVisibility(true);

            base.OnRoomReady();
        }

        private void OnAnchorsSnapped(ContentSpace space)
        {
            // Has the same effect as entering the room, triggered when a loaded content space has
            // snapped its anchors.
            VisibilityState.AllowedLock.UnlockForKey(_inRoomLock);
            _hideHud = false;
            UpdateWristMenuVisibility(true);
        }

        protected override void OnLeftRoom()
        {
            // Leaving the room locks the in-room key but leaves _hideHud unchanged.
            VisibilityState.AllowedLock.LockForKey(_inRoomLock);
            UpdateWristMenuVisibility();

            base.OnLeftRoom();
        }

        private void OnProcedureStateChange()
        {
            // Procedure changes only re-evaluate visibility; the procedure fields themselves are
            // not read here.
            UpdateWristMenuVisibility();
        }

        protected override void OnDrawingMenuGroupClosed(WristMenuGroup menu)
        {
            base.OnDrawingMenuGroupClosed(menu);
            // Closing the drawing menu group also removes whatever tool is currently active.
            ToolManager.StaticReference.RemoveCurrentTool();
        }
        
        private void WristMenuFunctions_OnLaserPointerGrabEvent(WristButton button, BaseEventData data)
        {
            // Works as a toggle: a held laser pointer is destroyed, otherwise a new one is spawned
            // and kept.
            if (_laserObject != null)
            {
                Destroy(_laserObject);
            }
            else
            {
                _laserObject = ToolManager.StaticReference.SpawnLaserPointer();
            }
        }
    }
}
