/*
 * Holds a serialized local box (a unit cube at the origin by default) and returns it scaled per
 * axis by the lossy scale; position and rotation are not applied.
 */
using UnityEngine;

namespace BelvoTo.Synergy.Shared.Tools
{
    public class GameObjectBounds : MonoBehaviour
    {
        [SerializeField]
        private Bounds _localBounds = new Bounds(Vector3.zero, Vector3.one);

        public Bounds localBounds
        {
            get => _localBounds;
            set => _localBounds = value;
        }

        public Bounds bounds
        {
            get
            {
                var scale = transform.lossyScale;
                Vector3 center = _localBounds.center;
                Vector3 size = _localBounds.size;
                // Example: center (0,1,0), size (1,1,1) and scale (2,2,2) give center (0,2,0) and
                // size (2,2,2).
                return new Bounds(new Vector3(center.x * scale.x, center.y * scale.y, center.z * scale.z), new Vector3(size.x * scale.x, size.y * scale.y, size.z * scale.z));
            }
        }
    }
}
