using System.Linq;
using UnityEngine;

namespace VRMeetingRoom.AnimationSystem
{
    /// <summary>
    /// Draws a ghost copy of an object's meshes with Graphics.DrawMesh, creating no objects. The
    /// ghost is placed by the centre of the object's BoxCollider (its pivot when it has none).
    /// </summary>
    public class AnimationGhostObjectRenderer : MonoBehaviour
    {
        /// <summary>
        /// Drawn instead of each renderer's own material; without it the renderers' materials are
        /// used.
        /// </summary>
        [SerializeField] private Material _ghostMaterial;

        private Transform _root;
        private MeshRenderer[] _renderers = new MeshRenderer[0];
        private Mesh[] _rendererMeshes = new Mesh[0];
        private BoxCollider _collider;

        public void Initialize(GameObject ghostObject)
        {
            _root = ghostObject.transform;
            // Renderers are gathered once; ones disabled now never appear in the ghost.
            _renderers = ghostObject.GetComponentsInChildren<MeshRenderer>().Where(mr => mr.gameObject.activeInHierarchy && mr.enabled).ToArray();
            _rendererMeshes = _renderers.Select(mr => mr.GetComponent<MeshFilter>()?.sharedMesh).ToArray();
            _collider = ghostObject.GetComponent<BoxCollider>();
        }

        public void DrawGhostObject(Vector3 worldPosition, Quaternion worldRotation)
        {
            if (_root == null)
            {
                return;
            }

            var center = _collider != null ? _collider.bounds.center : _root.position;
            var toGhost = worldRotation * Quaternion.Inverse(_root.rotation);
            for (var i = 0; i < _renderers.Length; i++)
            {
                var renderer = _renderers[i];
                var mesh = _rendererMeshes[i];
                if (renderer == null || mesh == null || !renderer.gameObject.activeInHierarchy) continue;

                // Each part keeps its offset from the centre, turned from the object's rotation to
                // the ghost's.
                var matrix = Matrix4x4.TRS(worldPosition + toGhost * (renderer.transform.position - center),
                    toGhost * renderer.transform.rotation, renderer.transform.lossyScale);
                var material = _ghostMaterial != null ? _ghostMaterial : renderer.sharedMaterial;
                for (var j = 0; j < mesh.subMeshCount; j++)
                {
                    Graphics.DrawMesh(mesh, matrix, material, _root.gameObject.layer, null, j);
                }
            }
        }
    }
}
