/*
 * Supplies one hand-pose configuration from a focusable object, filtered by the hand of the
 * pointer's controller. Left or Right returns it only when the controller handedness matches. Both
 * and Any return it for any controller. Other settings, and pointers without a controller, yield
 * null.
 */
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    public class MRTK_ObjectHandPoseConfiguration : MonoBehaviour, MRTK_IObjectHandPoseConfiguration
    {
        [SerializeField] private Handedness _handedness = Handedness.Both;

        public HandPoseConfiguration GetConfiguration(IMixedRealityPointer pointer)
        {
            if (pointer == null || pointer.Controller == null)
                return null;

            switch (_handedness)
            {
                case Handedness.Left:
                case Handedness.Right:
                    return pointer.Controller.ControllerHandedness != _handedness ? null : _handPoseConfiguration;
                case Handedness.Both:
                case Handedness.Any:
                    return _handPoseConfiguration;
                default:
                    return null;
            }
        }

        [SerializeField] private HandPoseConfiguration _handPoseConfiguration;
    }
}
