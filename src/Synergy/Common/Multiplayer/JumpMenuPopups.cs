/*
 * Shows a countdown popup when the multiplayer manager's jump state changes to counting down.
 * Awake subscribes to the manager singleton's state-change event and OnDestroy unsubscribes from
 * it. Each change is stored in _jumpState, and only the CountingDown state calls the popup manager
 * singleton.
 */
using UnityEngine;
using Synergy.Modules.PopupSystem;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer
{
    public class JumpMenuPopups : MonoBehaviour
    {
        private SynergyMultiplayerManager _synergyMultiplayer;       
        private SynergyMultiplayerManager.JumpStateEnum _jumpState;
        
        protected virtual void Awake()
        {
            _synergyMultiplayer = MonoSingleton<SynergyMultiplayerManager>.Instance;
            // The handler is removed in OnDestroy, so the manager does not keep a reference to this component
            // after it is destroyed.
            _synergyMultiplayer.OnJumpStateChanged += JumpStateChanged;
        }

        protected virtual void OnDestroy()
        {
            if (_synergyMultiplayer != null)
            {
                _synergyMultiplayer.OnJumpStateChanged -= JumpStateChanged;
            }
        }

        private void JumpStateChanged(SynergyMultiplayerManager.JumpStateEnum newstate, SynergyMultiplayerManager.JumpStateEnum oldstate)
        {
            _jumpState = newstate;
            // Other states open no popup and do not close one already shown.
            if (_jumpState == SynergyMultiplayerManager.JumpStateEnum.CountingDown)
            {
                // The popup receives the manager's remaining countdown, converted to a whole
                // number, as its starting count.
                MonoSingleton<PopupManager>.Instance.CallCountdownPopup("Traveling to new room in ", PopupManager.MessageType.generic, (int)SynergyMultiplayerManager.RemainingJumpCountDown);
            }
        }
    }
}
