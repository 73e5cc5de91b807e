using UnityEngine;

namespace BelvoTo.Synergy.Shared.Tools
{
    [AddComponentMenu("Scripts/Synergy/BillboardLocal")]
    public class BillboardLocal : MonoBehaviour
    {
        // --- Private Variables ---
        [Tooltip("Specifies the target we will orient to. If no target is specified, the main camera will be used.")]
        [SerializeField]
        private Transform targetTransform;

        // Objects can billboard in one of the following ways:
        //  - X: about the object's local x-axis
        //  - Y: about the object's local y-axis
        //  - Z: about the object's local z-axis
        //  - Free: about the vector from the user to the object
        public enum PivotAxis
        {
            X,
            Y,
            Z,
            Free
        }

        [Tooltip("Specifies the axis about which the object will rotate.")]
        [SerializeField]
        private PivotAxis pivotAxis = PivotAxis.Y;
        // --- End Private Variables

        /// <summary>
        /// The target we will be facing. The target will be the main camera if
        /// no target is specified.
        /// </summary>
        public Transform TargetTransform
        {
            get { return targetTransform; }
            set { targetTransform = value; }
        }

        private void OnEnable()
        {
            if ((targetTransform == null) && (Camera.main != null))
            {
                targetTransform = Camera.main.transform;
            }
        }

        private void Update()
        {
            if (targetTransform == null)
                return;

            // Get a Vector that points from this object to the target.
            Vector3 camDirection = targetTransform.position - transform.position;

            // The main camera's up is used when there is one; otherwise the target's up is used.
            Camera mainCamera = Camera.main;
            Vector3 upDirection = (mainCamera != null) ? mainCamera.transform.up : targetTransform.up;

            // Axis zeroing must happen in parent space, so a rotated parent does not skew which
            // local axis is locked.
            if (transform.parent != null)
            {
                camDirection = transform.parent.InverseTransformVector(camDirection);
                upDirection = transform.parent.InverseTransformVector(upDirection);

            }

            switch (pivotAxis)
            {
                case PivotAxis.X:
                    camDirection.x = 0.0f;
                    upDirection = Vector3.right;
                    break;
                case PivotAxis.Y:
                    camDirection.y = 0.0f;
                    upDirection = Vector3.up;
                    break;
                case PivotAxis.Z:
                    camDirection.z = 0.0f;
                    upDirection = Vector3.forward;
                    break;
                case PivotAxis.Free:
                default:
                    // No changes needed
                    break;
            }

            // Below about 3 cm the direction is too short to give a stable rotation, so the last
            // rotation is kept.
            if (camDirection.sqrMagnitude < 0.001f)
                return;

            if (transform.parent != null)
            {
                camDirection = transform.parent.TransformVector(camDirection);
                upDirection = transform.parent.TransformVector(upDirection);
            }

            // Negated so the object's forward points away from the target, which makes its front
            // face it.
            transform.rotation = Quaternion.LookRotation(-camDirection, upDirection);
        }
    }
}
