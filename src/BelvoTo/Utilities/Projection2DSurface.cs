/*
 * Keeps a ProjectionPlane matching the object: Awake creates it at the position plus the offset
 * rotated into the object's orientation, with the forward axis as normal, and Update refreshes it
 * every frame so it follows movement. Awake can also size a BoxCollider to the RectTransform's
 * rect.
 */
using UnityEngine;

namespace BelvoTo.Utilities
{
    [RequireComponent(typeof(Collider))]
    public class Projection2DSurface : DrawingSurface
    {
        [SerializeField] private bool _adjustColliderToFitRect;

        [SerializeField] private Vector3 _offset = Vector3.zero;
        public ProjectionPlane Plane { get; private set; }
        public Collider Collider  { get; private set; }

        protected override void Awake()
        {
            base.Awake();     
            Plane    = new ProjectionPlane(transform.position + transform.rotation * _offset, transform.forward);
            Collider = GetComponent<Collider>();

            if (_adjustColliderToFitRect)
            {
                var attachedRect = transform as RectTransform;
                if (attachedRect == null)
                {
                    Debug.LogWarning("Adjust collider to fit rect is set to true, but gameobject is not a rect transform", gameObject);
                    // Either failed check only logs a warning and leaves the collider unchanged.
                    return;
                }

                if (!(Collider is BoxCollider boxCollider))
                {
                    Debug.LogWarning("Adjust collider to fit rect is set to true, but cannot adjust collider-size of a non-box collider", gameObject);
                    return;
                }

                var colliderSize = (Vector3) attachedRect.rect.size;
                // Rect width and height become the box's x and y; depth is the absolute y offset,
                // or 0.001 when that is zero so the box keeps some thickness. Example: an offset y
                // of -0.02 gives a depth of 0.02.
                colliderSize.z   = _offset.y == 0.0f ? 0.001f : Mathf.Abs(_offset.y);
                boxCollider.size = colliderSize;
            }
        }

        private void Update()
        {
            Plane.Position = transform.position + transform.rotation * _offset;
            Plane.Normal = transform.forward;
        }
    }
}
