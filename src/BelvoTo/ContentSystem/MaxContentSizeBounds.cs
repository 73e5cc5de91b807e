using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// A script for monobehaviours that specify bounds for the maximum size content can be spawned in a room.
    /// </summary>
    public class MaxContentSizeBounds : MonoBehaviour
    {
        /// <summary>
        /// Whether to draw a wire cube around the transform position.
        /// Configurable for starting a room where the size is known ahead of time.
        /// </summary>
        [Tooltip("Resize this object to show the maximum size of content that can be loaded in this room.\n" +
                 "It will not be possible to load model viewers with content larger than this.")]
        public bool showBounds = true;

        /// <summary>
        /// Returns the maximum size as Bounds.
        /// </summary>
        public Bounds GetMaxBounds()
        {
            // Uses the world scale as the size, so rotation is ignored, and the box is always
            // axis-aligned and centred on the position.
            return new Bounds(transform.position, transform.lossyScale);
        }

        void Start()
        {
            // Applied once at Start. Later changes to the transform are not picked up.
            ContentSpace.SetContentBounds(GetMaxBounds());
        }

        private void OnDrawGizmos()
        {
            if (!showBounds)
                return;

            Gizmos.color = Color.yellow;
            DrawBounds();
        }

        private void OnDrawGizmosSelected()
        {
            if (!showBounds)
                return;

            // Forces rotation back to identity so the axis-aligned box matches the object. This
            // changes the transform from within the editor.
            if (transform.rotation != Quaternion.identity)
                transform.rotation = Quaternion.identity;

            Gizmos.color = Color.white;
            DrawBounds();
        }

        private void DrawBounds()
        {
            var bounds = GetMaxBounds();
            Gizmos.DrawWireCube(bounds.center, bounds.size);
            // Resets the color so later gizmo drawing is not left yellow.
            Gizmos.color = Color.white;
        }
    }
}
