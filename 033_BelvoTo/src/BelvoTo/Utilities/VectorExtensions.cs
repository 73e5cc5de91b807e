using UnityEngine;

namespace BelvoTo.Utilities
{
    public static class VectorExtensions
    {
        /// <summary>
        /// The vector on the floor plane: (x, z).
        /// </summary>
        public static Vector2 XZ(this Vector3 v)
        {
            return new Vector2(v.x, v.z);
        }

        /// <summary>
        /// A floor plane vector (x, z) back in 3D at height y.
        /// </summary>
        public static Vector3 XYZ(this Vector2 v, float y)
        {
            return new Vector3(v.x, y, v.y);
        }
    }
}
