using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Gives loaded models the box collider they are grabbed and hit by.
    /// </summary>
    public class ColliderAdditionController : MonoSingleton<ColliderAdditionController>
    {
        /// <summary>
        /// A box collider on the object with the size and center of the given bounds.
        /// </summary>
        public BoxCollider SetupCollider(GameObject colliderObject, Bounds bounds)
        {
            var collider = colliderObject.GetComponent<BoxCollider>();
            if (collider == null)
            {
                collider = colliderObject.AddComponent<BoxCollider>();
            }

            collider.size = bounds.size;
            collider.center = bounds.center;
            return collider;
        }
    }
}
