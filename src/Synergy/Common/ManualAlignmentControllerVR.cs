/*
 * Drives manual placement in VR from the grip buttons of the XR controllers. Each frame,
 * CheckForAlignment refreshes the left and right devices. While no hand is locked, it locks to a
 * gripping hand, which starts an adjustment; once locked, releasing that grip or losing that
 * controller unlocks it and schedules the popup again. Poses combine the locked controller's scene
 * transform from the MRTK device manager for position with its XR device rotation.
 */
using Photon.Pun;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.XR;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using VRMeetingRoom.MRTKIntegration;

namespace Synergy.Common
{
    public class ManualAlignmentControllerVR : ManualAlignmentController
    {
        private InputDevice _leftController;
        private InputDevice _rightController;

        /// <summary>
        /// The hand currently locked for adjusting; null while no grip has taken hold.
        /// </summary>
        protected XRNode? _activeNode;

        protected override bool GetPose(out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = default;

            if (!GetControllerPosition(out position))
                return false;

            if (!GetControllerRotation(out rotation))
                return false;

            return true;
        }

        protected override void CheckForAlignment()
        {
            base.CheckForAlignment();

            RefreshControllers();
            if (_activeNode.HasValue)
            {
                if (!IsActiveControllerValid())
                {
                    _activeNode = null;
                    WasAlignmentButtonHeld = false;
                    NotCurrentlyAdjusting();
                    return;
                }

                // Only the locked hand's grip matters here; the other hand is ignored until this
                // one releases.
                if (!TryGetGrip(_activeNode.Value) && WasAlignmentButtonHeld)
                {
                    WasAlignmentButtonHeld = false;
                    _activeNode = null;
                    NotCurrentlyAdjusting();
                }

                // Returning here keeps an unlock and a new lock from happening in the same frame.
                return;
            }

            bool leftHeld = TryGetGrip(XRNode.LeftHand);
            bool rightHeld = TryGetGrip(XRNode.RightHand);

            // Right is checked first, so gripping with both hands at once locks to the right.
            if (rightHeld)
            {
                LockTo(XRNode.RightHand);
                return;
            }

            if (leftHeld)
            {
                LockTo(XRNode.LeftHand);
                return;
            }
        }

        protected virtual bool IsActiveControllerValid()
        {
            return GetActiveController().isValid;
        }

        protected virtual void RefreshControllers()
        {
            // Devices are looked up again only when invalid, which picks up controllers that
            // connect after placement began.
            if (!_leftController.isValid)
                _leftController = InputDevices.GetDeviceAtXRNode(XRNode.LeftHand);
            if (!_rightController.isValid)
                _rightController = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
        }

        protected override void DoPlacement()
        {
            // Guards against having no locked hand or an invalid device, which the base
            // DoPlacement doesn't check for.
            if (!_activeNode.HasValue || !IsActiveControllerValid())
            {
                return;
            }

            base.DoPlacement();
        }

        protected virtual bool TryGetGrip(XRNode node)
        {
            var device = (node == XRNode.LeftHand) ? _leftController : _rightController;
            if (!device.isValid) return false;

            if (!device.TryGetFeatureValue(CommonUsages.gripButton, out bool isPressed))
                return false;

            return isPressed;
        }

        private InputDevice GetActiveController()
        {
            // With no locked hand this returns the right controller, so callers check _activeNode
            // first.
            return _activeNode == XRNode.LeftHand ? _leftController : _rightController;
        }

        private void LockTo(XRNode node)
        {
            _activeNode = node;
            WasAlignmentButtonHeld = true;
            UserIsAdjustingSpace();
        }

        protected virtual bool GetControllerRotation(out Quaternion ctrlRot)
        {
            ctrlRot = default;

            if (!_activeNode.HasValue || !IsActiveControllerValid())
            {
                return false;
            }

            var ctrl = GetActiveController();
            return ctrl.TryGetFeatureValue(CommonUsages.deviceRotation, out ctrlRot);
        }

        protected virtual bool GetControllerPosition(out Vector3 position)
        {
            position = default;
            if (!_activeNode.HasValue) return false;

            // The explicit cast throws if the device manager is another type; a null instance
            // passes through to the check below.
            var deviceManager = (MRTKDeviceManager)MonoSingleton<BaseXRDeviceManager>.Instance;
            if (deviceManager == null) return false;

            Transform controllerTransform = null;

            if (_activeNode.Value == XRNode.RightHand)
            {
                controllerTransform = deviceManager.RightControllerTransform;
            }
            else if (_activeNode.Value == XRNode.LeftHand)
            {
                controllerTransform = deviceManager.LeftControllerTransform;
            }

            if (controllerTransform == null)
                return false;

            position = controllerTransform.position;
            return true;
        }

        protected override string GetPopupBodyText()
        {
            return "Adjust content by holding grip button and moving controller.";
        }
    }
}
