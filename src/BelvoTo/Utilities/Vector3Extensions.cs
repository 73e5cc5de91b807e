using UnityEngine;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// Vector helpers for floor-plane maths: replace the height, drop it (x, z) or add it back.
    /// </summary>
    public static class Vector3Extensions
    {
        public static Vector3 WithY(this Vector3 vector, float y)
        {
            return new Vector3(vector.x, y, vector.z);
        }

        public static Vector2 XZ(this Vector3 vector)
        {
            return new Vector2(vector.x, vector.z);
        }

        public static Vector3 XYZ(this Vector2 vector, float y)
        {
            return new Vector3(vector.x, y, vector.y);
        }
    }
}
