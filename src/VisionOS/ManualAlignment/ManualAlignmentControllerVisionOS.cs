/*
 * A manual alignment controller that reads grip, position and rotation from MRTK pointer events
 * instead of polling controllers. Pointer down and up, received as a global handler, record per
 * hand the latest pointer and its grab flag. The base class's active node selects which state
 * supplies pose data. States are cleared on enable and disable, so a hand counts only after a
 * pointer event since the last enable.
 */
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using Synergy.Common;
using UnityEngine;
using UnityEngine.XR;

namespace VisionOS.ManualAlignment
{
    public class ManualAlignmentControllerVisionOS : ManualAlignmentControllerVR, IMixedRealityPointerHandler
    {
        #region Controller Status

        private class ControllerState
        {
            public XRNode Node { get; set; }
            public IMixedRealityPointer Pointer { get; set; }
            public bool IsGrabbed { get; set; }
        }

        /// <summary>
        /// One entry per hand. The latest pointer seen for a hand is kept, and every pointer of
        /// that hand toggles its grab flag.
        /// </summary>
        private readonly Dictionary<XRNode, ControllerState> _controllerStates = new();

        #endregion

        #region Unity

        /// <summary>
        /// Clearing drops grab flags that could be stale, since a pointer up while disabled is not
        /// received.
        /// </summary>
        private void OnEnable()
        {
            CoreServices.InputSystem?.RegisterHandler<IMixedRealityPointerHandler>(this);
            _controllerStates.Clear();
        }

        private void OnDisable()
        {
            CoreServices.InputSystem?.UnregisterHandler<IMixedRealityPointerHandler>(this);
            _controllerStates.Clear();
        }

        #endregion

        #region Overrides

        protected override void RefreshControllers()
        {
            // No-op: MRTK events update _controllerStates automatically
        }

        protected override bool IsActiveControllerValid()
        {
            // False when there is no active node, no state for it, or the pointer is inactive.
            return GetActiveControllerState()?.Pointer?.IsActive ?? false;
        }

        protected override bool TryGetGrip(XRNode node)
        {
            if (!_controllerStates.TryGetValue(node, out var state))
                return false;

            // Pointer is always set by RegisterController. A target with a RectTransform, or on
            // the layer named "UI", makes a pinch on UI elements count as no grip.
            var currentTarget = state.Pointer.Result?.CurrentPointerTarget;
            if (currentTarget != null
                && (currentTarget.transform is RectTransform
                    || currentTarget.layer == LayerMask.NameToLayer("UI")))
            {
                return false;
            }

            return state.IsGrabbed;
        }

        protected override bool GetControllerRotation(out Quaternion ctrlRot)
        {
            ctrlRot = default;
            if (!IsActiveControllerValid())
                return false;

            ctrlRot = GetActiveControllerState().Pointer.Rotation;
            return true;
        }

        protected override bool GetControllerPosition(out Vector3 position)
        {
            position = default;
            if (!IsActiveControllerValid())
                return false;

            position = GetActiveControllerState().Pointer.Position;
            return true;
        }

        protected override string GetPopupBodyText() =>
            "Adjust content by grabbing or pinching in front of you.";

        #endregion

        #region Private Methods

        private ControllerState GetActiveControllerState()
        {
            if (_activeNode == null)
                return null;
            return _controllerStates.GetValueOrDefault(_activeNode.Value);
        }

        private ControllerState RegisterController(IMixedRealityPointer pointer)
        {
            // Any handedness other than Left, including None or Both, maps to the right hand.
            var node = pointer.Controller.ControllerHandedness == Handedness.Left
                ? XRNode.LeftHand
                : XRNode.RightHand;

            // The stored state is reused and takes the pointer that raised the event, so
            // IsGrabbed is shared by all pointers of one hand.
            if (_controllerStates.TryGetValue(node, out var existing))
            {
                existing.Pointer = pointer;
                return existing;
            }

            var state = new ControllerState { Node = node, Pointer = pointer };
            _controllerStates[node] = state;
            return state;
        }

        #endregion

        #region IMixedRealityPointerHandler

        /// <summary>
        /// The first down or up event for a hand creates its state, so TryGetGrip returns false for
        /// that hand until then.
        /// </summary>
        public void OnPointerDown(MixedRealityPointerEventData eventData)
        {
            RegisterController(eventData.Pointer).IsGrabbed = true;
        }

        public void OnPointerDragged(MixedRealityPointerEventData eventData) { }

        public void OnPointerUp(MixedRealityPointerEventData eventData)
        {
            RegisterController(eventData.Pointer).IsGrabbed = false;
        }

        public void OnPointerClicked(MixedRealityPointerEventData eventData) { }

        #endregion
    }
}
