/*
 * Publishes a navigation input state when the component wakes. While the content loader UI reports
 * itself shown, movement stays locked under the key "loadUi", and it is unlocked once that UI is
 * hidden.
 */
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem.MenuSystem;

namespace Synergy.Platform.Shared.Util {
	public class NavigationInputManagerVr : MonoBehaviour {
    private NavigationInputState _navigationInputState;

    private void Awake() {
    this._navigationInputState = new NavigationInputState();
    this._navigationInputState.Publish(true);
    // Subscribing to a static event means this handler must be removed in OnDestroy, or the event
    // keeps calling a destroyed component.
    ContentLoaderUI.ActiveState += this.OnLoadUiShown;
  }

    private void OnDestroy() {
    ContentLoaderUI.ActiveState -= this.OnLoadUiShown;
  }

    private void OnLoadUiShown(bool shown) {
    if (shown) {
      this._navigationInputState.MovementLock.LockForKey("loadUi");
    } else {
      this._navigationInputState.MovementLock.UnlockForKey("loadUi");
    }
  }
	}
}
