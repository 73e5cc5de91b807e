using UnityEngine;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    /// <summary>
    /// The manipulation gizmo; reports while the moved object's trigger volume touches other
    /// colliders.
    /// </summary>
    public class ObjectManipulatorGizmoController : MonoBehaviour
    {
        private int _collisions;

        public bool CollisionDetected => _collisions > 0;

        private void OnTriggerEnter(Collider other)
        {
            _collisions++;
        }

        private void OnTriggerExit(Collider other)
        {
            _collisions = Mathf.Max(0, _collisions - 1);
        }

        private void OnDisable()
        {
            _collisions = 0;
        }
    }
}
