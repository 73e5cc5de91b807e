/*
 * On iOS, sets the highlighted, selected and pressed tints of a Selectable back to its normal
 * color, each chosen by its own serialized flag. This applies to the Selectable on this object or,
 * if chosen, to every Selectable beneath it.
 */
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.UI;

namespace Synergy.Platform.Shared.Util {
	public class RemoveHighlightOnTouchPlatforms : MonoBehaviour {
    [SerializeField]
    private bool _removeInChildren;
    [SerializeField]
    private bool _removeHighlightColor = true;
    [SerializeField]
    private bool _removeSelectedColor;
    [SerializeField]
    private bool _removePressedColor;

    private void Start() {
      // The platform state may not exist yet at Start, so the work is deferred to a callback that
      // runs once the singleton is available.
      SynergyStateManager.WaitForSingleton<PlatformState>(this, () => {
        if (SynergyStateManager.GetSingleton<PlatformState>(false).IsIOS) {
          if (this._removeInChildren) {
            // The true argument also collects Selectables on inactive children, so UI that is
            // enabled later is covered too.
            foreach (Selectable componentsInChild in GetComponentsInChildren<Selectable>(true)) {
              this.RemoveHighlight(componentsInChild);
            }
          } else {
            Selectable component = GetComponent<Selectable>();
            if (component != null) {
              this.RemoveHighlight(component);
            }
          }
        }
      });
    }

    private void RemoveHighlight(Selectable selectable) {
      // ColorBlock is a struct, so this is a copy; it must be written back below or the changes
      // are lost.
      ColorBlock colors = selectable.colors;
      if (_removeHighlightColor) {
        colors.highlightedColor = colors.normalColor;
      }
      if (_removeSelectedColor) {
        colors.selectedColor = colors.normalColor;
      }
      if (_removePressedColor) {
        colors.pressedColor = colors.normalColor;
      }
      
      selectable.colors = colors;
    }
	}
}
