using UnityEngine;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// Infinite plane through Position facing along Normal; drawers use it to drop points onto a
    /// surface.
    /// </summary>
    public class ProjectionPlane
    {
        public Vector3 Position { get; set; }
        public Vector3 Normal { get; set; }

        public ProjectionPlane(Vector3 position, Vector3 normal)
        {
            Position = position;
            Normal = normal;
        }

        /// <summary>
        /// The offset from the plane to the point along the normal; subtracting it from the point
        /// gives the projected point.
        /// </summary>
        public Vector3 GetProjectionVector(Vector3 point)
        {
            return Vector3.Project(point - Position, Normal);
        }
    }
}
