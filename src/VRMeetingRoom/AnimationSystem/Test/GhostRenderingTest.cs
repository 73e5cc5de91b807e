/*
 * Draws a scaled-down copy of the meshes under _root at the pose of _ghostTarget every frame,
 * using Graphics.DrawMesh so no scene objects are created. Start caches the renderers and meshes
 * and derives one scale factor from _root's BoxCollider. This means _root needs a BoxCollider, and
 * renderers switched on later are not drawn. The copy is laid out around the collider's bounds
 * center, which lands on the given world position.
 */
using System.Linq;
using UnityEngine;

namespace VRMeetingRoom.AnimationSystem.Test
{
    public class GhostRenderingTest : MonoBehaviour
    {
        [SerializeField] private Transform _root;
        [SerializeField] private Transform _ghostTarget;
        [SerializeField] private float _ghostScale = 0.5f;
        
        private MeshRenderer[] _renderers;
        private Mesh[] _rendererMeshes;
        private BoxCollider _collider;
        private float _scaleFactor;

        private void Start()
        {
            // Only renderers that are active and enabled at Start are kept. _rendererMeshes stays
            // index-aligned with them and holds null where no MeshFilter exists.
            _renderers = _root.GetComponentsInChildren<MeshRenderer>().Where(mr => mr.gameObject.activeInHierarchy && mr.enabled).ToArray();
            _rendererMeshes = new Mesh[_renderers.Length];
            for (var i = 0; i < _renderers.Length; i++)
            {
                var meshFilter = _renderers[i].GetComponent<MeshFilter>();
                if (meshFilter == null)
                {
                    _rendererMeshes[i] = null;
                    continue;
                }

                _rendererMeshes[i] = meshFilter.sharedMesh;
            }
            
            _collider = _root.GetComponent<BoxCollider>();
            var largestAxis = GetLargestAxis(_collider.bounds.size);
            // Fits the largest bounds side to _ghostScale: a bounds size of (2,1,0.5) with a scale
            // of 0.5 gives a factor of 0.25.
            _scaleFactor = _ghostScale / largestAxis;
        }

        private void Update()
        {
            DrawGhostObject(_ghostTarget.position, _ghostTarget.rotation);
        }

        public void DrawGhostObject(Vector3 worldPosition, Quaternion worldRotation)
        {
            for (var i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] == null) continue;
                if (_rendererMeshes[i] == null) continue;
                if (!_renderers[i].gameObject.activeInHierarchy) continue;

                var renderer = _renderers[i];
                var mesh = _rendererMeshes[i];
                var layer = _root.gameObject.layer;

                var rotation = worldRotation * renderer.transform.localRotation;
                var scale = renderer.transform.localScale * _scaleFactor;
                var bodyCenter = _collider.bounds.center;
                // Gives the renderer position relative to the bounds center with _root's rotation
                // and lossy scale removed, then shrinks it by the factor. Rotating it by
                // worldRotation keeps each part in place around the target point.
                var bodyOffset = InverseTransformPoint(bodyCenter, _root.transform.rotation, _root.transform.lossyScale, renderer.transform.position) * _scaleFactor;
                var matrix = Matrix4x4.TRS(worldRotation * bodyOffset + worldPosition, rotation, scale);

                for (var j = 0; j < mesh.subMeshCount; j++)
                {
                    // Every submesh is drawn with the renderer's single sharedMaterial.
                    Graphics.DrawMesh(mesh, matrix, renderer.sharedMaterial, layer, null, j);
                }
            }
        }
        
        /// <summary>
        /// On ties the first tied axis is returned, so (2,2,1) returns 2.
        /// </summary>
        private float GetLargestAxis(Vector3 input)
        {
            if (input.x >= input.y && input.x >= input.z) return input.x;
            if (input.y >= input.x && input.y >= input.z) return input.y;
            return input.z;
        }
        
        private Vector3 InverseTransformPoint(Vector3 transformPosition, Quaternion transformRotation, Vector3 transformScale, Vector3 position)
        {
            // Builds the frame's matrix and inverts it. MultiplyPoint3x4 is enough because a TRS
            // matrix has no projective part.
            var localToWorld = Matrix4x4.TRS(transformPosition, transformRotation, transformScale);
            var worldToLocal = localToWorld.inverse;
            return worldToLocal.MultiplyPoint3x4(position);
        }
    }
}
