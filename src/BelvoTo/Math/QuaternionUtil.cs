/*
 * Builds and breaks down rotations from angles in radians, since the angles go through Mathf.Sin,
 * Mathf.Cos and Mathf.Atan2. GetQuaternionFromAxisAngle is the building block for the other
 * methods. The spherical and azimuth-zenith-roll builders yaw about world up, then pitch about the
 * yawed right axis, then roll about the resulting forward axis, composing each step by left
 * multiplication. DecomposeQuaternionIntoUVW reverses the azimuth-zenith-roll order.
 */
using UnityEngine;

namespace BelvoTo.Math
{
    public static class QuaternionUtil
    {
        /// <summary>
        /// Gives a unit quaternion only when axis is unit length; for example, angle π about up
        /// gives (0, 1, 0, 0).
        /// </summary>
        public static Quaternion GetQuaternionFromAxisAngle(Vector3 axis, float angle)
        {
            float sinHalfAngle = Mathf.Sin(angle * 0.5f);
            float cosHalfAngle = Mathf.Cos(angle * 0.5f);

            return new Quaternion(axis.x * sinHalfAngle, axis.y * sinHalfAngle, axis.z * sinHalfAngle, cosHalfAngle);
        }

        public static Quaternion GetQuaternionFromSphericalCoordinate(float azimuth, float zenith)
        {
            var qYaw = GetQuaternionFromAxisAngle(Vector3.up, azimuth);

            return GetQuaternionFromAxisAngle(qYaw * Vector3.right, zenith) * qYaw;
        }

        public static Quaternion GetQuaternionFromAzimuthZenithRollAngles(float azimuth, float zenith, float roll)
        {
            var qYaw = GetQuaternionFromAxisAngle(Vector3.up, -azimuth);
            var qPitch = GetQuaternionFromAxisAngle(qYaw * Vector3.right, zenith);
            qPitch = qPitch * qYaw;
            var qRoll = GetQuaternionFromAxisAngle(qPitch * Vector3.forward, -roll);
            return qRoll * qPitch;
        }

        public static void DecomposeQuaternionIntoUVW(Quaternion q, out float fU, out float fV, out float fW)
        {
            var qPitched = q * Vector3.forward;
            fU = Mathf.Atan2(-qPitched.x, qPitched.z);
            // Mathf.Acos needs qPitched.y within [-1, 1]. A forward pointing straight up (y = 1)
            // gives -π/2.
            fV = Mathf.Acos(qPitched.y) - Mathf.PI / 2;
            var qYaw = GetQuaternionFromAxisAngle(Vector3.up, -fU);
            // Undoes the rebuilt yaw and pitch on the rotated up vector, so any remaining sideways
            // tilt is the roll.
            var qRoll = Quaternion.Inverse(GetQuaternionFromAxisAngle(qYaw * Vector3.right, fV) * qYaw) * (q * Vector3.up);
            fW = Mathf.Atan2(qRoll.x, qRoll.y);
        }

        public static Quaternion RemovePitch(this Quaternion q)
        {
            // Crossing the rotated right axis with world up gives a horizontal forward vector. For
            // the identity rotation this is (0, 0, 1).
            return Quaternion.LookRotation(Vector3.Cross(q * Vector3.right, Vector3.up), Vector3.up);

        }

        public static Quaternion ValidateOrDefault(this Quaternion q, Quaternion defaultValue)
        {
            // If any one component is NaN or infinite, the whole quaternion is replaced by
            // defaultValue.
            for (int i = 0; i < 4; i++)
            {
                if (float.IsNaN(q[i]) || float.IsInfinity(q[i]))
                {
                    q = defaultValue;
                    break;
                }
            }
            return q;
        }
    }
}
