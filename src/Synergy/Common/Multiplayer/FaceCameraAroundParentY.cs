/*
 * Each frame, after other updates have run, this turns the object about its parent's up axis, or
 * the world up axis when it has no parent, so that its forward axis points from the camera toward
 * the object. When no camera is assigned, it uses the main camera.
 */
using UnityEngine;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// Rotate around the Y axis to face the camera.
    /// </summary>
    public class FaceCameraAroundParentY : MonoBehaviour
    {
        [SerializeField]
        public Transform CamT;

        private Transform _parentT;
        private Transform _myTransform;

        private void Awake()
        {
            _myTransform = transform;
            _parentT = _myTransform.parent;

            // The main camera is looked up only once, here. If none exists at Awake, CamT stays
            // null and LateUpdate does nothing.
            if (CamT == null)
            {
                var cam = Camera.main;
                if (cam != null)
                    CamT = cam.transform;
            }
        }

        private void LateUpdate()
        {
            if (CamT != null)
            {
                var up = Vector3.up;
                if (_parentT != null)
                    up = transform.parent.up;

                var lookVector = (_myTransform.position - CamT.position);
                // Removing the component along up keeps the rotation to a turn about that axis
                // only; e.g. with up (0,1,0) and offset (3,2,4), the result is (3,0,4).
                lookVector -= up * Vector3.Dot(up, lookVector);

                _myTransform.rotation = Quaternion.LookRotation(lookVector, up);
            }
        }
    }
}
