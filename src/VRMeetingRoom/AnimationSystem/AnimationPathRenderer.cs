using System.Collections.Generic;
using UnityEngine;

namespace VRMeetingRoom.AnimationSystem
{
    /// <summary>
    /// Responsible for rendering the spawned Animation Path Game Objects as visual meshes.
    /// </summary>
    public class AnimationPathRenderer : MonoBehaviour
    {
        public enum RenderType { LineRenderer, Mesh }

        // ---- INSPECTOR SERIALIZED FIELDS ----

        [SerializeField]
        private RenderType _renderType;

        /// <summary>
        /// Spacing between sampled points, in world units. It sets both how densely the line is
        /// sampled and how many vertex rings the mesh gets, e.g. a 2-unit path at 0.04 gives 50
        /// rings.
        /// </summary>
        [SerializeField]
        private float _pathSegmentSize = 0.04f;

        [SerializeField]
        private bool _drawOnUpdate;
        
        /// <summary>
        /// Cross-section profile extruded along the path. It is only read in Mesh mode and must be
        /// assigned before drawing in that mode.
        /// </summary>
        [Header("Mesh Settings")]
        [SerializeField]
        private Mesh2D _shape2D;

        /// <summary>
        /// Scales the cross-section vertices in Mesh mode and serves as the width multiplier in
        /// LineRenderer mode.
        /// </summary>
        [SerializeField]
        [Range(0.001f, 2f)]
        private float _scaleFactor = 0.1f;


        // ---- PRIVATE FIELDS ----

        /* References to the the animation path we're currently drawing */
        private AnimationPath _animationPath;

        /* References to either a LineRenderer or a Mesh2D */
        private LineRenderer _lineRenderer;
        private MeshFilter _meshFilter;
        private MeshRenderer _meshRenderer;
        private Mesh _mesh;


        // ---- UNITY EVENTS ----

        private void Update()
        {
            // When enabled, the last path given to DrawPath is rebuilt every frame, so a path
            // whose data changes in place stays up to date.
            if (!_drawOnUpdate)
                return;

            UpdatePath();
        }


        // ---- PUBLIC API ----

        /// <summary>
        /// Toggles whether the path renderer redraws the path every Update().
        /// </summary>
        public void SetDrawOnUpdate(bool drawOnUpdate)
        {
            _drawOnUpdate = drawOnUpdate;
        }


        /// <summary>
        /// Create an AnimationPath out of the given list of points/rotations, then draw it in the world.
        /// </summary>
        public void DrawPath(Vector3[] pathPoints, Quaternion[] pathRotations, bool smoothed)
        {
            DrawPath(AnimationPathGenerator.GetAnimationPath(pathPoints, pathRotations, smoothed));
        }
        
        /// <summary>
        /// Draw the given animation path in the world.
        /// </summary>
        public void DrawPath(AnimationPath animationPath)
        {
            _animationPath = animationPath;
            // Components must exist before the branches below run, because each branch touches the
            // renderer for its own mode without a null check.
            SetupComponents();

            // If the line renderer is disabled, enable it, and disable 
            // the mesh renderer. Then redraw the path.

            if (_renderType == RenderType.LineRenderer)
            {
                // The other renderer may be missing if this mode was used from the start, hence
                // the null check.
                if (_meshRenderer != null)
                    _meshRenderer.enabled = false;

                _lineRenderer.enabled = true;
                UpdateLineRenderer();
            }

            // If the mesh renderer is disabled, enable it, and disable
            // the line renderer. Then redraw the path.

            else if (_renderType == RenderType.Mesh)
            {
                if (_lineRenderer != null)
                    _lineRenderer.enabled = false;

                _meshRenderer.enabled = true;
                UpdateMesh();
            }
        }
        
        
        // ---- PRIVATE API ----

        private void UpdatePath()
        {
            if (_animationPath == null)
                return;

            DrawPath(_animationPath);
        }
        /// <summary>
        /// This method will add components to this game object if they don't already exist.
        /// Components include:
        /// 
        /// - <see cref="LineRenderer"/>: Allows rendering lines in Unity.
        /// - <see cref="MeshFilter"/>: Filter that supplies mesh data to a Mesh Renderer.
        /// - <see cref="MeshRenderer"/>: Renders mesh data supplied by a mesh filter.
        /// </summary>
        private void SetupComponents()
        {
            if (_renderType == RenderType.LineRenderer && _lineRenderer == null)
            {
                /* Locate a LineRenderer on this game object, or add one. */

                _lineRenderer = GetComponent<LineRenderer>();
                if (_lineRenderer == null)
                {
                    _lineRenderer = gameObject.AddComponent<LineRenderer>();
                }
            }

            else if (_renderType == RenderType.Mesh && _meshFilter == null)
            {
                /* Locate a MeshFilter and MeshRenderer on this game object, or add them. */

                _meshFilter = GetComponent<MeshFilter>();
                _meshRenderer = GetComponent<MeshRenderer>();
                
                // Each missing component is added on its own.
                if (_meshFilter == null)
                {
                    _meshFilter = gameObject.AddComponent<MeshFilter>();
                }
                if (_meshRenderer == null)
                {
                    _meshRenderer = gameObject.AddComponent<MeshRenderer>();
                }

                /* Create a mesh and apply it to the mesh filter. */

                _mesh = new Mesh();
                _mesh.name = "PathSegment";
                _meshFilter.sharedMesh = _mesh;
            }
        }

        private void UpdateLineRenderer()
        {
            Vector3[] result = AnimationPathGenerator.GetAnimationPathPoints(_animationPath, _pathSegmentSize);

            // Points come back in world space, so the line must not apply this object's transform
            // to them.
            _lineRenderer.useWorldSpace = true;
            _lineRenderer.positionCount = result.Length;
            _lineRenderer.SetPositions(result);
            _lineRenderer.widthMultiplier = _scaleFactor;
        }

        private void UpdateMesh()
        {
            // Clearing first drops the old triangles, so the mesh stays valid even when the new
            // vertex count is smaller.
            _mesh.Clear();
            float uSpan = _shape2D.CalculateUspan();
            // The approximation resolution is two samples per input segment, e.g. 5 input points
            // gives 8.
            float pathLength = _animationPath.GetApproximateLength((_animationPath.InputPoints.Length - 1) * 2);
            // Truncation means a path shorter than one segment gives 0 rings and an empty mesh.
            // With exactly 1 ring, x divides 0 by 0.
            int vertexLoops = (int)(pathLength / _pathSegmentSize);

            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();

            for (int i = 0; i < vertexLoops; i++)
            {
                // Calculating 'x' along the curve from 0 to 1
                float x = i / (vertexLoops - 1f);

                // Where our current point on the shape is
                Vector3 trackPoint = _animationPath.EvaluatePositionProgress(x, true);

                // The forward vector pointing in the direction our current point on the shape is going
                Quaternion forwardOrientation;

                // Every ring except the last looks ahead to the next sample. The last one looks
                // back so it still has a direction.
                if (i < vertexLoops - 1)
                {
                    // Calculating our forward vector using the next point on the curve
                    float newX = (i + 1) / (vertexLoops - 1f);
                    Vector3 nextPoint = _animationPath.EvaluatePositionProgress(newX, true);

                    // The orientation carries no up vector, so the cross-section's roll follows
                    // LookRotation's default world-up.
                    forwardOrientation = Quaternion.LookRotation((nextPoint - trackPoint).normalized);

                }
                else
                {
                    // Calculating our forward vector using the previous point on the curve
                    float newX = (i - 1) / (vertexLoops - 1f);
                    Vector3 lastPoint = _animationPath.EvaluatePositionProgress(newX, true);

                    forwardOrientation = Quaternion.LookRotation((trackPoint - lastPoint).normalized);
                }

                // V coordinate along the path, scaled by the shape's U span
                float newUSpan = x * pathLength / uSpan;

                // Loop through each vertex in the shape
                for (int j = 0; j < _shape2D.VertexCount; j++)
                {
                    // Getting the vertex from our current point on the curve by multiplying by the
                    // forward vector direction from our tangent
                    Vector2 vertex = _shape2D.Vertices[j].Point * _scaleFactor;
                    Vector3 point = trackPoint + forwardOrientation * vertex;
                    // Points are world positions, so subtracting this object's position turns them
                    // into mesh-local offsets. Rotation and scale of the transform are not undone.
                    vertices.Add(point - transform.position);

                    Vector2 normal = _shape2D.Vertices[j].Normal;
                    Vector3 newNormal = forwardOrientation * normal;
                    normals.Add(newNormal);

                    // Adding UV vector
                    uvs.Add(new Vector2(_shape2D.Vertices[j].U, newUSpan));
                }
            }
            
            // Triangle lists for each vertex
            List<int> triangles = new List<int>();

            // Moving on each single segment
            for (int i = 0; i < vertexLoops - 1; i++)
            {
                // Getting the offset for our segment
                int offset = i * _shape2D.VertexCount;

                // Moving on each line point inside our shape
                // and connecting both segments
                for (int j = 0; j < _shape2D.LineCount; j += 2)
                {
                    // Get the individual line vertices
                    int a = _shape2D.LineIndices[j] + offset;
                    int b = _shape2D.LineIndices[j + 1] + offset;
                    // Adding VertexCount selects the same profile vertex on the next ring.
                    int c = _shape2D.LineIndices[j] + offset + _shape2D.VertexCount;
                    int d = _shape2D.LineIndices[j + 1] + offset + _shape2D.VertexCount;

                    // Making a quad from two triangles
                    triangles.Add(a);
                    triangles.Add(c);
                    triangles.Add(d);

                    triangles.Add(a);
                    triangles.Add(d);
                    triangles.Add(b);
                }
            }

            // Making the mesh
            _mesh.SetVertices(vertices);
            _mesh.SetNormals(normals);
            _mesh.SetUVs(0, uvs);
            _mesh.SetTriangles(triangles, 0);
        }

    }
}
