using System;
using UnityEngine;

namespace VRMeetingRoom.AnimationSystem
{
    /// <summary>
    /// Cross-section profile that AnimationPathRenderer extrudes along a path: vertices with
    /// normals and a U coordinate, and LineIndices holding one vertex pair per edge.
    /// </summary>
    [CreateAssetMenu(fileName = "Mesh2D", menuName = "ScriptableObjects/Mesh2D")]
    public class Mesh2D : ScriptableObject
    {
        [Serializable]
        public class Vertex
        {
            public Vector2 Point;
            public Vector2 Normal;
            public float U;
        }

        public Vertex[] Vertices;
        public int[] LineIndices;

        public int VertexCount => Vertices.Length;
        public int LineCount => LineIndices.Length;

        /// <summary>
        /// The length of all edges together, so V can grow at the same rate as U along the path.
        /// </summary>
        public float CalculateUspan()
        {
            float distance = 0f;
            for (int i = 0; i < LineCount; i += 2)
            {
                distance += Vector2.Distance(Vertices[LineIndices[i]].Point, Vertices[LineIndices[i + 1]].Point);
            }
            return distance;
        }
    }
}
