/*
 * Specializes the synchronized drawer. It anchors drawings to the current content space, tints
 * extra model renderers with the final color, and activates only when the drawer accepts a forced
 * drawing state.
 */
using Photon.Pun;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.Multiplayer;
using BelvoTo.Utilities;

namespace BelvoTo.DrawingSynchronization {
  public class SynergyDrawingImplementor : BaseSynchronizedDrawer {
    [SerializeField]
    GameObject[] _modelColorHolders;

    protected override Transform ParentAnchor {
      get {
        Transform anchor = null;
        // Null when the manager or its current content space is missing.
        if (ContentSpaceManager.SafeInstance != null && ContentSpaceManager.SafeInstance.CurrentContentSpace != null) {
          anchor = ContentSpaceManager.SafeInstance.CurrentContentSpace.transform;
        }
        return anchor;
      }
    }

    protected override void UpdateColors(Color originalColor, Color finalColor) {
      base.UpdateColors(originalColor, finalColor);
      foreach (var model in _modelColorHolders) {
        // Each holder needs a Renderer; reading .material gives that renderer its own material
        // instance.
        model.GetComponent<Renderer>().material.SetColor(DrawingCollection.BASE_COLOR_PROPERTY, finalColor);
      }
    }

    public override void Activate() {
      // Base activation runs only if forcing the drawing state succeeds, while deactivation always
      // runs.
      if (_drawer.SetForcedDrawingState(true)) {
        base.Activate();
      }
    }

    public override void Deactivate() {
      _drawer.SetForcedDrawingState(false);
      base.Deactivate();
    }
  }
}
