/*
 * Decides after each base line-renderer update whether this hand ray's line and cursor are shown,
 * based on the hand controller's state and the wrist menu. Start registers a callback that fetches
 * the shared ObjectInteractionState once it exists. PostUpdateLineRenderers reads that state only
 * in eye-gaze mode. Until the callback runs, the field is null and that mode treats the user as
 * not interacting with a gizmo.
 */
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Providers.XRHands;
using Microsoft.MixedReality.Toolkit.Utilities;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Menu;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    public class MRTK_ShellHandRayPointer_XRHands : MRTK_ShellHandRayPointer_SynergySubclass
    {
        private ObjectInteractionState _objectInteractionState;

        public bool ForceOff { get; set; }

        protected override void Start()
        {
            base.Start();
            
            // The callback can run after the first frames have rendered, so
            // PostUpdateLineRenderers must tolerate a null _objectInteractionState.
            SynergyStateManager.WaitForSingleton<ObjectInteractionState>(this, () =>
            {
                _objectInteractionState = SynergyStateManager.GetSingleton<ObjectInteractionState>(this);
            });
        }

        protected override void PostUpdateLineRenderers()
        {
            base.PostUpdateLineRenderers();

            MRTKXRHandController xrHandController = Controller as MRTKXRHandController;

            if (xrHandController == null)
            {
                Debug.LogError("Controller is not an MRTKXRHandController as expected");
                return;
            }

            // Hide conditions override every pointer mode: ForceOff, grabbing, or the wrist menu
            // being visible for this hand. Left handedness maps to ControllerLeft; any other
            // handedness maps to ControllerRight.
            if (ForceOff || xrHandController.IsGrabbing ||
                WristMenuXRController.IsVisible(xrHandController.ControllerHandedness == Handedness.Left ? BaseXRDeviceManager.XRDeviceType.ControllerLeft : BaseXRDeviceManager.XRDeviceType.ControllerRight))
            {
                LineBase.enabled = false;
                BaseCursor.SetVisibility(false);

                return;
            }

            if (xrHandController.CurrentPointerMode == MRTKXRHandController.XRHandPointerMode.HandPointer)
            {
                LineBase.enabled = true;
                BaseCursor.SetVisibility(true);
            }
            else if (xrHandController.CurrentPointerMode == MRTKXRHandController.XRHandPointerMode.EyeGaze)
            {
                // In eye-gaze mode the line shows only during a gizmo interaction, while the
                // cursor follows pinching on its own.
                bool showPointer = _objectInteractionState != null ? _objectInteractionState.IsInteractingWithGizmo.Value : false;
                LineBase.enabled = showPointer;
                BaseCursor.SetVisibility(xrHandController.IsPinching);
            }
            else
            {
                // Any other pointer mode hides both.
                LineBase.enabled = false;
                BaseCursor.SetVisibility(false);
            }
        }
    }
}
