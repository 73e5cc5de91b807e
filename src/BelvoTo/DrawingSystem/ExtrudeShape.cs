/*
 * Builds and serializes a 2D profile made of vertex positions, a normal and a U texture coordinate
 * per vertex, and index pairs in Lines that join vertices into edges. GetShape picks a builder by
 * DrawShapeType. The builders produce either a flat strip, one or two sided, or a closed polygon
 * whose side count grows with diameter. ToBytes writes each array as a count followed by its
 * elements, then Thickness and Type. The byte constructor reads them back in exactly that order,
 * so the two must change together.
 */
using System;
using UnityEngine;
using BelvoTo.Utilities.Serialization;
using BelvoTo.Serialization.Transformation;

namespace BelvoTo.DrawingSystem
{
    /// <summary>
    /// Holds the verts that describes the "rim" of a shape as a 2D vert, not as one 3D vert.
    /// </summary>
    public struct ExtrudeShape
    {
        /// <summary>
        /// Profile vertex positions. In every built shape, Normals and UCoord hold one entry per
        /// vertex at the same index.
        /// </summary>
        public readonly Vector3[] Verts;
        public readonly Vector3[] Normals;
        public readonly float[] UCoord;
        /// <summary>
        /// Vertex index pairs, where each consecutive two entries form one edge of the profile, so
        /// built shapes always have an even length.
        /// </summary>
        public readonly int[] Lines;
        /// <summary>
        /// Holds the strip width for both line types and the diameter for Pipe, as passed to
        /// GetShape.
        /// </summary>
        public readonly float Thickness;
        public readonly DrawShapeType Type;

        public ExtrudeShape(Vector3[] verts, int[] lines, Vector3[] normals, float[] uCoord, float thickness, DrawShapeType type)
        {
            Verts = verts;
            Lines = lines;
            Normals = normals;
            UCoord = uCoord;
            Thickness = thickness;
            Type = type;
        }

        public override string ToString()
        {
            // Thickness is printed with three decimals, and Verts and Normals must be non-null or
            // the Length reads throw.
            return "Type: " + Type + " Verts: " + Verts.Length + " Normals: " + Normals.Length + " Thickness: " + Thickness.ToString("F3");
        }

        /// <summary>
        /// Thickness is used as the strip width for both line types and as the diameter for Pipe,
        /// and any other enum value throws.
        /// </summary>
        public static ExtrudeShape GetShape(DrawShapeType type, float thickness)
        {
            switch (type)
            {
                case DrawShapeType.Pipe:
                    return GetPipeShape(thickness);
                case DrawShapeType.LineOneSided:
                    return GetLineShape(cullBackFaces: true, thickness);
                case DrawShapeType.LineTwoSided:
                    return GetLineShape(cullBackFaces: false, thickness);
                default:
                    throw new ArgumentOutOfRangeException("No such shape has defined get function: " + type);
            }
        }

        private static ExtrudeShape GetLineShape(bool cullBackFaces, float width)
        {
            Vector3[] verts, normals;
            float[] uCoords;
            int[] lines;

            // With width 0.2, left is (0.1, 0, 0) and right is (-0.1, 0, 0), so the strip is
            // centred on the origin along x.
            Vector3 left = Vector3.right * width * 0.5f;
            Vector3 right = -left;
            // The y offset is set after the negation, so both ends sit 0.0005 above y = 0 instead
            // of right getting -0.0005.
            left.y = 0.0005f;
            right.y = 0.0005f;

            // One-sided case: a single upward-facing edge from left to right, with U running 0 to
            // 1 along it.
            if (cullBackFaces)
            {
                verts = new[]
                {
                    left, right
                };
                normals = new[]
                {
                    Vector3.up, Vector3.up
                };
                lines = new[]
                {
                    0, 1,
                };
                uCoords = new[]
{
                    0f, 1f
                };
            }
            else
            {

                // Two-sided case: the same edge is repeated in reverse vertex order with downward
                // normals, giving a separate back face whose U runs 0 to 1 along its own
                // direction.
                verts = new[]
                {
                    left, right,
                    right, left

                };
                normals = new[]
                {
                    Vector3.up, Vector3.up,
                    Vector3.down, Vector3.down
                };
                lines = new[]
                {
                    0,1,
                    2,3
                };
                uCoords = new[]
{
                    0f, 1f,
                    0f, 1f
                };
            }

            // Type is derived from the flag, so it matches the case GetShape was called with.
            return new ExtrudeShape(verts, lines, normals, uCoords, width, cullBackFaces ? DrawShapeType.LineOneSided : DrawShapeType.LineTwoSided);
        }

        private static ExtrudeShape GetPipeShape(float pipeDiameter)
        {
            float pipeCircumference = pipeDiameter * Mathf.PI;
            float pipeRadius = pipeDiameter * 0.5f;
            // Gives roughly one side per unit of circumference, with a minimum of six. Diameter 3
            // gives circumference 9.42, so (int)9.42 + 1 = 10 sides, while diameter 0.5 gives 2,
            // which is raised to 6.
            int resolution = (int)(pipeCircumference * 1.0f) + 1; //Number of sides we use to describe it.
            resolution = Mathf.Max(resolution, 6);   //Apparantely 5-having isn't working nicely, we go for a simple hexagon as our minimum
            Vector3[] shapeVerts = new Vector3[resolution];
            Vector3[] shapeNormals = new Vector3[resolution];
            float[] uCoords = new float[resolution];
            shapeNormals[0] = Vector3.right;
            shapeVerts[0] = Vector3.right * pipeRadius;
            // Two indices per side: slot 0 is set to vertex 0 below and the loop fills pairs after
            // it. The final slot keeps its default 0, so the edges run 0-1, 1-2, ..., (n-1)-0 and
            // close the ring.
            int[] shapeLines = new int[resolution * 2];

            uCoords[0] = 0;
            shapeLines[0] = 0;

            int lineInd = 1; //+1 for the first one, so we start at 1 here
            for (int side = 1; side < resolution; side++)
            {
                shapeLines[lineInd] = side;
                shapeLines[lineInd + 1] = side;
                lineInd += 2;

                //Map positions etc
                float coef = side / (float)resolution;
                uCoords[side] = coef;
                float rad = coef * 2 * Mathf.PI;
                shapeNormals[side] = new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0);
                shapeVerts[side] = shapeNormals[side] * pipeRadius;
            }

            return new ExtrudeShape(shapeVerts, shapeLines, shapeNormals, uCoords, pipeDiameter, DrawShapeType.Pipe);
        }

        /// <summary>
        /// Each array carries its own count, so arrays of different lengths still round-trip, and
        /// Type is stored as its underlying int.
        /// </summary>
        public byte[] ToBytes() 
        {
            var bytes = Integer.ToBytes(Verts.Length);
            foreach (var vert in Verts)
            {
                bytes = ByteArrayUtility.AppendBytes(bytes, VectorSerialization.ToBytes(vert));
            }

            bytes = ByteArrayUtility.AppendBytes(bytes, Integer.ToBytes(Normals.Length));
            foreach (var normal in Normals)
            {
                bytes = ByteArrayUtility.AppendBytes(bytes, VectorSerialization.ToBytes(normal));
            }

            bytes = ByteArrayUtility.AppendBytes(bytes, Integer.ToBytes(UCoord.Length));
            foreach (var uCoord in UCoord)
            {
                bytes = ByteArrayUtility.AppendBytes(bytes, Float.ToBytes(uCoord));
            }

            bytes = ByteArrayUtility.AppendBytes(bytes, Integer.ToBytes(Lines.Length));
            foreach (var line in Lines)
            {
                bytes = ByteArrayUtility.AppendBytes(bytes, Integer.ToBytes(line));
            }

            bytes = ByteArrayUtility.AppendBytes(bytes, Float.ToBytes(Thickness));
            bytes = ByteArrayUtility.AppendBytes(bytes, Integer.ToBytes((int) Type));
            return bytes;
        }

        /// <summary>
        /// Create a new ExtrudeShape from bytes serialization
        /// </summary>
        public static ExtrudeShape FromBytes(byte[] bytes)
        {
            return new ExtrudeShape(bytes);
        }

        /// <summary>
        /// Reads a count and, before any array is allocated, rejects it unless the bytes after the
        /// count could hold that many elements of elementSize. For example, 100 bytes with marker
        /// at 4 and 12-byte elements allow at most 96 / 12 = 8, so a count of 9 or any negative
        /// count throws ArgumentException.
        /// </summary>
        private static int ReadLength(byte[] bytes, ref int marker, int elementSize)
        {
            var length = Integer.FromBytes(bytes, ref marker);
            if (length < 0 || length > (bytes.Length - marker) / elementSize)
                throw new ArgumentException("Serialized array length out of range: " + length);
            return length;
        }

        /// <summary>
        /// Advances one shared marker through every section, and the vector sections are checked
        /// against three floats per element.
        /// </summary>
        public ExtrudeShape(byte[] bytes)
        {
            var marker = 0;
            var length = ReadLength(bytes, ref marker, 3 * sizeof(float));
            Verts = new Vector3[length];
            for (var i = 0; i < Verts.Length; i++)
            {
                Verts[i] = VectorSerialization.FromBytes(bytes, ref marker);
            }

            length = ReadLength(bytes, ref marker, 3 * sizeof(float));
            Normals = new Vector3[length];
            for (var i = 0; i < Normals.Length; i++)
            {
                Normals[i] = VectorSerialization.FromBytes(bytes, ref marker);
            }

            length = ReadLength(bytes, ref marker, sizeof(float));
            UCoord = new float[length];
            for (var i = 0; i < UCoord.Length; i++)
            {
                UCoord[i] = Float.FromBytes(bytes, ref marker);
            }

            length = ReadLength(bytes, ref marker, sizeof(int));
            Lines = new int[length];
            for (var i = 0; i < Lines.Length; i++)
            {
                Lines[i] = Integer.FromBytes(bytes, ref marker);
            }

            Thickness = Float.FromBytes(bytes, ref marker);
            Type = (DrawShapeType) Integer.FromBytes(bytes, marker);
        }
    }
}
