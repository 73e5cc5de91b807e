/*
 * Serializes a Unity transform's local position, rotation and scale into a compact byte packet,
 * and reads it back. A TransformData holds the three values plus a set of content flags. GetBytes
 * writes one id byte for the flags, then 12 bytes for each flagged part; the byte-array
 * constructor reads the same layout and takes unflagged parts from a fallback. An instance built
 * from a Transform remembers it, so GetUpdated can build a delta of only the changed parts and
 * refresh its own snapshot. ApplyTo writes only the flagged parts back to a transform.
 */
using System;
using UnityEngine;
using BelvoTo.Serialization.Transformation;
using BelvoTo.UnityEnumFlags.EnumExtenstions;
using BelvoTo.UnityReferences;

namespace BelvoTo.Serialization.Transformation {
    public static class TransformSerialization {
        public static byte[] ToBytes(this TransformData data) => data.GetBytes();

        /// <summary>
        /// Always serializes all three parts, because the Transform constructor flags position,
        /// rotation and scale.
        /// </summary>
        public static byte[] ToBytes(this Transform transform) =>
            new TransformData(transform).ToBytes();

        public static void Apply(this TransformData data, Transform toTransform) =>
            data.ApplyTo(toTransform);

        public static void Apply(this Transform transform, TransformData data) =>
            data.ApplyTo(transform);
    }

    /// <summary>
    /// Flags in _type decide which values are written by GetBytes and applied by ApplyTo; the
    /// stored values are kept either way.
    /// </summary>
    public class TransformData {
        [Flags]
        private enum Content : int {
            None = 0,
            Position = 2,
            Rotation = 4,
            Scale = 8
        }

        /// <summary>
        /// On the wire the flags are encoded as a sum of decimal digits, with position as the ones
        /// digit, rotation as the tens and scale as the hundreds, so every combination is a
        /// distinct byte.
        /// </summary>
        private const byte None = 0;
        private const byte Pos = 1;
        private const byte Rot = 10;
        private const byte Sca = 100;
        private const byte PosRot = 11;
        private const byte PosSca = 101;
        private const byte RotSca = 110;
        private const byte PosRotSca = 111;

        /// <summary>
        /// Set only by the public Transform constructor, and carried over by CreateCopy. Instances
        /// read from bytes, made by GetUpdated, or built from content flags have none, so Update
        /// and GetUpdated throw on them.
        /// </summary>
        private readonly Transform _refTransform;
        private Content _type;

        public Vector3 LocalPosition { get; private set; }
        public Vector3 LocalScale { get; private set; }
        public Quaternion LocalRotation { get; private set; }

        #region Construction

        public TransformData(Transform reference) :
            this(reference.localPosition, reference.localRotation, reference.localScale) {
            _refTransform = reference;
        }

        /// <summary>
        /// Fills the defaults of zero position, identity rotation and unit scale. These become the
        /// fallback values when bytes are read without a fallback, and the unchanged parts of a
        /// GetUpdated delta.
        /// </summary>
        private TransformData(Content type) {
            _type = type;

            LocalPosition = UnityReferences.Vector3References.Zero;
            LocalRotation = UnityReferences.QuaternionReferences.Identity;
            LocalScale = UnityReferences.Vector3References.One;
        }

        /// <summary>
        /// Reads the layout produced by GetBytes. An empty array fails on the first read, and an
        /// unknown id byte throws from IdToContent.
        /// </summary>
        public TransformData(byte[] fromBytes, TransformData fallback = null) {

            var index = 0;
            // The id byte comes first and decides which of the following 12-byte blocks are
            // present and in what order.
            _type = IdToContent(fromBytes[index++]);

            if (fallback == null) {
                fallback = new TransformData(Content.None);
            }

            if (_type.IsFlagSet(Content.Position)) {
                // index is passed by ref so the position, rotation and scale reads share one
                // cursor, and each block starts where the last one ended.
                LocalPosition = VectorSerialization.FromBytes(fromBytes, ref index);
            }
            else {
                LocalPosition = fallback.LocalPosition;
            }

            if (_type.IsFlagSet(Content.Rotation)) {
                LocalRotation = QuaternionSerialization.FromBytes(fromBytes, ref index);
            }
            else {
                LocalRotation = fallback.LocalRotation;
            }


            if (_type.IsFlagSet(Content.Scale)) {
                // Scale is the last block, so the cursor is passed by value.
                LocalScale = VectorSerialization.FromBytes(fromBytes, index);
            }
            else {
                LocalScale = fallback.LocalScale;
            }
        }
        #endregion

        #region Methods
        public byte[] GetBytes() {
            var bytes = new System.Collections.Generic.List<byte>();

            // Parts are appended in the same fixed order the byte constructor reads them:
            // position, rotation, scale.
            bytes.Add(ContentToByteId(_type));

            if (_type.IsFlagSet(Content.Position)) {
                bytes.AddRange(LocalPosition.ToBytes());
            }

            if (_type.IsFlagSet(Content.Rotation)) {
                bytes.AddRange(LocalRotation.ToBytes());
            }

            if (_type.IsFlagSet(Content.Scale)) {
                bytes.AddRange(LocalScale.ToBytes());
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Refreshes the snapshot from the referenced transform without changing the content flags.
        /// </summary>
        public void Update() {
            if (_refTransform == null) {
                throw new ArgumentNullException(nameof(_refTransform));
            }

            LocalPosition = _refTransform.localPosition;
            LocalRotation = _refTransform.localRotation;
            LocalScale = _refTransform.localScale;
        }
        /// <summary>
        /// Returns a delta flagged with only the parts that changed since the last snapshot, or
        /// null when nothing changed. If a delta is returned, the snapshot is refreshed, so the
        /// next call compares against the new values.
        /// </summary>
        public TransformData GetUpdated() {
            if (_refTransform == null) {
                throw new ArgumentNullException(nameof(_refTransform));
            }

            var updated = new TransformData(Content.None);

            // These compare and copy local position, rotation and scale.
            // Vector3 and Quaternion equality in Unity is approximate, so very small movements
            // count as unchanged.
            if (_refTransform.localPosition != LocalPosition) {
                updated._type |= Content.Position;
                updated.LocalPosition = _refTransform.localPosition;
            }

            if (_refTransform.localRotation != LocalRotation) {
                updated._type |= Content.Rotation;
                updated.LocalRotation = _refTransform.localRotation;
            }

            if (_refTransform.localScale != LocalScale) {
                updated._type |= Content.Scale;
                updated.LocalScale = _refTransform.localScale;
            }

            //If nothing updated
            if (updated._type == Content.None)
                return null;

            // Refreshing only after the comparisons keeps the checks above against the previous
            // snapshot.
            Update();
            return updated;
        }

        /// <summary>
        /// Parts that are not flagged leave the target untouched, so a GetUpdated delta changes
        /// only what moved.
        /// </summary>
        public void ApplyTo(Transform toTransform) {
            if (this._type.IsFlagSet(Content.Position)) {
                toTransform.localPosition = LocalPosition;
            }

            if (this._type.IsFlagSet(Content.Rotation)) {
                toTransform.localRotation = LocalRotation;
            }

            if (this._type.IsFlagSet(Content.Scale)) {
                toTransform.localScale = LocalScale;
            }
        }

        /// <summary>
        /// Exposes the id byte that GetBytes would write first, which can be passed to
        /// GetPackageSize to know how many bytes the packet takes.
        /// </summary>
        public static byte GetContentId(TransformData forData) => ContentToByteId(forData._type);
        #endregion

        #region Util
        /// <summary>
        /// Accepts only the eight sums of 1, 10 and 100. Any other byte, such as 2 or 12, throws.
        /// </summary>
        private static Content IdToContent(byte byteId) {
            switch (byteId) {
                case TransformData.None:
                    return Content.None;
                case Pos:
                    return Content.Position;
                case Rot:
                    return Content.Rotation;
                case Sca:
                    return Content.Scale;

                case PosRot:
                    return Content.Position.SetFlags(Content.Rotation);
                case PosSca:
                    return Content.Position.SetFlags(Content.Scale);
                case RotSca:
                    return Content.Rotation.SetFlags(Content.Scale);
                case PosRotSca:
                    return Content.Position.SetFlags(Content.Rotation.SetFlags(Content.Scale));
                default:
                    throw new ArgumentOutOfRangeException(nameof(byteId));
            }
        }

        /// <summary>
        /// Example: position and scale flagged gives 1 + 100 = 101, which IdToContent maps back
        /// through PosSca.
        /// </summary>
        private static byte ContentToByteId(Content content) {
            if (content == Content.None)
                return None;

            byte id = 0;
            if (content.IsFlagSet(Content.Position)) {
                id += Pos;
            }

            if (content.IsFlagSet(Content.Rotation)) {
                id += Rot;
            }

            if (content.IsFlagSet(Content.Scale)) {
                id += Sca;
            }
            return id;
        }
        
        public static int GetPackageSize(int contentId) => GetPackageSize((byte) contentId);
        /// <summary>
        /// Packet length is one id byte plus 12 per flagged part. For example, id 11 gives 1 + 12 +
        /// 12 = 25 bytes, id 111 gives 37, and id 0 gives 1. Rotation uses the vector size because
        /// it is written as a Vector3 of Euler angles.
        /// </summary>
        public static int GetPackageSize(byte contentId) {
            var content = IdToContent(contentId);

            //Count the total amount of bytes
            var amountBytes = 1;
            if (content.IsFlagSet(Content.Position))
                amountBytes += VectorSerialization.Size;
            if (content.IsFlagSet(Content.Rotation))
                amountBytes += VectorSerialization.Size;
            if (content.IsFlagSet(Content.Scale))
                amountBytes += VectorSerialization.Size;

            return amountBytes;
        }

        /// <summary>
        /// With a reference, the copy keeps that transform and gets all-content flags from the
        /// Transform constructor, whatever this instance's flags are. Without one, the copy keeps
        /// this instance's flags. Either way, the values below are overwritten with this instance's
        /// values.
        /// </summary>
        public TransformData CreateCopy() {
            TransformData copy;

            //If TransformData is created by a Transform component
            if (_refTransform != null) {
                copy = new TransformData(_refTransform);
            }
            else {
                copy = new TransformData(this._type);
            }

            copy.LocalPosition = this.LocalPosition;
            copy.LocalRotation = this.LocalRotation;
            copy.LocalScale = this.LocalScale;

            return copy;
        }


        #endregion

        #region Special Constructor
        
        /// <summary>
        /// Creates the TransformData class with all content, at once.
        /// </summary>
        private TransformData(Vector3 pos, Quaternion rot, Vector3 sca) {
            // Position, rotation and scale are all flagged, so instances built this way serialize
            // and apply every part.
            _type = Content.Position.SetFlags(Content.Rotation.SetFlags(Content.Scale));

            LocalPosition = pos;
            LocalRotation = rot;
            LocalScale = sca;

        }
        #endregion
    }

    public static class VectorSerialization {
        /// <summary>
        /// Three floats of x, y and z, written and read in that order.
        /// </summary>
        public const int Size = 12;

        public static byte[] ToBytes(this Vector3 vector) =>
            Utilities.Serialization.ByteArrayUtility.Combine(
                Utilities.Serialization.Float.ToBytes(vector.x),
                Utilities.Serialization.Float.ToBytes(vector.y),
                Utilities.Serialization.Float.ToBytes(vector.z)
            );

        public static Vector3 FromBytes(byte[] vectorData, int fromIndex = 0) => FromBytes(vectorData, ref fromIndex);
        public static Vector3 FromBytes(byte[] vectorData, ref int fromIndex) {
            if (vectorData == null) {
                throw new ArgumentNullException(nameof(vectorData));
            }

            // Besides the total length, at least 12 bytes must remain after fromIndex, so a short
            // tail throws before any float is read.
            if (vectorData.Length < Size) {
                throw new ArgumentOutOfRangeException(nameof(vectorData));
            }

            if (vectorData.Length - fromIndex < Size) {
                throw new IndexOutOfRangeException(nameof(fromIndex));
            }

            var x = Utilities.Serialization.Float.FromBytes(vectorData, ref fromIndex);
            var y = Utilities.Serialization.Float.FromBytes(vectorData, ref fromIndex);
            var z = Utilities.Serialization.Float.FromBytes(vectorData, ref fromIndex);

            return new Vector3(x,y,z);
        }
    }

    public static class QuaternionSerialization {
        public const int ByteSize = 12;

        /// <summary>
        /// Rotation is stored as eulerAngles in degrees, and FromBytes rebuilds it with
        /// Quaternion.Euler, so the packet carries the same 12 bytes as a vector.
        /// </summary>
        public static byte[] ToBytes(this Quaternion quaternion) =>
            VectorSerialization.ToBytes(quaternion.eulerAngles);

        public static Quaternion FromBytes(byte[] vectorData, int fromIndex = 0) => FromBytes(vectorData, ref fromIndex);
        public static Quaternion FromBytes(byte[] vectorData, ref int fromIndex) {
            var euler = VectorSerialization.FromBytes(vectorData, ref fromIndex);

            return Quaternion.Euler(euler);
        }
    }
}
