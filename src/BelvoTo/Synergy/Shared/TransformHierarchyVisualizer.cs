/*
 * While a debug material is assigned, draws a small colored cube each frame at this object and at
 * every ancestor. Colors cycle through the table starting at _startColorIndex, one step per level
 * up. Each cube's size is the transform's local scale times the base size. The built-in cube mesh
 * is loaded once and shared by all instances.
 */
using UnityEngine;

namespace BelvoTo.Synergy.Shared
{
    public class TransformHierarchyVisualizer : MonoBehaviour
    {
        [SerializeField] private Color[] _colorTable = { Color.red, Color.green, Color.blue, Color.black };
        [SerializeField] private float _baseCubeSize = 0.05f;

        [SerializeField] private Material _debugMaterial;
        [SerializeField] private int _startColorIndex;

        private static Mesh _cubeMesh;

        private MaterialPropertyBlock _mpb;

        private void Start()
        {
            
        }

        private void Update()
        {
            if (_debugMaterial != null)
            {
                DebugTransformHierarchy(transform, _startColorIndex);
            }
        }

        private void DebugTransformHierarchy(Transform t, int c)
        {
            while (t != null)
            {
                // The index wraps around the table. With four colors and start index 3, the object
                // is black, its parent red and its grandparent green.
                c = c % _colorTable.Length;
                DrawDebugBox(t.position, t.rotation, t.localScale * _baseCubeSize, _colorTable[c]);
                t = t.parent;
                c++;
            }
        }

        public void DrawDebugBox(Vector3 center, Quaternion rotation, Vector3 scale, Color color)
        {
            Matrix4x4 trs = Matrix4x4.TRS(center, rotation, scale);

            if (_cubeMesh == null)
            {
                _cubeMesh = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            }
            if (_mpb == null)
            {
                _mpb = new MaterialPropertyBlock();
            }

            _mpb.SetColor("_Color", color);
            // With no camera given, the cube is drawn on layer 1 for every camera. The property
            // block sets the color per call without creating material copies.
            Graphics.DrawMesh(_cubeMesh, trs, _debugMaterial, 1, null, 0, _mpb);
        }
    }
}
