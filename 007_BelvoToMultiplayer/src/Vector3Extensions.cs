using UnityEngine;

namespace BelvoTo.Utilities
{
    public static class Vector3Extensions
    {
        /// <summary>
        /// The same vector with its y component replaced.
        /// </summary>
        public static Vector3 WithY(this Vector3 vector, float y)
        {
            return new Vector3(vector.x, y, vector.z);
        }
    }
}
