using UnityEngine;

namespace BelvoTo.Math
{
    public static class VectorUtil
    {
        /// <summary>
        /// Degrees to turn about the up axis so that from's heading becomes to's heading, in
        /// -180..180; positive turns clockwise seen from above, as Unity rotates about up.
        /// </summary>
        public static float GetSignedAngle(Vector3 from, Vector3 to)
        {
            return Mathf.DeltaAngle(Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// The vector, or defaultValue when a component is NaN or infinite.
        /// </summary>
        public static Vector3 ValidateOrDefault(this Vector3 v, Vector3 defaultValue)
        {
            for (int i = 0; i < 3; i++)
            {
                if (float.IsNaN(v[i]) || float.IsInfinity(v[i]))
                {
                    return defaultValue;
                }
            }
            return v;
        }

        /// <summary>
        /// Whether a point of the floor plane (x, z) lies within the bounds seen from above.
        /// </summary>
        public static bool PointInsideBoundsXZ(Vector2 pointXZ, Bounds bounds)
        {
            return pointXZ.x >= bounds.min.x && pointXZ.x <= bounds.max.x && pointXZ.y >= bounds.min.z && pointXZ.y <= bounds.max.z;
        }

        /// <summary>
        /// Distance on the floor plane from a point (x, z) to the bounds seen from above; 0 inside.
        /// </summary>
        public static float DistanceToBoundsXZ(Vector2 pointXZ, Bounds bounds)
        {
            float dx = Mathf.Max(bounds.min.x - pointXZ.x, 0, pointXZ.x - bounds.max.x);
            float dz = Mathf.Max(bounds.min.z - pointXZ.y, 0, pointXZ.y - bounds.max.z);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
