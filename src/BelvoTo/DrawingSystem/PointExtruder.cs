using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.DrawingSystem
{
    /// <summary>
    /// Sweeps the shape's vertex ring along oriented points to build one growing mesh. When a mesh
    /// reaches its point limit, its points move to the cache, a new mesh is started, and the last
    /// two points carry over so the stroke stays joined.
    /// </summary>
    public class PointExtruder
    {
        public delegate void AddPointsHandler(List<OrientedPoint> points);

        /// <summary>
        /// The limit is counted in vertices. Dividing by the shape's vertex count gives the points
        /// per mesh. For example, a 16-vertex shape gives 2500 points, plus the two carried-over
        /// points.
        /// </summary>
        private const int   MaxVertsPerMesh   = 40000;
        /// <summary>
        /// This is the smallest number of points that can make a segment. It is also how many
        /// points are carried into each new mesh.
        /// </summary>
        private const int   Buffer            = 2;
        /// <summary>
        /// This is the V step per edge loop, used only for the first loop in PrepareShape.
        /// </summary>
        private const float EdgeLoopMuliplier = 0.5f;

        private static readonly Color    FallbackColor;
        private static readonly Material FallbackMaterial;

        /// <summary>
        /// Dispatched every time a new instance is created (Built-in pool)
        /// </summary>
        public static event System.Action<PointExtruder> OnInstanceCreated;

        public event AddPointsHandler OnPointsAdded;

        /// <summary>
        /// Starts as AddToBuffer until two points exist, then becomes AddToCurrent. GetNewMesh
        /// switches it back to AddToBuffer for each new mesh.
        /// </summary>
        public AddPointsHandler AddPoints { get; private set; } // Delegate can be swapped dynamically

        public ExtrudeShape Shape => _shape;

        public event System.Action<Transform, Mesh> OnMeshUpdated;

        /// <summary>
        /// Dispatched when this instance has beed "Released"
        /// </summary>
        public event System.Action<PointExtruder> OnReleased;

        static PointExtruder()
        {
            FallbackColor = Color.white;
            // If neither shader is found, Find returns null and the Material constructor is handed
            // null.
            Shader shader = Shader.Find("Transparent/Diffuse");
            if (shader == null) shader = Shader.Find("Standard");
            FallbackMaterial = new Material(shader);
        }

        public static Material CreateFallbackMaterial()
        {
            return CreateFallbackMaterial(FallbackColor);
        }

        public static Material CreateFallbackMaterial(Color col)
        {
            // Copies the shared fallback material so that changing the colour never affects other
            // strokes.
            return new Material(FallbackMaterial) { color = col };
        }

        /// <summary>
        /// Use this constructor when the drawing is being continued
        /// </summary>
        /// <param name="fromExistingMesh"></param>
        /// <param name="shape"></param>
        public PointExtruder(Transform fromExistingMesh, List<OrientedPoint> existingMeshPoints, ExtrudeShape shape, bool addCollider = false, int colliderLayer = 0) : this(shape)
        {
            // The existing mesh's data is loaded into the working lists so that appended loops
            // continue the same vertex indices.
            _meshContainer    = new MeshContainer(fromExistingMesh, addCollider, colliderLayer);
            _currentPoints.AddRange(existingMeshPoints);
            if (_currentPoints.Count >= 2)
            {
                AddPoints = AddToCurrent;
                _prepared = true;
            }
            else
            {
                AddPoints = AddToBuffer;
            }

            _triangles.AddRange(_meshContainer.CurrentMesh.triangles);
            _vertices.AddRange(_meshContainer.CurrentMesh.vertices);
            _normals.AddRange(_meshContainer.CurrentMesh.normals);
            _uvs.AddRange(_meshContainer.CurrentMesh.uv);
            // Points already loaded count as built, so Append only adds loops for points that
            // arrive later.
            _previousSegmentCount = _currentPoints.Count;
        }

        /// <summary>
        /// Use this constructor when beginning a new drawing
        /// </summary>
        /// <param name="shape"></param>
        /// <param name="material"></param>
        /// <param name="parent"></param>
        /// <param name="addCollider">Add a collider to multimesh billboard. WARNING: The collider generated is a <see cref="MeshCollider"/>, which are expensive at runtime!</param>
        /// <param name="colliderLayer">Will apply this layer to all colliders (only used when <see cref="addCollider"/> is TRUE)</param>
        public PointExtruder(ExtrudeShape shape, Material material, Transform parent = null, bool addCollider = false, int colliderLayer = 0, bool useParentAsAnchor = false) : this(shape)
        {
            if (material == null) material = CreateFallbackMaterial();
            _meshContainer = new MeshContainer(material, parent, addCollider, colliderLayer, useParentAsAnchor);
            AddPoints     = AddToBuffer;
        }

        private readonly List<List<OrientedPoint>> _cachedPoints = new();

        private readonly List<int>      _triangles = new();
        private readonly List<Vector3>  _vertices  = new();
        private readonly List<Vector3>  _normals   = new();
        private readonly List<Vector2>  _uvs       = new();
        private readonly List<OrientedPoint> _currentPoints;
        private readonly MeshContainer _meshContainer;

        private readonly ExtrudeShape _shape;

        private readonly int  _maxPointsPerMesh;
        private          bool _prepared;
        private          int  _previousSegmentCount;

        private bool    _boundsLocked;
        private Bounds _lockedBounds;

        private PointExtruder(ExtrudeShape shape)
        {
            _shape         = shape;
            // If the shape has more vertices than the limit, this gives less than 1. It is clamped
            // so each mesh still takes at least one point beyond the buffer.
            float maxPoint = (MaxVertsPerMesh / (float) _shape.Verts.Length);
            if (maxPoint < 1f)
            {
                Debug.LogWarning
                (
                    $"Point extrude logic has a max vertex count per mesh of: {MaxVertsPerMesh}, but the supplied shape requires {_shape.Verts.Length} vertices per point. Values will be adjusted"
                );
                maxPoint = 1f;
            }

            _maxPointsPerMesh = (int) maxPoint + Buffer;
            _currentPoints    = new List<OrientedPoint>(_maxPointsPerMesh);

            OnInstanceCreated?.Invoke(this);
        }

        /// <summary>
        /// Use this constructor when beginning a new drawing
        /// </summary>
        /// <param name="shape"></param>
        /// <param name="col"></param>
        /// <param name="parent"></param>
        /// <param name="addCollider">>Add a collider to multimesh billboard. WARNING: The collider generated is a <see cref="MeshCollider"/>, which are expensive at runtime!</param>
        /// <param name="colliderLayer">Will apply this layer to all colliders (only used when <see cref="addCollider"/> is TRUE)</param>
        public PointExtruder(ExtrudeShape shape, Color col, Transform parent = null, bool addCollider = false,
                             int colliderLayer = 0, bool useParentAsAnchor = false) : this(shape, CreateFallbackMaterial(col), parent, addCollider, colliderLayer, useParentAsAnchor) { }

        /// <summary>
        /// Rebuilds vertices and normals for the last goingBackIndices points. The UVs and
        /// triangles stay as they are. Any count beyond the current mesh is taken from cached
        /// meshes, newest first.
        /// </summary>
        public void UpdatePoints(int goingBackIndices)
        {
            int indexFrom = _currentPoints.Count - goingBackIndices;
            int goIn      = 0;
            if (indexFrom < 0)
            {
                // goIn is how many points still have to be updated in earlier, cached meshes.
                goIn      = -indexFrom;
                indexFrom = 0;
            }

            for (int i = indexFrom; i < _currentPoints.Count; i++)
            {
                PrivateUpdatePoint(i);
            }

            if (goIn > 0)
            {
                foreach (CachedLookup cacheLookup in GetCacheLookup(goIn))
                {
                    UpdateCachedMesh(cacheLookup);
                }
            }
        }

        /// <summary>
        /// All bounds setting within this class is <b>AUTOMATIC</b> during <see cref="Draw"/> invocations.
        /// <para/>
        /// In some cases, auto bounds calcualtion is <b>FAR</b> too CPU intensively heavy, as in the case of <see cref="Implementations.TransformDataDrawBehaviour"/>
        /// <para/>
        /// This is a hack method to basically call <see cref="Mesh.bounds"/>setter and stop the auto updating, if the accurate bounds are known before adding points.
        /// </summary>
        /// <param name="bounds"></param>
        public void LockBounds(Bounds bounds)
        {
            _lockedBounds = bounds;
            _boundsLocked = true;
            // Draw re-uploads at once so the locked bounds take effect straight away. Nothing
            // happens before the shape is prepared.
            Draw();
        }

        public void UnlockBounds()
        {
            _boundsLocked = false;
            Draw();
        }

        private struct CachedLookup
        {
            public readonly int Entry;

            public readonly int PointsFrom;

            public readonly int PointsTo;


            public CachedLookup(int entry, int from, int to)
            {
                Entry      = entry;
                PointsFrom = from;
                PointsTo   = to;
            }
        }

        private List<CachedLookup> GetCacheLookup(int countingBack)
        {
            List<CachedLookup> result = new List<CachedLookup>();
            // Walks the cached meshes from newest to oldest, taking from each only as many
            // trailing points as are still owed. For example, with 5 owed and a last mesh of 3
            // points, the result is (last, 0, 3), and 2 points carry on to the mesh before it.
            for (int e = _cachedPoints.Count; e != 0; e--)
            {
                if (countingBack <= 0) break;

                List<OrientedPoint> current      = _cachedPoints[e - 1];
                int                 goOverMeshPt = current.Count - countingBack;
                int                 clamped = Mathf.Max(0, goOverMeshPt);
                result.Add(new CachedLookup(e - 1, clamped, current.Count));
                // When goOverMeshPt is zero or more, this mesh covered the whole request and the
                // next pass stops.
                countingBack = -goOverMeshPt;
            }

            return result;
        }

        private void PrivateUpdatePoint(int atIndex)
        {
            // Each point owns a contiguous block of Verts.Length vertices, so point n starts at n
            // * Verts.Length.
            int off = atIndex * _shape.Verts.Length;
            for (var i = 0; i < _shape.Verts.Length; i++)
            {
                var vertIndex = off + i;
                _vertices[vertIndex] = _currentPoints[atIndex].LocalToWorld(_shape.Verts[i]);
                _normals[vertIndex]  = _currentPoints[atIndex].LocalToWorldDirection(_shape.Normals[i]);
            }
        }

        private void UpdateCachedMesh(CachedLookup cacheLookup)
        {
            Mesh                cachedMesh = _meshContainer.GetCachedMesh(cacheLookup.Entry);
            // Only the requested tail is rewritten. The mesh's own vertex lists are edited and
            // then set back, and its triangles are left untouched.
            List<OrientedPoint> points     = _cachedPoints[cacheLookup.Entry].GetRange(cacheLookup.PointsFrom, cacheLookup.PointsTo - cacheLookup.PointsFrom);
            var                 vertices   = new List<Vector3>();
            cachedMesh.GetVertices(vertices);
            var normals = new List<Vector3>();
            cachedMesh.GetNormals(normals);
            for (int i = 0, find = cacheLookup.PointsFrom; i < points.Count; i++, find++)
            {
                OrientedPoint point = points[i];
                int           off   = find * _shape.Verts.Length;
                for (var vert = 0; vert < _shape.Verts.Length; vert++)
                {
                    var vertIndex = off + vert;
                    vertices[vertIndex] = point.LocalToWorld(_shape.Verts[vert]);
                    normals[vertIndex]  = point.LocalToWorldDirection(_shape.Normals[vert]);
                }
            }

            cachedMesh.SetVertices(vertices);
            cachedMesh.SetNormals(normals);
        }

        public void Draw()
        {
            if (_prepared) UpdateMesh();
        }

        /// <summary>
        /// Convenience method which converts a list of points of any orientation from world space to local space.
        /// Applying the points to the mesh
        /// </summary>
        /// <param name="worldSpacePoints"></param>
        public void AddPointsFromWorldSpace(List<OrientedPoint> worldSpacePoints)
        {
            // Points are stored relative to the container, so world points go through the
            // container transform. Rotations are pre-multiplied by the inverse parent rotation.
            Transform     parent             = _meshContainer.Container.transform;
            Quaternion    inverseParent      = Quaternion.Inverse(parent.rotation);
            List<OrientedPoint> transformToLocal = new List<OrientedPoint>(worldSpacePoints.Count);
            for (int i = 0; i < worldSpacePoints.Count; i++)
            {
                OrientedPoint orientedPoint = worldSpacePoints[i];
                transformToLocal.Add
                (
                    new OrientedPoint
                    (
                        parent.InverseTransformPoint(orientedPoint.Position),
                        inverseParent * orientedPoint.Rotation,
                        orientedPoint.ConnectToPrevious
                    )
                );
            }

            AddPoints(transformToLocal);
        }

        private void AddToBuffer(List<OrientedPoint> points)
        {
            // Only fills the buffer up to two points. Any surplus is forwarded once the shape is
            // prepared.
            int add = Buffer - _currentPoints.Count; // You can't have less than two points to build a proper mesh
            add = Mathf.Min(add, points.Count);
            _currentPoints.AddRange(points.GetRange(0, add));
            if (_currentPoints.Count == 2)
            {
                PrepareShape();
                OnPointsAdded?.Invoke(new List<OrientedPoint>(_currentPoints));
                AddPoints = AddToCurrent;
                // The remainder goes through AddToCurrent, which may itself overflow into a new
                // mesh.
                if (add < points.Count) AddPoints(points.GetRange(add, points.Count - add));
            }
        }

        private void AddToCurrent(List<OrientedPoint> points)
        {
            // A copy is made because the overflow path removes items and the caller's list must
            // not change.
            points                      = new List<OrientedPoint>(points); // Copy and dont modify original list
            int countingToMaxThreshold =
                _maxPointsPerMesh - _currentPoints.Count; // On the mesh, not the size. This is checked every time so that the buffer isn't just periodic
            // If the new points exceed the room left in this mesh, only the room left is added.
            // GetNewMesh then starts a fresh mesh, and the rest is handled by the recursion.
            if (countingToMaxThreshold - points.Count < 0) // It checks if the points supplied, will "overflow" the max mesh size
            {
                // Fall back to a dumb logic. Account for the odd chance, that only 1 point is allowed. It was added to buffer, setup, but no mesh was created yet.
                int upper = countingToMaxThreshold;
                // If the buffer points already fill the mesh, upper can be zero. In that case the
                // mesh rolls over with no new points.
                OverFlowAdd(points.GetRange(0, upper));
                points.RemoveRange(0, upper);
                AddPoints(points);
                return;
            }

            // Just make sure, current points and points are in sync, and call it a day
            _currentPoints.AddRange(points);
            OnPointsAdded?.Invoke(points);
            Append();
        }

        // Just calls the original add (AddToCurrent), instead of accounting for the overlap, just lets it get into a new mesh.
        private void OverFlowAdd(List<OrientedPoint> points)
        {
            _currentPoints.AddRange(points);
            OnPointsAdded?.Invoke(points);
            Append();
            Draw();
            GetNewMesh();
        }

        /// <summary>
        /// Builds the first two edge loops from the two buffered points. Quads link the loop of
        /// point 0 to the next loop, which holds point 1.
        /// </summary>
        private void PrepareShape()
        {
            int count = 1;
            for(int p = 0; p < count; p++)
            {
                int off = p * _shape.Verts.Length;
                for (var i = 0; i < _shape.Verts.Length; i++)
                {
                    _vertices.Add(_currentPoints[p].LocalToWorld(_shape.Verts[i]));
                    _normals.Add(_currentPoints[p].LocalToWorldDirection(_shape.Normals[i]));
                    _uvs.Add(new Vector2(_shape.UCoord[i], p * EdgeLoopMuliplier));
                }

                // When the next point's ConnectToPrevious is false, no triangles join the loops,
                // which leaves a gap in the stroke.
                if (_currentPoints[p + 1].ConnectToPrevious) {
                    for (var i = 0; i < _shape.Lines.Length - 1; i += 2)
                    {
                        // Each pair of Lines entries is one shape edge. Adding Verts.Length picks
                        // the same vertex in the next loop, and the two triangles cover the quad.
                        var v1 = off + _shape.Lines[i] + _shape.Verts.Length;
                        var v2 = off + _shape.Lines[i];
                        var v3 = off + _shape.Lines[i + 1];
                        var v4 = off + _shape.Lines[i + 1] + _shape.Verts.Length;
                        _triangles.Add(v1);
                        _triangles.Add(v2);
                        _triangles.Add(v3);
                        _triangles.Add(v3);
                        _triangles.Add(v4);
                        _triangles.Add(v1);
                    }
                }
            }

            for (var i = 0; i < _shape.Verts.Length; i++)
            {
                _vertices.Add(_currentPoints[1].LocalToWorld(_shape.Verts[i]));
                _normals.Add(_currentPoints[1].LocalToWorldDirection(_shape.Normals[i]));
                _uvs.Add(new Vector2(_shape.UCoord[i], 1));
            }

            // Both buffered points are now built, so Append starts from point index 2.
            _previousSegmentCount = Buffer;

            _prepared = true;
        }

        private void Append()
        {
            // Only points added since the last Append get new loops.
            int count = _currentPoints.Count - _previousSegmentCount;
            if (count <= 0) return;

            int edgeLoopCount = count + 1;
            // V is scaled by the number of new loops. For example, with 3 new points and loops 2,
            // 3 and 4, V is 0.5, 0.75 and 1.0, so V can go above 1 across calls.
            float              edgeLoopCompare = 1f / (edgeLoopCount);
            for (int edgeLoop = _previousSegmentCount; edgeLoop < (_previousSegmentCount + count); edgeLoop++)
            {
                // off is the start of the loop before the one being added. The quads join it to
                // the new loop.
                int off = _vertices.Count - _shape.Verts.Length;
                for (var i = 0; i < _shape.Verts.Length; i++)
                {
                    _vertices.Add(_currentPoints[edgeLoop].LocalToWorld(_shape.Verts[i]));
                    _normals.Add(_currentPoints[edgeLoop].LocalToWorldDirection(_shape.Normals[i]));
                    _uvs.Add(new Vector2(_shape.UCoord[i], edgeLoop * edgeLoopCompare));
                }

                if (_currentPoints[edgeLoop].ConnectToPrevious)
                {
                    for (var i = 0; i < _shape.Lines.Length - 1; i += 2)
                    {
                        var v1 = off + _shape.Lines[i] + _shape.Verts.Length;
                        var v2 = off + _shape.Lines[i];
                        var v3 = off + _shape.Lines[i + 1];
                        var v4 = off + _shape.Lines[i + 1] + _shape.Verts.Length;
                        _triangles.Add(v1);
                        _triangles.Add(v2);
                        _triangles.Add(v3);
                        _triangles.Add(v3);
                        _triangles.Add(v4);
                        _triangles.Add(v1);
                    }
                }
            }

            _previousSegmentCount = _currentPoints.Count;
        }


        private void UpdateMesh()
        {
            // Vertices are set before triangles so the indices refer to vertices that already
            // exist.
            _meshContainer.CurrentMesh.SetVertices(_vertices);
            _meshContainer.CurrentMesh.SetTriangles(_triangles, 0);
            _meshContainer.CurrentMesh.SetNormals(_normals);
            _meshContainer.CurrentMesh.SetUVs(0, _uvs);
            OnMeshUpdated?.Invoke(_meshContainer.Container, _meshContainer.CurrentMesh);
            if (_boundsLocked)
            {
                // Bounds are set after the data upload because setting data can recompute them.
                _meshContainer.CurrentMesh.bounds = _lockedBounds;
            }
        }

        private void GetNewMesh()
        {
            _meshContainer.CreateNewMesh();
            _vertices.Clear();
            _normals.Clear();
            _uvs.Clear();
            _triangles.Clear();
            // Every point except the last two goes to the cache. Those two are added again through
            // the buffer to start the new mesh, so the join is seamless.
            int count = _currentPoints.Count - Buffer;
            int take  = _currentPoints.Count - count;
            _cachedPoints.Add(_currentPoints.GetRange(0, count));
            var taken = _currentPoints.GetRange(count, take);
            _currentPoints.Clear();
            AddPoints = AddToBuffer;
            AddPoints(taken);
        }

        public GameObject GetDrawingContainer()
        {
            if (_meshContainer == null)
            {
                Debug.Log("DrawLog: PointExtruder GetDrawingContainer NULL _meshContainer");
                return null;
            }
            if (_meshContainer.Container == null)
            {
                Debug.Log("DrawLog: PointExtruder GetDrawingContainer NULL _meshContainer.Container");
                return null;
            }
            return _meshContainer.Container.gameObject;
        }

        public GameObject GetCurrentMeshObject()
        {

            if (_meshContainer == null || _meshContainer.CurrentMesh == null)
            {
                return null;
            }

            return _meshContainer.CurrentGo;
        }

        public bool IsEmpty()
        {
            // A single point can't form a segment, so it still counts as empty.
            return _cachedPoints.Count + _currentPoints.Count <= 1;
        }

        public List<List<OrientedPoint>> GetAllPoints()
        {
            List<List<OrientedPoint>> result = new List<List<OrientedPoint>>(_cachedPoints);
            result.Add(new List<OrientedPoint>(_currentPoints));
            return result;
        }

        public void Release()
        {
            // Seals the current mesh. If colliders are enabled, this is where the MeshCollider is
            // built.
            _meshContainer.ReleaseCurrent();
            OnReleased?.Invoke(this);
            OnReleased    = null;
            OnPointsAdded = null;
        }

        private class MeshContainer
        {
            protected internal readonly Transform    Container;
            protected internal Mesh      CurrentMesh { get; private set; }
            protected internal GameObject CurrentGo { get; private set; }

            private readonly Material     _material;
            private readonly List<Mesh>   _cachedMeshes;
            private readonly bool         _addCollider;
            private readonly int          _colliderLayer;

            protected internal Mesh GetCachedMesh(int index)
            {
                if (index < _cachedMeshes.Count) return _cachedMeshes[index];
                return null;
            }

            /// <summary>
            /// Use this constructor when this transform is being returned to in order to continue drawing
            /// </summary>
            /// <param name="fromExistingTransform"></param>
            /// <param name="addCollider">Add a collider to multimesh billboard. WARNING: The collider generated is a <see cref="MeshCollider"/>, which are expensive at runtime!</param>
            /// <param name="colliderLayer">Will apply this layer to all colliders (only used when <see cref="addCollider"/> is TRUE)</param>
            protected internal MeshContainer(Transform fromExistingTransform, bool addCollider = false,
                                             int        colliderLayer                           = 0) :
                this(addCollider, colliderLayer)
            {
                _cachedMeshes = new List<Mesh>();

                // MeshFilter.mesh gives this renderer's own mesh instance, so the shared asset is
                // not edited.
                CurrentMesh = fromExistingTransform.GetComponent<MeshFilter>().mesh;
                if (CurrentMesh == null)
                {
                    Debug.LogError("See exception", fromExistingTransform);
                    throw new System.NullReferenceException("Supplied transform does not have a mesh");
                }

                _material = fromExistingTransform.GetComponent<MeshRenderer>().material;
                if (_material == null)
                {
                    throw new System.NullReferenceException("Supplied transform does not have a meshrenderer with a material provided");
                }

                // In this constructor the container is the parent of the existing mesh object, not
                // a new object.
                Container = fromExistingTransform.parent;
                CurrentGo = fromExistingTransform.gameObject;
            }

            /// <summary>
            /// Use this constructor for starting a new drawing
            /// </summary>
            /// <param name="material"></param>
            /// <param name="inParent"></param>
            /// <param name="addCollider">Add a collider to multimesh billboard. WARNING: The collider generated is a <see cref="MeshCollider"/>, which are expensive at runtime!</param>
            /// <param name="colliderLayer">Will apply this layer to all colliders (only used when <see cref="addCollider"/> is TRUE)</param>
            /// <param name="useParentAsAnchor">If true, this object will assume the world position and rotation of the supplied parent</param>
            protected internal MeshContainer(Material material, Transform inParent = null, bool addCollider = false,
                                             int      colliderLayer               = 0, bool useParentAsAnchor = false) : this(addCollider, colliderLayer)
            {
                _cachedMeshes = new List<Mesh>();

                _material = material;
                Container = new GameObject("DrawingContainer").transform;
                Container.SetParent(inParent, true);
                if (useParentAsAnchor && inParent != null)
                {
                    Container.position = inParent.position;
                    Container.rotation = inParent.rotation;
                }

                CreateNewMesh();
            }

            private MeshContainer(bool addCollider, int colliderLayer)
            {
                _addCollider   = addCollider;
                _colliderLayer = colliderLayer;
            }

            protected internal void ReleaseCurrent()
            {
                // After a release both values are null, so a second call does nothing.
                if (CurrentMesh != null && CurrentGo != null)
                {
                    _cachedMeshes.Add(CurrentMesh);
                    if (_addCollider)
                    {
                        LineColliderAnchor anchor = CurrentGo.AddComponent<LineColliderAnchor>();
                        // Awake is called directly so the anchor is set up before SetupMesh, in
                        // the same frame.
                        anchor.Awake();
                        anchor.SetupMesh(CurrentMesh, _colliderLayer);
                        anchor.UpdatePosition();
                    }
                }


                CurrentMesh = null;
                CurrentGo   = null;
            }

            protected internal void CreateNewMesh()
            {
                // The previous mesh is sealed and cached before the next one is created, which
                // keeps cache indices aligned with _cachedPoints.
                ReleaseCurrent();

                var drawer      = new GameObject("Drawing").transform;
                drawer.SetParent(Container, true);
                // Identity local transform, so mesh vertices in container space match the point
                // coordinates.
                drawer.localPosition = Vector3.zero;
                drawer.localRotation = Quaternion.identity;
                drawer.localScale    = Vector3.one;

                CurrentGo = drawer.gameObject;
                var filter   = CurrentGo.AddComponent<MeshFilter>();
                var renderer = CurrentGo.AddComponent<MeshRenderer>();

                renderer.lightProbeUsage       = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage  = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                renderer.shadowCastingMode     = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows        = false;
                renderer.material              = _material;
                // The mesh is marked dynamic because it is re-uploaded on every draw.
                filter.mesh.MarkDynamic();
                CurrentMesh = filter.mesh;
            }
        }
    }
}
