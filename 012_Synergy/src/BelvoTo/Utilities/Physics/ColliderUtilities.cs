using UnityEngine;

namespace BelvoTo.Utilities.Physics
{
    public static class ColliderUtilities
    {
        /// <summary>
        /// The world bounds of all colliders on and below the object; zero-size bounds when there
        /// are none.
        /// </summary>
        public static Bounds GetBounds(GameObject gameObject, bool includeInactive = true)
        {
            Bounds? bounds = null;
            foreach (var collider in gameObject.GetComponentsInChildren<Collider>(includeInactive))
            {
                if (bounds is Bounds b)
                {
                    b.Encapsulate(collider.bounds);
                    bounds = b;
                }
                else
                {
                    bounds = collider.bounds;
                }
            }
            return bounds ?? new Bounds(Vector3.zero, Vector3.zero);
        }
    }
}
