/*
 * Exposes Unity's identity rotation as a shared static field.
 */
using UnityEngine;

namespace BelvoTo.UnityReferences
{
    public static class QuaternionReferences
    {
        public static Quaternion Identity = Quaternion.identity;
    }
}
