/*
 * Readonly static copies of Unity's common Vector3 constants, read as fields instead of through
 * Vector3's static properties.
 */
using UnityEngine;

namespace BelvoTo.UnityReferences
{
    public static class Vector3References
    {
        public static readonly Vector3 Zero = Vector3.zero;
        public static readonly Vector3 One = Vector3.one;
        public static readonly Vector3 Right = Vector3.right;
        public static readonly Vector3 Forward = Vector3.forward;
        public static readonly Vector3 Up = Vector3.up;
    }
}
