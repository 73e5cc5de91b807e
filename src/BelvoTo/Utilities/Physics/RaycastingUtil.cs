using UnityEngine;

namespace BelvoTo.Utilities.Physics
{
    public static class RaycastingUtil
    {
        /// <summary>
        /// Casts rays straight down from startHeight above the reference point: one at the point
        /// and rayCount more on a circle of the given radius around it. Gives the lowest hit, or
        /// false when no ray hits.
        /// </summary>
        public static bool RaycastToLowestPoint(Vector3 referencePoint, out Vector3 lowestPoint, float startHeight, float radius, int rayCount)
        {
            lowestPoint = referencePoint;
            var found = false;
            for (var i = 0; i <= rayCount; i++)
            {
                var angle = i * Mathf.PI * 2f / Mathf.Max(rayCount, 1);
                var offset = i == 0 ? Vector3.zero : new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                if (UnityEngine.Physics.Raycast(referencePoint + offset + Vector3.up * startHeight, Vector3.down, out var hit) &&
                    (!found || hit.point.y < lowestPoint.y))
                {
                    lowestPoint = hit.point;
                    found = true;
                }
            }
            return found;
        }
    }
}
