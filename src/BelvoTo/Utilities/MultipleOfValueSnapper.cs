using UnityEngine;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// Snaps values to whole multiples of value: degrees for rotations, meters for translations.
    /// </summary>
    public class MultipleOfValueSnapper : ScriptableObject
    {
        public enum AxisSnap
        {
            Y
        }

        public float value = 1f;

        private float Snap(float input)
        {
            return value > 0 ? Mathf.Round(input / value) * value : input;
        }

        /// <summary>
        /// Keeps only the turn about the axis, snapped; the rotation about the other axes is
        /// dropped.
        /// </summary>
        public Quaternion GetHardSnappedRotation(Quaternion rotation, AxisSnap axis)
        {
            return Quaternion.Euler(0, Snap(rotation.eulerAngles.y), 0);
        }

        /// <summary>
        /// The snapped rotation that looks along the direction seen from above.
        /// </summary>
        public Quaternion GetHardSnappedRotation(Vector3 direction, AxisSnap axis)
        {
            direction.y = 0;
            return direction == Vector3.zero ? Quaternion.identity : GetHardSnappedRotation(Quaternion.LookRotation(direction), axis);
        }
    }
}
