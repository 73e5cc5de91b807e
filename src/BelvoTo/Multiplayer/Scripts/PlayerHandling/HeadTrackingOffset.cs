using UnityEngine;

namespace BelvoTo.Multiplayer.Scripts.PlayerHandling
{
    /// <summary>
    /// Places this object at the tracked head minus an offset rotated only by the head's yaw, and
    /// copies the full head rotation.
    /// </summary>
    public class HeadTrackingOffset : MonoBehaviour
    {
        [SerializeField] private Transform _trackedTransform;
        [SerializeField] private Vector3 _offset;

        public Vector3 CurrentEstimatedHeadPosition => _trackedTransform.position;
        public Transform EstimatedHeadTransform => _trackedTransform;

        void Awake() {}

        /// <summary>
        /// Forward or up is used as facing, whichever is more horizontal, so yaw stays defined when
        /// the head looks straight up or down.
        /// </summary>
        void Update()
        {
            //Determine whether the gaze direction is up or forward
            float dotUp = Vector3.Dot(_trackedTransform.up, Vector3.up);
            float dotForw = Vector3.Dot(_trackedTransform.forward, Vector3.up);

            Vector3 facing;
            if (Mathf.Abs(dotUp) > Mathf.Abs(dotForw))
            {
                facing = _trackedTransform.forward;
            }
            else
            {
                facing = _trackedTransform.up;

                // When the up vector is used, it is flipped if forward points upward, so the
                // derived facing still points where the head faces.
                if (_trackedTransform.forward.y > 0)
                    facing = -facing;
            }

            // Flattening to the horizontal plane keeps only yaw; a zero vector here normalizes to
            // zero and gives an angle of 0.
            facing.y = 0;
            facing = facing.normalized;

            // Get the angle from 0,0,0 (no rotation) to the current 
            float angle = Mathf.Atan2(facing.x, facing.z);

            // construct a quaternion that represents our sole angle
            Quaternion upRotation = GetUpRotation(angle);

            // start at the head position, remove the rotation by which the head token is rotated
            transform.position = _trackedTransform.position - upRotation * _offset;
            transform.rotation = _trackedTransform.rotation;
        }

        /// <summary>
        /// Rotation about the world Y axis by angle radians, built as (0, sin(a/2), 0, cos(a/2));
        /// for pi it is (0,1,0,0), a half turn.
        /// </summary>
        public Quaternion GetUpRotation(float angle)
        {
            float d = angle * 0.5f;
            float s = Mathf.Sin(d);
            float r_c = Mathf.Cos(d);

            return new Quaternion(0, s, 0, r_c);
        }
    }
}
