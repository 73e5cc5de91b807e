using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.GraphFramework
{
    /// <summary>
    /// Builds a point mesh and a line mesh as children of this RectTransform from a list of data
    /// points scaled by its size.
    /// </summary>
    public

        class GraphDrawer : MonoBehaviour
    {
        public bool DrawPointsOnGraph = true;
        /// <summary>
        /// -1 means the point half-size is taken from the rect width and the number of points.
        /// </summary>
        [Tooltip("Auto adjusted if -1")]
        public float PointSize = -1;
        /// <summary>
        /// -1 means half the point size.
        /// </summary>
        [Tooltip("Auto adjusted if -1")]
        public float LineThickness = -1;
        public Material PointMaterial;
        public Material LineMaterial;
        [Tooltip("DrawPoints as Quad of Circle")]
        public bool DrawCircle;

        // Private vars.
        // The two meshes that will be drawn.
        Mesh _pointsMesh;
        Mesh _lineMesh;


        // The two gameobjects where the meshes will be placed.
        private GameObject _pointGameObject, _lineGameObject;
        // The scaled down size of pointWidth (requested pointWidth * scalefactor x point)
        private float _pointRadius;
        // The datapoints that will be visualized.
        private List<Vector2> data;
        private float _meshPointSize;
        private float _meshLineWidth;
        // Scale the pointscoordinates from Screenspace to Point Space
        private Vector2 scalefactor;
         
        /// <summary>
        /// Draws the graph.
        /// </summary>
        /// <param name="RecievedData">Recieved data.</param>
        /// <param name="lineType">Type of Line Graph</param>
        public void DrawGraph(List<Vector2> RecievedData, LineType lineType = LineType.FixedWidth)
        {
            // Initialize all variables that will be used throughout the mesh drawing process.
            InitializeData(RecievedData);
            // Order matters: sizes depend on the point count, and the points are scaled in place
            // before any mesh is built.
            InitializeInternalData();
            NormalizePoints();
            // The child objects are made once and reused; each call only replaces their meshes.
            if (_pointGameObject == null)
                InitializePointsMesh();

            if (_lineGameObject == null)
                InitializeLineMesh();
            InitializeGraphMesh();
            // Draw the points
            if (DrawPointsOnGraph)
                DrawPoints();
            // Draw each of the connections between the datapoints with lines.
            switch (lineType)
            {
                case LineType.FixedWidth:
                    DrawLines();
                    break;
                case LineType.FixedPointHeight:
                    DrawSimpleLine();
                    break;
                default:
                    Debug.Log("No Line Type Selected Linedrawing broken");
                    break;
            }
        }

        /// <summary>
        /// Removes the graph.
        /// </summary>
        public void RemoveGraph()
        {
            if (_pointGameObject != null)
                Destroy(_pointGameObject);
            // Destroy accepts a null object, so this needs no check; the getters below fail after
            // removal until the next draw.
            Destroy(_lineGameObject);
        }

        private void InitializeData(List<Vector2> RecievedData)
        {
            // A copy is scaled, so the caller's points stay as given and a redraw of the same list
            // scales them once.
            data = new List<Vector2>(RecievedData);
        }

        /// <summary>
        /// Gets the line object.
        /// </summary>
        /// <returns>The line object.</returns>
        public GameObject GetLineObject()
        {
            return _lineGameObject;
        }

        /// <summary>
        /// Gets the point object.
        /// </summary>
        /// <returns>The point object.</returns>
        public GameObject GetPointObject()
        {
            return _pointGameObject;
        }

        /// <summary>
        /// Gets the points renderer.
        /// </summary>
        /// <returns>The points renderer.</returns>
        public MeshRenderer GetPointsRenderer()
        {
            return _pointGameObject.GetComponent<MeshRenderer>();
        }

        /// <summary>
        /// Gets the line renderer.
        /// </summary>
        /// <returns>The line renderer.</returns>
        public MeshRenderer GetLineRenderer()
        {
            return _lineGameObject.GetComponent<MeshRenderer>();
        }


        void InitializeInternalData()
        {
            // Get scalefactor for mesh draw
            scalefactor = Vector2.Scale((transform as RectTransform).sizeDelta, new Vector2(1, 1));
            // Scale the width of the graph point

            if (PointSize == -1)
            {
                // Width 300 and 10 points give 1 / 30 * 300 = 10 units from centre to edge.
                _meshPointSize = 1f / (data.Count * 3f);
                _meshPointSize *= scalefactor.x;
            }
            else
                _meshPointSize = PointSize;


            
            
            if (LineThickness == -1)
            {
                // With a point size of 10, the line offset is 5 on each side of the data.
                _meshLineWidth = _meshPointSize * 0.5f;
            }
            else
                _meshLineWidth = LineThickness;
        }

        /// <summary>
        ///  Scale all the points so that they are in PivotSpace from ScreenSpace
        /// </summary>
        void NormalizePoints()
        {
            for (int i = 0; i < data.Count; i++)
            {
                // (0.5, 0.25) in a 300 x 200 rect becomes (150, 50).
                data[i] = Vector2.Scale(data[i], scalefactor);
            }
        }

        /// <summary>
        /// Initializes the graph meshes.
        /// </summary>
        void InitializeGraphMesh()
        {
            // Get the Renderer.
            var pointrenderer = _pointGameObject.GetComponent<MeshRenderer>();
            // and set its material
            pointrenderer.sharedMaterial = PointMaterial;

            pointrenderer = _lineGameObject.GetComponent<MeshRenderer>();
            // and set its material
            pointrenderer.sharedMaterial = LineMaterial;
        }

        /// <summary>
        /// Initializes the points mesh.
        /// </summary>
        void InitializePointsMesh()
        {
            _pointGameObject = MakeGraphMesh("PointGraphic");
           
        }

        /// <summary>
        /// Initializes the line mesh.
        /// </summary>
        void InitializeLineMesh()
        {
           _lineGameObject =  MakeGraphMesh("LineGraphic");
            
        }



        GameObject  MakeGraphMesh(string name)
        {
            var tmp = new GameObject
            {
                transform =
                {
                    parent        = transform,
                    localScale    = Vector3.one,
                    localPosition = Vector3.Scale((transform as RectTransform).sizeDelta, new Vector3(-0.5f, -0.5f, 0f)),
                    localRotation = Quaternion.identity,
                },
                name = name,
            };
            

            tmp.AddComponent<MeshRenderer>();
            tmp.AddComponent<MeshFilter>();
            return tmp;
        }

        

        

        /// <summary>
        /// Draws the points.
        /// </summary>
        void DrawPoints()
        {
            if (DrawCircle)
                DrawPointsCircleMesh();
            else
                DrawPointsQuadMesh();
        }

        /// <summary>
        /// Draws the lines.
        /// </summary>
        void DrawLines()
        {
            DrawLineMesh();
        }

        /// <summary>
        /// Draws the line mesh.
        /// </summary>
        void DrawLineMesh()
        {
            // Convert to a line
            // links tussen elke punt met midden van andere punten
            // behandel eerste en laatste punt apart

            // rekening houden met grootte schaal !! 
            // voor elk punt 2 vertice
            Vector3[] vertices = new Vector3[data.Count * 2];
            // Room for two triangles per point; the first point adds none, so the last six entries
            // stay zero and make degenerate triangles.
            int[] triangles = new int[data.Count * 2 * 3];
            Vector2[] pointAttributes = new Vector2[data.Count * 2];


            // helpers
            Vector3 anchor, incoming, prev, dir, perpdir, cross;
            int vertIndex = 0, triIndex = 0;
            float dot = .0f;

            // position attr
            float distpoints = 0;
            float uvScale = 1f;
            // U grows by one per line width of length, so the line texture keeps its proportions.
            uvScale = 1f / (_meshLineWidth);

            // first point
            prev = data[0] - data[1];
            anchor = (data[0] + data[1]) * 0.5f;
            perpdir = new Vector3(prev.y, -prev.x, 0).normalized;
            cross = anchor + (perpdir * _meshLineWidth);
            // Finds where the offset edge of the first segment crosses the vertical through the
            // first point, giving a square cut start.
            vertices[0] = GetIntersect(Vector3.up, prev, data[0], cross);

            dir = new Vector3(data[0].x - vertices[0].x, data[0].y - vertices[0].y, 0);
            // The opposite vertex is this one mirrored through the data point, so both edges lie
            // the same distance from the line.
            vertices[1] = vertices[0] + dir * 2;

            pointAttributes[0] = new Vector2(0, 1);
            pointAttributes[1] = new Vector2(0, 0);


            // points in the middle 
            for (int i = 1; i < data.Count - 1; i++)
            {
                vertIndex = i * 2;
                triIndex = i * 2 * 3;

                // search intersection point
                incoming = data[i] - data[i - 1];

                prev = data[i] - data[i + 1];
                anchor = (data[i] + data[i + 1]) * 0.5f;
                perpdir = new Vector3(prev.y, -prev.x, 0);
                perpdir.Normalize();

                // Parallel segments have no single crossing point, so those fall back to a plain
                // perpendicular offset.
                dot = Vector2.Dot(incoming.normalized, prev.normalized);

                if (!Mathf.Approximately(Mathf.Abs(dot), 1f))
                {
                    cross = anchor + (perpdir * _meshLineWidth);

                    // Intersects the previous offset edge with the next offset edge, so corners
                    // are mitred without gaps.
                    vertices[vertIndex] = GetIntersect(incoming, prev, vertices[vertIndex - 2], cross);
                    dir = new Vector3(data[i].x - vertices[vertIndex].x, data[i].y - vertices[vertIndex].y, 0);
                    vertices[vertIndex + 1] = vertices[vertIndex] + dir * 2;
                }
                else
                {
                    vertices[vertIndex] = (Vector3)data[i] + (perpdir * _meshLineWidth);
                    vertices[vertIndex + 1] = (Vector3)data[i] - (perpdir * _meshLineWidth);
                }

                // add mesh 
                triangles[triIndex + 0] = vertIndex - 2;
                triangles[triIndex + 1] = vertIndex + 0;
                triangles[triIndex + 2] = vertIndex - 1;
                triangles[triIndex + 3] = vertIndex - 1;
                triangles[triIndex + 4] = vertIndex + 0;
                triangles[triIndex + 5] = vertIndex + 1;

                distpoints += Vector3.Distance(data[i], data[i - 1]) * uvScale;
                pointAttributes[vertIndex] = new Vector2(distpoints, 1);
                pointAttributes[vertIndex + 1] = new Vector2(distpoints, 0);
            }

            // Steps past the last loop index to the final point; with two points the loop is
            // skipped and this lands on indices 2 and 3.
            vertIndex += 2;
            triIndex += 6;

            // last point
            vertices[vertIndex] = GetIntersect(prev, Vector3.up, cross, data[data.Count - 1]);


            dir = new Vector3(data[data.Count - 1].x - vertices[vertIndex].x,
                data[data.Count - 1].y - vertices[vertIndex].y, 0);
            vertices[vertIndex + 1] = vertices[vertIndex] + dir * 2;

            distpoints += Vector3.Distance(data[data.Count - 1], data[data.Count - 2]) * uvScale;
            pointAttributes[vertIndex] = new Vector2(distpoints, 1);
            pointAttributes[vertIndex + 1] = new Vector2(distpoints, 0);

            // edge 
            triangles[triIndex + 0] = vertIndex - 2;
            triangles[triIndex + 1] = vertIndex + 0;
            triangles[triIndex + 2] = vertIndex - 1;
            triangles[triIndex + 3] = vertIndex - 1;
            triangles[triIndex + 4] = vertIndex + 0;
            triangles[triIndex + 5] = vertIndex + 1;

            //generate mesh
            if (_lineMesh != null)
                Destroy(_lineMesh);
            _lineMesh = new Mesh();
            _lineMesh.Clear();
            _lineMesh.vertices = vertices;
            _lineMesh.triangles = triangles;
            _lineMesh.uv = pointAttributes;
            // Assign to gameobject.
            _lineGameObject.GetComponent<MeshFilter>().sharedMesh = _lineMesh;
        }

        /// <summary>
        /// Offsets every point straight up and down by half the line width, so steep segments look
        /// thinner than flat ones.
        /// </summary>
        void   DrawSimpleLine()
        {
            // Convert to a line
            // links tussen elke punt met midden van andere punten

            // rekening houden met grootte schaal !! 
            // voor elk punt 2 vertice
            Vector3[] vertices = new Vector3[data.Count * 2];
            int[] triangles = new int[data.Count * 2 * 3];
            Vector2[] pointAttributes = new Vector2[data.Count * 2];
            // helpers
            
            int vertIndex = 0, triIndex = 0;

            // position attr

            // first point
            vertices[0] =  new Vector3(data[0].x, data[0].y +(_meshLineWidth * 0.5f));
            vertices[1] =  new Vector3(data[0].x, data[0].y -(_meshLineWidth * 0.5f));
            
            var distpoints = 0f;
            // At 1, U is raw distance in rect units and is not matched to the width.
            var uvScale = 1f;
            
            // remaining points
            for (int i = 1; i < data.Count; i++)
            {
                vertIndex = i * 2;
                triIndex = i * 2 * 3;
                
                vertices[vertIndex] =  new Vector3(data[i].x, data[i].y +(_meshLineWidth * 0.5f));
                vertices[vertIndex+1] =  new Vector3(data[i].x, data[i].y -(_meshLineWidth * 0.5f));
                
                // add mesh 
                triangles[triIndex + 0] = vertIndex - 2;
                triangles[triIndex + 1] = vertIndex + 0;
                triangles[triIndex + 2] = vertIndex - 1;
                triangles[triIndex + 3] = vertIndex - 1;
                triangles[triIndex + 4] = vertIndex + 0;
                triangles[triIndex + 5] = vertIndex + 1;

                distpoints += Vector3.Distance(data[i], data[i - 1]) * uvScale;
                pointAttributes[vertIndex] = new Vector2(distpoints, 1);
                pointAttributes[vertIndex + 1] = new Vector2(distpoints, 0);
            }
            
            //generate mesh
            if (_lineMesh != null)
                Destroy(_lineMesh);
            _lineMesh = new Mesh();
            _lineMesh.Clear();
            _lineMesh.vertices = vertices;
            _lineMesh.triangles = triangles;
            _lineMesh.uv = pointAttributes;
            // Assign to gameobject.
            _lineGameObject.GetComponent<MeshFilter>().sharedMesh = _lineMesh;
        }

        // src point inside (triangle) vertices
        Vector3 GetIntersect(Vector3 dir1, Vector3 dir2, Vector3 p1, Vector3 p2)
        {
            Vector3 c2 = p1 - p2;
            // Solves p1 + dir1 * t1 on the line through p2 along dir2 in the XY plane; parallel
            // directions divide by zero.
            float t1 = (c2.x * dir2.y - c2.y * dir2.x) / (dir1.y * dir2.x - dir1.x * dir2.y);
            return p1 + dir1 * t1;
        }

        /// <summary>
        /// Draws the points as quads.
        /// </summary>
        void DrawPointsQuadMesh()
        {
            // Create mesh variables
            Vector3[] vertices = new Vector3[data.Count * 4];
            int[] triangles = new int[data.Count * 2 * 3];
            Vector2[] pointAttributes = new Vector2[data.Count * 4];

            // Helper variables
            Vector2 p;

            // The size is a half-width, so each quad is twice the point size across.
            Vector2 leftUp = new Vector2(-_meshPointSize, _meshPointSize);
            Vector2 rightUp = new Vector2(_meshPointSize, _meshPointSize);
            Vector2 rightDown = new Vector2(_meshPointSize, -_meshPointSize);
            Vector2 leftDown = new Vector2(-_meshPointSize, -_meshPointSize);

            int vertIndex, triIndex;
            // For all points draw a quad.
            for (int i = 0; i < data.Count; i++)
            {
                // Calculate the starting index of the 4 vertices (Same as 4 vertices away from the last one.
                vertIndex = i * 4;
                // And the starting index of the first triangle's vertices;
                triIndex = i * 2 * 3;

                // Take the actual position of the vertex.
                p = data[i];
                vertices[vertIndex] = p + leftUp;
                vertices[vertIndex + 1] = p + rightUp;
                vertices[vertIndex + 2] = p + rightDown;
                vertices[vertIndex + 3] = p + leftDown;

                triangles[triIndex + 0] = vertIndex; //0 - 1 - 2
                triangles[triIndex + 1] = vertIndex + 1;
                triangles[triIndex + 2] = vertIndex + 2;

                triangles[triIndex + 3] = vertIndex; //0 - 2 - 3
                triangles[triIndex + 4] = vertIndex + 2;
                triangles[triIndex + 5] = vertIndex + 3;
                
                pointAttributes[vertIndex] = new Vector2(0, 1);
                pointAttributes[vertIndex + 1] = new Vector2(1, 1);
                pointAttributes[vertIndex + 2] = new Vector2(1, 0);
                pointAttributes[vertIndex + 3] = new Vector2(0, 0);
                

                // Built inside the loop, so a new mesh is made for every point; only the last one,
                // holding all points, is kept.
                if (_pointsMesh != null)
                    Destroy(_pointsMesh);
                _pointsMesh = new Mesh();
                _pointsMesh.Clear();
                _pointsMesh.vertices = vertices;
                _pointsMesh.triangles = triangles;
                _pointsMesh.uv = pointAttributes;

                _pointGameObject.GetComponent<MeshFilter>().sharedMesh = _pointsMesh;
            }
        }

        /// <summary>
        /// Draws the points as circle.
        /// </summary>
        void DrawPointsCircleMesh()
        {
            // The vertices.
            Vector3[] vertices = new Vector3[data.Count * 8];
            // The connection-triangles, 6 triangles per graphic element:
            int[] triangles = new int[data.Count * 6 * 3];
            // THe attributes
            Vector2[] pointAttributes = new Vector2[data.Count * 8];

            // The circle's "coordinates" on the unit circle.
            Vector2 circleMaxTop = new Vector2(0, _meshPointSize);
            // 0.70711 is about 1/√2, placing the diagonal vertices on the circle.
            Vector2 cirlceMaxTopRight = new Vector2(0.70711f * _meshPointSize, 0.70711f * _meshPointSize);
            Vector2 circleMaxRight = new Vector2(_meshPointSize, 0);
            Vector2 circleMaxDownRight = new Vector2(0.70711f * _meshPointSize, -0.70711f * _meshPointSize);
            Vector2 circleMaxDown = new Vector2(0, -1 * _meshPointSize);
            Vector2 circleMaxDownLeft = new Vector2(-0.70711f * _meshPointSize, -0.70711f * _meshPointSize);
            Vector2 circleMaxLeft = new Vector2(-1 * _meshPointSize, 0);
            Vector2 circleMaxTopLeft = new Vector2(-0.70711f * _meshPointSize, 0.70711f * _meshPointSize);

            // Helpers
            Vector2 p;

            int vertIndex, triIndex;
            // For all points
            for (int i = 0; i < data.Count; i++)
            {
                // Calculate indexes
                vertIndex = i * 8;
                triIndex = i * 6 * 3;

                // Save the "current point"
                p = data[i];
                vertices[vertIndex + 0] = p + circleMaxTop;
                vertices[vertIndex + 1] = p + cirlceMaxTopRight;
                vertices[vertIndex + 2] = p + circleMaxRight;
                vertices[vertIndex + 3] = p + circleMaxDownRight;
                vertices[vertIndex + 4] = p + circleMaxDown;
                vertices[vertIndex + 5] = p + circleMaxDownLeft;
                vertices[vertIndex + 6] = p + circleMaxLeft;
                vertices[vertIndex + 7] = p + circleMaxTopLeft;

                // Six triangles fan across the octagon, joining opposite vertex pairs from top to
                // bottom.
                triangles[triIndex + 0] = vertIndex + 0;
                triangles[triIndex + 1] = vertIndex + 1;
                triangles[triIndex + 2] = vertIndex + 7;

                triangles[triIndex + 3] = vertIndex + 1;
                triangles[triIndex + 4] = vertIndex + 2;
                triangles[triIndex + 5] = vertIndex + 7;

                triangles[triIndex + 6] = vertIndex + 2;
                triangles[triIndex + 7] = vertIndex + 6;
                triangles[triIndex + 8] = vertIndex + 7;

                triangles[triIndex + 9] = vertIndex + 2;
                triangles[triIndex + 10] = vertIndex + 3;
                triangles[triIndex + 11] = vertIndex + 6;

                triangles[triIndex + 12] = vertIndex + 3;
                triangles[triIndex + 13] = vertIndex + 5;
                triangles[triIndex + 14] = vertIndex + 6;

                triangles[triIndex + 15] = vertIndex + 3;
                triangles[triIndex + 16] = vertIndex + 4;
                triangles[triIndex + 17] = vertIndex + 5;

                pointAttributes[vertIndex] = new Vector2(0.5f, 1);
                // UVs map the octagon onto the unit square: 0.5 ± 0.35355 for the diagonal
                // vertices.
                pointAttributes[vertIndex + 1] = new Vector2(0.853555f, 0.853555f);
                pointAttributes[vertIndex + 2] = new Vector2(1f, 0.5f);
                pointAttributes[vertIndex + 3] = new Vector2(0.853555f, 0.14645f);
                pointAttributes[vertIndex + 4] = new Vector2(0.5f, 0);
                pointAttributes[vertIndex + 5] = new Vector2(0.14645f, 0.14645f);
                pointAttributes[vertIndex + 6] = new Vector2(0, 0.5f);
                pointAttributes[vertIndex + 7] = new Vector2(0.14645f, 0.853555f);
            }

            // Create a new mesh and override the gameobject's mesh.
            if (_pointsMesh != null)
                Destroy(_pointsMesh);
            _pointsMesh = new Mesh();
            _pointsMesh.Clear();
            _pointsMesh.vertices = vertices;
            _pointsMesh.triangles = triangles;
            _pointsMesh.uv = pointAttributes;
            _pointGameObject.GetComponent<MeshFilter>().sharedMesh = _pointsMesh;
        }


        /// <summary>
        /// FixedWidth mitres the joins so thickness follows the line; FixedPointHeight offsets only
        /// vertically.
        /// </summary>
        public enum LineType
        {
            FixedWidth,
            FixedPointHeight
        };
    }
}
