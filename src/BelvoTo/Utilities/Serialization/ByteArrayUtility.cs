/*
 * Converts between byte arrays and 32-bit values for hand-built binary data. Combine joins arrays
 * end to end, while Integer and Float write and read fixed four-byte little-endian values. The
 * ref-index readers move the index past what they read, so several values can be read in a row
 * from one buffer.
 */
using System;
using System.Buffers.Binary;

namespace BelvoTo.Utilities.Serialization
{
    public static class ByteArrayUtility
    {
        /// <summary>
        /// Two passes: the first sums the lengths so the result is allocated once, and the second
        /// copies each array at the running offset. For arrays of 2 and 3 bytes, the second lands
        /// at offset 2 in a 5-byte result, and no arrays gives an empty array.
        /// </summary>
        public static byte[] Combine(params byte[][] arrays)
        {
            int length = 0;
            foreach (var array in arrays)
            {
                length += array.Length;
            }
            var result = new byte[length];
            int offset = 0;
            foreach (var array in arrays)
            {
                Buffer.BlockCopy(array, 0, result, offset, array.Length);
                offset += array.Length;
            }
            return result;
        }

        public static byte[] AppendBytes(byte[] bytes, byte[] toAppend)
        {
            return Combine(bytes, toAppend);
        }
    }

    /// <summary>
    /// Four bytes, little-endian, as BinaryFormatter writes its counts (the gateway in
    /// SerializationExtension reads those with FromBytes). FromBytes advances the index by 4.
    /// </summary>
    public static class Integer
    {
        /// <summary>
        /// The bytes are little-endian on every machine, whatever the CPU's own byte order.
        /// </summary>
        public static byte[] ToBytes(int value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            return bytes;
        }

        /// <summary>
        /// The index is taken by value, so the caller's index does not move.
        /// </summary>
        public static int FromBytes(byte[] bytes, int index)
        {
            return FromBytes(bytes, ref index);
        }

        public static int FromBytes(byte[] bytes, ref int index)
        {
            // AsSpan throws when fewer than four bytes remain after index.
            int value = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(index, 4));
            index += 4;
            return value;
        }
    }

    /// <summary>
    /// Four bytes, IEEE single, little-endian like Integer.
    /// </summary>
    public static class Float
    {
        public static byte[] ToBytes(float value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteSingleLittleEndian(bytes, value);
            return bytes;
        }

        public static float FromBytes(byte[] bytes, ref int index)
        {
            float value = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(index, 4));
            index += 4;
            return value;
        }
    }
}
