/*
 * Links a DrawingSurface to the InteractionController on this object or a parent, so that when the
 * controller allows or blocks interaction, the surface's drawing permission follows and it is
 * marked dirty. The surface setter manages the subscription: assigning a surface subscribes,
 * replacing or clearing it unsubscribes from the controller first. Assigning the same surface
 * again does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Drawing
{
    public class DrawingSurfaceReference: MonoBehaviour
    {
        public DrawingSurface surface
        {
            get => _surface;
            set
            {
                if (_surface == null)
                {
                    if(value == null)
                        return;
                    _surface = value;
                    Init();
                }
                else if (_surface != value)
                {
                    // Uses the same lookup as Init, so the handler is removed from the controller
                    // it was added to.
                    var controller = TryGetComponent(out InteractionController ownController) ? ownController : GetComponentInParent<InteractionController>();
                    if (controller != null)
                        controller.InteractionAllowedChanged -= OnControllerInteractionChange;
                    _surface = value;
                    // Clearing the surface leaves no subscription, so the handler never runs
                    // against a null surface.
                    if(value == null)
                        return;
                    Init();
                }
            }
        }
        private DrawingSurface _surface;
        [System.Obsolete("This is used to support backwards compatibility only and should not be used for future development", false)]
        public Action<List<DrawingItem>, Transform> OnDrawingsInitialLoad;

        private void Init()
        {
            var controller = TryGetComponent(out InteractionController ownController) ? ownController : GetComponentInParent<InteractionController>();
            if (controller != null)
            {
                controller.InteractionAllowedChanged += OnControllerInteractionChange;
            }
        }

        private void OnControllerInteractionChange(bool obj)
        {
            // Pushes the controller's allowed flag to the surface; MarkDirty makes the surface
            // pick up the change.
            surface.IsDrawingAllowed = obj;
            surface.MarkDirty();
        }
    }
}
