/*
 * Wraps BinaryFormatter deserialization behind a caller-supplied gateway. Deserialize first has
 * the gateway check the byte array's leading structure against allow-lists of namespaces, classes
 * and field names. It then deserializes with a binder from the same gateway and a shared surrogate
 * selector for Vector3, Quaternion and Bounds. A subclass of IBinaryFormatterGateway supplies only
 * the three lists; VerifyBytes, the binder and the combined name list are all built from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using BelvoTo.Utilities.Serialization;

namespace Utilities.Serialization
{
    public static class SerializationExtension
    {
        /// <summary>
        /// Built once in the static constructor and shared by every Deserialize call; each
        /// surrogate is registered for all streaming contexts.
        /// </summary>
        private static readonly SurrogateSelector _surrogateSelector;

        static SerializationExtension()
        {
            _surrogateSelector = new SurrogateSelector();
            _surrogateSelector.AddSurrogate(typeof(Vector3), new StreamingContext(StreamingContextStates.All), new Vector3SerializationSurrogate());
            _surrogateSelector.AddSurrogate(typeof(Quaternion), new StreamingContext(StreamingContextStates.All), new QuaternionSerializationSurrogate());
            _surrogateSelector.AddSurrogate(typeof(Bounds), new StreamingContext(StreamingContextStates.All),
                new BoundsSerializationSurrogate());
        }

        [Obsolete("This is insecure and must not be used!")]
        public static T Deserialize<T>(this byte[] byteArray, IBinaryFormatterGateway gateway) where T : class
        {
            Debug.LogWarning("Using obsolete deserializer!");
            // Null input returns null; a missing gateway or a failed check throws, and no bytes
            // reach the formatter until VerifyBytes has passed.
            if (byteArray == null)
            {
                return default(T);
            }

            if (gateway == null)
            {
                throw new Exception("Obsolete deserializer must provide gateway implementation");
            }

            if (!gateway.VerifyBytes(byteArray))
            {
                throw new Exception("Unable to verify byte array while deserializing");
            }

            using (MemoryStream memoryStream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.SurrogateSelector = _surrogateSelector;
                formatter.Binder = gateway.CreateBinder();
                memoryStream.Write(byteArray, 0, byteArray.Length);
                // Write leaves the position at the end of the stream, so it is moved back to the
                // start before the formatter reads.
                memoryStream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(memoryStream);
            }
        }

        public abstract class IBinaryFormatterGateway
        {
            protected abstract string[] GetValidNamespaces();
            protected abstract string[] GetValidClasses();
            protected abstract string[] GetValidFields();

            /// <summary>
            /// A single index walks the bytes in order, so each section below starts where the
            /// previous one stopped.
            /// </summary>
            public bool VerifyBytes(byte[] inputBytes)
            {
                int preambleIndex = 0;
                int index = 0;
                byte[] preamble = {0x00, 0x01, 0x00, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
                // The first 17 bytes must equal the fixed preamble exactly.
                while (preambleIndex < preamble.Length)
                {
                    if (preamble[preambleIndex++] != inputBytes[index++])
                    {
                        return false;
                    }
                }

                //Two optional namespaces we've seen
                for (int i = 0; i < 2; i++)
                {
                    // Up to two entries may follow, each starting with 0x0C: the marker, four
                    // skipped bytes, a one-byte name length, then that many ASCII bytes; any other
                    // byte ends the loop early.
                    if (inputBytes[index] != 0x0C)
                    {
                        break;
                    }

                    index++; //Move on to length int
                    index += 4; //Move past length int
                    byte nameLength = inputBytes[index++];
                    string nameSpace = Encoding.ASCII.GetString(inputBytes, index, nameLength);
                    index += nameLength;

                    // The name must match a namespace with the addendum attached or a class name,
                    // since GetNamespacesPostfixedWithAddendum returns both.
                    if (!GetNamespacesPostfixedWithAddendum().Contains(nameSpace))
                    {
                        return false;
                    }
                }

                // Next must come a 0x05 byte, then four skipped bytes and a one-byte length, so a
                // class name is read as at most 255 ASCII bytes.
                if (inputBytes[index++] != 0x05)
                {
                    return false;
                }

                index += 4; //Length int
                byte classLength = inputBytes[index++];
                string className = Encoding.ASCII.GetString(inputBytes, index, classLength);
                index += classLength;

                if (!GetValidClasses().Contains(className))
                {
                    return false;
                }

                var fieldCount = Integer.FromBytes(new[] {inputBytes[index++], inputBytes[index++], inputBytes[index++], inputBytes[index++]}, 0);
                // A field count above the number of allowed field names is refused before any name
                // is read; with three allowed fields, a count of 4 returns false.
                if (fieldCount > GetValidFields().Length)
                {
                    return false;
                }

                for (int i = 0; i < fieldCount; i++)
                {
                    // Each field name is a one-byte length and that many ASCII bytes, and every
                    // one must be in the field list.
                    var fieldLength = inputBytes[index++];
                    string fieldName = Encoding.ASCII.GetString(inputBytes, index, fieldLength);
                    index += fieldLength;

                    if (!GetValidFields().Contains(fieldName))
                    {
                        return false;
                    }
                }

                // Bytes after the last field name are left to the formatter and its binder.
                return true;
            }

            internal SerializationBinder CreateBinder()
            {
                return new VerifiedTypesBinder(this);
            }

            private sealed class VerifiedTypesBinder : SerializationBinder
            {
                private readonly IBinaryFormatterGateway _gateway;

                public VerifiedTypesBinder(IBinaryFormatterGateway gateway)
                {
                    _gateway = gateway;
                }

                /// <summary>
                /// Throws only when the type name is not an allowed class and the assembly name is
                /// not in the combined list; otherwise it returns null, which leaves type
                /// resolution to the formatter.
                /// </summary>
                public override Type BindToType(string assemblyName, string typeName)
                {
                    if (!_gateway.GetValidClasses().Contains(typeName) &&
                        !_gateway.GetNamespacesPostfixedWithAddendum().Contains(assemblyName))
                    {
                        throw new SerializationException("Type not permitted while deserializing: " + typeName);
                    }

                    return null;
                }
            }

            private string[] GetNamespacesPostfixedWithAddendum()
            {
                //Seems to have some namespace reference stuff following relevant namespaces
                //Have not encoutered any longer than this
                const string addendum = ", Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
                List<string> validNamespaces = new List<string>();
                foreach (var validNamespace in GetValidNamespaces())
                {
                    validNamespaces.Add(validNamespace + addendum);
                }

                foreach (var classes in GetValidClasses())
                {
                    validNamespaces.Add(classes);
                }

                return validNamespaces.ToArray();
            }
        }
    }

    /// <summary>
    /// Custom surrogate to control serialization of Quaternion
    /// </summary>
    public class QuaternionSerializationSurrogate : ISerializationSurrogate
    {
        // Method called to serialize a Quaternion object
        public void GetObjectData(System.Object obj, SerializationInfo info, StreamingContext context)
        {
            Quaternion quaternion = (Quaternion)obj;
            info.AddValue("x", quaternion.x);
            info.AddValue("y", quaternion.y);
            info.AddValue("z", quaternion.z);
            info.AddValue("w", quaternion.w);
        }

        // Method called to deserialize a Quaternion object
        public System.Object SetObjectData(System.Object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // obj holds a boxed Quaternion, and the cast unboxes a copy. The fields are set on
            // that copy and the copy is returned, and the returned object is what the formatter
            // keeps.
            Quaternion quaternion = (Quaternion)obj;
            quaternion.x = (float)info.GetValue("x", typeof(float));
            quaternion.y = (float)info.GetValue("y", typeof(float));
            quaternion.z = (float)info.GetValue("z", typeof(float));
            quaternion.w = (float)info.GetValue("w", typeof(float));

            obj = quaternion;
            return obj;
        }
    }
}
