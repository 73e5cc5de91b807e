/*
 * Surrogates let BinaryFormatter write and read Unity's Vector3 and Bounds through named fields.
 * On write each stores its parts under fixed names, and on read it builds and returns a new value
 * from those names. The Bounds surrogate stores two Vector3 values as objects and reads them back
 * as Vector3.
 */
using System.Runtime.Serialization;
using UnityEngine;

namespace BelvoTo.Utilities.Serialization
{
    /// <summary>
    /// Lets BinaryFormatter write and read Vector3 as its x, y and z.
    /// </summary>
    public class Vector3SerializationSurrogate : ISerializationSurrogate
    {
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            Vector3 vector = (Vector3)obj;
            info.AddValue("x", vector.x);
            info.AddValue("y", vector.y);
            info.AddValue("z", vector.z);
        }

        /// <summary>
        /// A new boxed Vector3 is returned, and obj is not filled in.
        /// </summary>
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            return new Vector3(info.GetSingle("x"), info.GetSingle("y"), info.GetSingle("z"));
        }
    }

    /// <summary>
    /// Lets BinaryFormatter write and read Bounds as its center and extents.
    /// </summary>
    public class BoundsSerializationSurrogate : ISerializationSurrogate
    {
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            Bounds bounds = (Bounds)obj;
            info.AddValue("center", bounds.center);
            info.AddValue("extents", bounds.extents);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // The Bounds constructor takes a size, so the stored extents are doubled: extents (1,
            // 2, 3) give size (2, 4, 6), and that size yields the same extents again.
            return new Bounds((Vector3)info.GetValue("center", typeof(Vector3)), (Vector3)info.GetValue("extents", typeof(Vector3)) * 2);
        }
    }
}
