using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using Synergy.Common.Multiplayer.Avatars;
using UnityEngine;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    /// <summary>
    /// Put on an object (or a parent) to override the hand pose of pointers focusing it: the pose
    /// while focused and, optionally, the pose while the grip is pressed.
    /// </summary>
    public class MRTK_HandPoseOverrider : MonoBehaviour
    {
        [SerializeField] private Handedness _handedness = Handedness.Both;
        [SerializeField] private int _priority;
        [SerializeField] private HandPose _focusStayPose = HandPose.Point;
        [SerializeField] private bool _overridePointerDownPose;
        [SerializeField] private HandPose _pointerDownPose = HandPose.Grab;

        public bool BeingDestroyed { get; private set; }

        /// <summary>
        /// False for pointers of a hand this overrider does not serve.
        /// </summary>
        public bool GetHandPoseConfiguration(IMixedRealityPointer pointer, out (int priority, HandPose focusStayPose, HandPose? pointerDownHandPose) configuration)
        {
            configuration = (_priority, _focusStayPose, _overridePointerDownPose ? _pointerDownPose : (HandPose?)null);
            Handedness pointerHandedness = pointer?.Controller != null ? pointer.Controller.ControllerHandedness : Handedness.None;
            return (_handedness & pointerHandedness) != 0;
        }

        private void OnDestroy()
        {
            BeingDestroyed = true;
        }
    }
}
