using UnityEngine;

namespace BelvoTo.utilities
{
    public static class VectorExtensions
    {
        /// <summary>
        /// Each component clamped between the matching components of min and max.
        /// </summary>
        public static Vector3 Clamp(this Vector3 value, Vector3 min, Vector3 max)
        {
            return new Vector3(Mathf.Clamp(value.x, min.x, max.x), Mathf.Clamp(value.y, min.y, max.y), Mathf.Clamp(value.z, min.z, max.z));
        }

        /// <summary>
        /// The largest absolute component.
        /// </summary>
        public static float MaxComponentAbsolute(this Vector3 value)
        {
            return Mathf.Max(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));
        }
    }
}
