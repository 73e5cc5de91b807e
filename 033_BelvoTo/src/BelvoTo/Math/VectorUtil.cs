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
    }
}
