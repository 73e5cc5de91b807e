/*
 * Represents one sample along a path as a position, a rotation and a flag that marks a break from
 * the previous sample, with conversions between the point's local frame and world space. A point
 * serializes as its position, its rotation and one flag byte. The list form concatenates these,
 * and the list reader slices fixed Size-byte records from a start index.
 */
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.Utilities.Serialization;
using BelvoTo.Serialization.Transformation;

namespace BelvoTo.DrawingSystem
{
    public class OrientedPoint
    {
        public const int Size = 25;
        public Vector3 Position { get; private set; }
        public Quaternion Rotation { get; private set; }

        /// <summary>
        /// If true then this oriented point should be connected to its previous one. Otherwise a hole in the shape must be created.
        /// </summary>
        public bool ConnectToPrevious { get; private set; }

        public void Set(Quaternion rotation)
        {
            Rotation = rotation;
        }

        public void Set(Vector3 position)
        {
            Position = position;
        }

        public void Set(bool connectToPrevious)
        {
            ConnectToPrevious = connectToPrevious;
        }

        public OrientedPoint(Vector3 position, Quaternion rotation, bool connectToPrevious = true)
        {
            Position = position;
            Rotation = rotation;
            ConnectToPrevious = connectToPrevious;
        }

        /// <summary>
        /// Rotates and then translates, and WorldToLocal undoes both, so
        /// WorldToLocal(LocalToWorld(p)) returns p up to float error.
        /// </summary>
        public Vector3 LocalToWorld(Vector3 point)
        {
            return Position + Rotation * point;
        }

        public Vector3 WorldToLocal(Vector3 point)
        {
            return Quaternion.Inverse(Rotation) * (point - Position);
        }

        /// <summary>
        /// Directions ignore Position and are only rotated.
        /// </summary>
        public Vector3 LocalToWorldDirection(Vector3 dir)
        {
            return Rotation * dir;
        }

        public byte[] ToBytes()
        {
            return ByteArrayUtility.Combine(
                VectorSerialization.ToBytes(Position), 
                QuaternionSerialization.ToBytes(Rotation),
                new [] { (byte)(ConnectToPrevious ? 1: 0) });
        }

        /// <summary>
        /// Points are written back to back with no count prefix, and the reader infers the count
        /// from the byte length.
        /// </summary>
        public static byte[] ToBytes(List<OrientedPoint> points)
        {
            byte[][] pointBytes = new byte[points.Count][];
            for (int i = 0; i < points.Count; i++)
            {
                pointBytes[i] = points[i].ToBytes();
            }
            return ByteArrayUtility.Combine(pointBytes);
        }

        public static OrientedPoint FromBytes(byte[] bytes)
        {
            int marker = 0;
            var vec = VectorSerialization.FromBytes(bytes, ref marker);
            var quaternion = QuaternionSerialization.FromBytes(bytes, ref marker);
            // Any byte other than exactly 1 reads as false.
            var connectToPrevious = bytes[marker] == 1;
            return new OrientedPoint(vec, quaternion, connectToPrevious);
        }

        public static List<OrientedPoint> FromBytes(byte[] bytes, int fromIndex)
        {
            var list = new List<OrientedPoint>();
            // Stops once fewer than Size bytes remain, so a trailing partial record is ignored: 60
            // bytes read from index 0 yield records at 0 and 25, and the last 10 bytes are
            // skipped.
            for (; fromIndex <= bytes.Length - Size; fromIndex += Size)
            {
                var pointBytes = new byte[Size];
                System.Buffer.BlockCopy(bytes, fromIndex, pointBytes, 0, Size);
                list.Add(FromBytes(pointBytes));
            }
            return list;
        }
    }
}
