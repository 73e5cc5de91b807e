/*
 * Each frame, copies the stabilized hand pose onto a visuals transform and the pointer pose onto a
 * pointer transform, taking the controller from the device manager's static left or right
 * property. Nothing moves until the manager has created that controller.
 */
using UnityEngine;
using UnityEngine.XR.Hands;

namespace Microsoft.MixedReality.Toolkit.Providers.XRHands
{
    public class MRTKXRHandTransform : MonoBehaviour
    {
        [SerializeField]
        private Handedness _handedness = Handedness.Left;
        [SerializeField]
        private Transform _pointerTransform;
        [SerializeField]
        private Transform _visualsTransform;

        private void Update()
        {
            MRTKXRHandController controller = GetHandController();

            if (controller == null)
            {
                return;
            }

            _visualsTransform.position = controller.StabilizedPose.Position;
            _visualsTransform.rotation = controller.StabilizedPose.Rotation;

            _pointerTransform.position = controller.PointerPose.Position;
            _pointerTransform.rotation = controller.PointerPose.Rotation;
        }

        /// <summary>
        /// Any value other than Left selects the right controller.
        /// </summary>
        private MRTKXRHandController GetHandController()
        {
            return _handedness == Handedness.Left
                ? MRTKXRHandsDeviceManager.LeftHandController
                : MRTKXRHandsDeviceManager.RightHandController;
        }
    }
}
