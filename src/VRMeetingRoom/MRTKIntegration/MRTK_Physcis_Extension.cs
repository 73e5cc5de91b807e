/*
 * Switches the attached Rigidbody between fully frozen and fully unconstrained; ResumeMovement
 * clears every constraint, including any that were set before freezing.
 */
using UnityEngine;

namespace VRMeetingRoom.MRTKIntegration
{

    [RequireComponent(typeof(Rigidbody))]
    public class MRTK_Physcis_Extension : MonoBehaviour
    {
        private Rigidbody _rigidbody;

        private void Awake()
        {
            _rigidbody = GetComponent<Rigidbody>();
        }

        public void FreezeAllMovement()
        {
            _rigidbody.constraints = RigidbodyConstraints.FreezeAll;
        }

        public void ResumeMovement()
        {
            _rigidbody.constraints = RigidbodyConstraints.None;
        }
    }
}
