using UnityEngine;

namespace BelvoTo.Utilities.Physics
{
    public static class ColliderUtilities
    {
        /// <summary>
        /// World bounds around the renderers under the object (also inactive ones unless
        /// includeInactive is false); zero size at the object when there is none.
        /// </summary>
        public static Bounds GetBounds(GameObject gameObject, bool includeInactive = true)
        {
            Bounds? bounds = null;
            foreach (var renderer in gameObject.GetComponentsInChildren<Renderer>(includeInactive))
            {
                if (bounds == null)
                {
                    bounds = renderer.bounds;
                }
                else
                {
                    var encapsulated = bounds.Value;
                    encapsulated.Encapsulate(renderer.bounds);
                    bounds = encapsulated;
                }
            }

            return bounds ?? new Bounds(gameObject.transform.position, Vector3.zero);
        }
    }
}
