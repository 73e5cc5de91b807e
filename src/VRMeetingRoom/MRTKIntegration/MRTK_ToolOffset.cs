/*
 * When enabled, writes the configured offset into AdditionalOffset of the nearest SolverHandler on
 * this object or a parent, replacing any earlier value.
 */
using Microsoft.MixedReality.Toolkit.Utilities;
using Microsoft.MixedReality.Toolkit.Utilities.Solvers;
using UnityEngine;

namespace VRMeetingRoom.MRTKIntegration
{

    public class MRTK_ToolOffset : MonoBehaviour
    {
        [SerializeField] private Vector3 _displacementOffset = Vector3.zero;

        protected virtual void OnEnable()
        {
            GetComponentInParent<SolverHandler>().AdditionalOffset = _displacementOffset;
        }
    }
}
