/*
 * Converts objects to and from JSON text or UTF-8 bytes with Newtonsoft.Json, adding hand-written
 * output for Unity vector, bounds and colour types. Writing goes through ToJson, which builds one
 * shared settings object on first use, registers the converters on it, and applies per-call
 * formatting, type-name and null options to a fresh serializer. Reading goes through the FromJson
 * overloads, which use automatic type names but pass each $type through CustomSerializationBinder,
 * so only types listed in a TypeDict can be created. The vector and bounds converters only write,
 * and ColorConverter is the only one that can also read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace BelvoTo.UnityUtil
{
    /// <summary>
    /// Every member is static, and the settings field below is shared by all callers of ToJson.
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// Stays null until the first ToJson call fills it, and is reused for every later call.
        /// </summary>
        private static JsonSerializerSettings _serializerSettings = null;
        private static readonly object _settingsLock = new object();
        /// <summary>
        /// Allow-list for deserialization, keyed by the short type name without its namespace,
        /// which is the form CustomSerializationBinder looks up.
        /// </summary>
        public class TypeDict : Dictionary<string, System.Type>
        {
            /// <summary>
            /// Dictionary.Add throws if two types share a short name, even when their namespaces
            /// differ, so one TypeDict can't hold both.
            /// </summary>
            public TypeDict(Type[] types)
            {
                foreach (var t in types)
                {
                    this.Add(t.Name, t);
                }
            }
        }

        /// <summary>
        /// Serialize an object into json bytes
        /// </summary>
        /// <param name="source">object to serialize</param>
        /// <typeparam name="T">class of the object</typeparam>
        /// <returns>bytes array of data</returns>
        public static byte[] ToJsonBytes<T>(T source)
        {
            // TypeNameHandling.None leaves $type out of the output, and the default of false gives
            // compact single-line JSON.
            var jsonString = ToJson(source, false, TypeNameHandling.None, NullValueHandling.Include);

            return System.Text.Encoding.UTF8.GetBytes(jsonString);
        }

        /// <summary>
        /// Deserialize an object from json data
        /// </summary>
        /// <param name="source">json data</param>
        /// <param name="restrictedTypes">deserializer is restricted to these types only</param>
        /// <typeparam name="T">class of the object. This should match the encoded object type.</typeparam>
        /// <returns>typed object</returns>
        public static T FromJsonBytes<T>(byte[] source, TypeDict restrictedTypes = null)
        {
            // A null array yields default(T), such as null for a class, rather than reaching the
            // decoder.
            if (source == null)
                return default(T);

            return FromJson<T>(Encoding.UTF8.GetString(source), restrictedTypes);
        }

        /// <summary>
        ///     Serialize any c# object representation to JSON. Uses our best known settings for various types (such as true color for Color object)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string ToJson<T>(T source, bool makePrettyInvalid = false, TypeNameHandling typeNameHandling = TypeNameHandling.Auto, NullValueHandling nullValueHandling = NullValueHandling.Include)
        {
            // The lock makes concurrent first calls build and register the converters only once.
            lock (_settingsLock)
            {
                if (_serializerSettings == null)
                {
                    _serializerSettings = new JsonSerializerSettings()
                    {
                        TypeNameHandling = TypeNameHandling.Auto,
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    };

                    _serializerSettings.Converters.Add(new Vector2Converter());
                    _serializerSettings.Converters.Add(new Vector3Converter());
                    _serializerSettings.Converters.Add(new Vector4Converter());

                    _serializerSettings.Converters.Add(new BoundsConverter());
                    _serializerSettings.Converters.Add(new ColorConverter());
                }
            }

            // CreateDefault copies the shared settings into a new serializer, so the three
            // assignments below change only this call and never the cached settings.
            JsonSerializer jsonSerializer = JsonSerializer.CreateDefault(_serializerSettings);
            jsonSerializer.TypeNameHandling = typeNameHandling;
            jsonSerializer.NullValueHandling = nullValueHandling;
            // A true flag gives indented output; the default false writes everything on one line.
            jsonSerializer.Formatting = makePrettyInvalid ? Formatting.Indented : Formatting.None;

            var sw = new StringWriter();
            jsonSerializer.Serialize(sw, source);

            return sw.ToString();
        }

        /// <summary>
        /// Deserialize any object generated using <code>ToJson</code>
        /// </summary>
        /// <param name="json">valid json containing our type string</param>
        /// <param name="restrictedTypes">whitelist of allowed classes the deserializer can operate on</param>
        /// <typeparam name="T">the class this json string is contract representation of</typeparam>
        /// <returns></returns>
        public static T FromJson<T>(string json,
                                    TypeDict restrictedTypes = null)
        {
            // New settings are built on every call and none of this file's converters are added,
            // so Color fields fall back to the library's default handling here.
            return JsonConvert.DeserializeObject<T>(json, new
                    JsonSerializerSettings()
                    {
                        TypeNameHandling = TypeNameHandling.Auto,
                        SerializationBinder = new CustomSerializationBinder(restrictedTypes)
                    });
        }

        /// <summary>
        /// Turns a $type name into a CLR type by looking it up in the TypeDict it was built with.
        /// </summary>
        private class CustomSerializationBinder : ISerializationBinder
        {
            private TypeDict _restrictedTypes;

            public CustomSerializationBinder(TypeDict restrictedTypes)
            {
                _restrictedTypes = restrictedTypes;
            }

            /// <summary>
            /// Only a serializer that writes type names with this binder installed reaches this
            /// method, and ToJson never installs it.
            /// </summary>
            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                Debug.LogException(new System.Exception("We are not supposed to reach this Custom Binder during Json write"));
                if (!_restrictedTypes.Values.Contains(serializedType))
                {
                    assemblyName = null;
                    typeName = null;
                    return;
                }
                assemblyName = null;
                typeName = serializedType.FullName;
                return;
            }

            public System.Type BindToType(string assemblyName, string typeName)
            {
                // A missing type name returns null, which leaves the choice of type to the
                // declared member type.
                if(string.IsNullOrEmpty(typeName)) return null;
                // Returning null here means no $type can be bound when no allow-list was given,
                // even for types the caller expects.
                if(_restrictedTypes == null)
                {
                    Debug.LogError($"Looking for typeName {typeName} but no type restrictions have been set up");
                    return null;
                }
                // The assembly name is ignored and only the part after the last dot is matched, so
                // "BelvoTo.Game.Item" is looked up as "Item".
                var lastDotIdx = typeName.LastIndexOf('.');
                if (lastDotIdx != -1)
                {
                    typeName = typeName.Substring(lastDotIdx + 1);
                }
                Type restrictedType;
                // A name that isn't in the allow-list is logged and returns null instead of
                // loading any type by name.
                if (!_restrictedTypes.TryGetValue(typeName, out restrictedType))
                {
                    Debug.LogError("Type not found " + typeName);
                    return null;
                }
                return restrictedType;
            }
        }

        /// <summary>
        /// Leaves every setting to the caller, including whether a binder restricts $type, and can
        /// enable ColorConverter if the caller adds it.
        /// </summary>
        public static object FromJson(string json, System.Type type, JsonSerializerSettings settings)
        {
            return JsonConvert.DeserializeObject(json, type, settings);
        }

        /// <summary>
        /// Non-generic counterpart of FromJson&lt;T&gt; for types known only at runtime, with the
        /// same restricted binding.
        /// </summary>
        public static object FromJson(string json, System.Type type, TypeDict restrictedTypes)
        {
            return JsonConvert.DeserializeObject(json, type, new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = new CustomSerializationBinder(restrictedTypes)
            });
        }

        /// <summary>
        /// Scans JSON tokens in order without building a document, returning true at the first
        /// token whose type and text value both match.
        /// </summary>
        public static bool TestForJsonToken(string json, Newtonsoft.Json.JsonToken expectedTokenType, string expectedValue, int maxTokens = -1)
        {
            using (var sr = new StringReader(json))
            using (var reader = new JsonTextReader(sr))
            {
                // The counter starts at 0 and counts up, so a limit of 0 returns false at once and
                // the default -1 is in practice never reached, so the scan runs to the end of the
                // input. With {"$type":"Foo"}, a String token and "Foo", the third token matches,
                // but a limit of 2 stops after StartObject and PropertyName and returns false.
                for (int c = 0; c != maxTokens; ++c)
                {
                    if (!reader.Read())
                        return false;

                    var tokenType = reader.TokenType;
                    if (tokenType == expectedTokenType)
                    {
                        var value = reader.Value;

                        // Tokens with no value, such as StartObject, compare as null, so they
                        // match only when expectedValue is null.
                        if (value?.ToString() == expectedValue)
                            return true;
                    }
                }
            }
            return false;
        }

        #region Converters

        /// <summary>
        /// Writes Bounds as its center and extents vectors, in the same x, y, z form used for
        /// Vector3.
        /// </summary>
        private class BoundsConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return (objectType == typeof(Bounds) ||
                        objectType == typeof(Bounds?));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new Exception("Not supposed to reach BoundsConverter.ReadJson");
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // The cast also covers a boxed plain Bounds, which arrives with HasValue true.
                var nullable_bounds = (Bounds?)value;
                if (nullable_bounds.HasValue)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("center");
                    Vector3Converter.WriteVector3(writer, nullable_bounds.Value.center);
                    writer.WritePropertyName("extents");
                    Vector3Converter.WriteVector3(writer, nullable_bounds.Value.extents);
                    writer.WriteEndObject();
                }
            }
        }
        /// <summary>
        /// Writes a Vector2 as an object with x and y members. It accepts only the non-nullable
        /// type, unlike the Vector3 and Bounds converters.
        /// </summary>
        class Vector2Converter : JsonConverter
        {
            public override bool CanConvert(System.Type objectType)
            {
                return (objectType == typeof(Vector2));
            }

            /// <summary>
            /// Only ToJson's settings register this converter, and the FromJson overloads don't add
            /// it, so reads through them never reach this method.
            /// </summary>
            public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new Exception("Not supposed to reach Vector2Converter.ReadJson");
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var typed_value = (Vector2)value;

                writer.WriteStartObject();
                writer.WritePropertyName("x");
                writer.WriteValue(typed_value.x);
                writer.WritePropertyName("y");
                writer.WriteValue(typed_value.y);
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Handles both Vector3 and Vector3?. A boxed nullable holding a value arrives as a plain
        /// Vector3, so the single cast in WriteJson covers both.
        /// </summary>
        class Vector3Converter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                if (objectType == typeof(Vector3))
                    return true;

                if (objectType == typeof(Vector3?))
                    return true;

                return false;
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new Exception("Not supposed to reach Vector3Converter.ReadJson");
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var typed_value = (Vector3)value;

                WriteVector3(writer, typed_value);
            }

            /// <summary>
            /// Shared with BoundsConverter so both write vectors in the same form, for example
            /// Vector3(1, 2, 3) becomes {"x":1.0,"y":2.0,"z":3.0}.
            /// </summary>
            public static void WriteVector3(JsonWriter writer, Vector3 vector3)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("x");
                writer.WriteValue(vector3.x);
                writer.WritePropertyName("y");
                writer.WriteValue(vector3.y);
                writer.WritePropertyName("z");
                writer.WriteValue(vector3.z);
                writer.WriteEndObject();
            }
        }
        /// <summary>
        /// Writes a Vector4 as x, y, z and w in that order, and is write-only like the other vector
        /// converters.
        /// </summary>
        class Vector4Converter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return (objectType == typeof(Vector4));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new Exception("Not supposed to reach Vector4Converter.ReadJson");
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var typed_value = (Vector4)value;

                writer.WriteStartObject();
                writer.WritePropertyName("x");
                writer.WriteValue(typed_value.x);
                writer.WritePropertyName("y");
                writer.WriteValue(typed_value.y);
                writer.WritePropertyName("z");
                writer.WriteValue(typed_value.z);
                writer.WritePropertyName("w");
                writer.WriteValue(typed_value.w);
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Handles Color, Color32 and their nullable forms. Color uses floats from 0 to 1 and
        /// Color32 uses integers from 0 to 255, with the same r, g, b, a member names.
        /// </summary>
        public class ColorConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(Color) ||
                       objectType == typeof(Color?) ||
                       objectType == typeof(Color32) ||
                       objectType == typeof(Color32?);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Only the nullable targets turn a JSON null into null. For a non-nullable target
                // it falls through to JObject.Load, which needs an object.
                if (reader.TokenType == JsonToken.Null)
                {
                    if (objectType == typeof(Color?) || objectType == typeof(Color32?))
                        return null;
                }

                // Loads the whole object, so members can appear in any order and unknown members
                // are ignored.
                var color_object = JObject.Load(reader);

                // an empty object for a nullable color means no value
                if (objectType == typeof(Color?) || objectType == typeof(Color32?))
                {
                    if (!color_object.Properties().Any())
                        return null;
                }

                // A missing component reads as 0, including alpha, so {"r":1} becomes opaque-less
                // red (1, 0, 0, 0). Out-of-range floats are clamped, so 1.5 becomes 1 and -0.2
                // becomes 0. The Color32 branch reads each member as an integer and casts it to a
                // byte.
                if (objectType == typeof(Color) || objectType == typeof(Color?))
                {
                    // expect JSON like {r,g,b,a}, using the 0..1 float value, clamped into 0..1
                    var r = Mathf.Clamp01(color_object["r"]?.Value<float>() ?? 0);
                    var g = Mathf.Clamp01(color_object["g"]?.Value<float>() ?? 0);
                    var b = Mathf.Clamp01(color_object["b"]?.Value<float>() ?? 0);
                    var a = Mathf.Clamp01(color_object["a"]?.Value<float>() ?? 0);

                    return new Color(r, g, b, a);
                }
                else
                {
                    // expect JSON like {r,g,b,a}, using the 0-255 byte value
                    var r = (byte)Mathf.RoundToInt(color_object["r"]?.Value<int>() ?? 0);
                    var g = (byte)Mathf.RoundToInt(color_object["g"]?.Value<int>() ?? 0);
                    var b = (byte)Mathf.RoundToInt(color_object["b"]?.Value<int>() ?? 0);
                    var a = (byte)Mathf.RoundToInt(color_object["a"]?.Value<int>() ?? 0);

                    return new Color32(r, g, b, a);
                }
            }

            /// <summary>
            /// Mirrors ReadJson's member names, so colours written here can be read back by the
            /// same converter.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // A null value is logged and nothing is written.
                if (value == null)
                {
                    Debug.LogError("ColorConverter: Value is null.");
                    return;
                }

                // Color is tested first and writes float components. Color32 writes its byte
                // components as integers, for example 255 rather than 1.0.
                if (value is Color)
                {
                    var color = (Color)value;
                    writer.WriteStartObject();
                    writer.WritePropertyName("r");
                    writer.WriteValue(color.r);
                    writer.WritePropertyName("g");
                    writer.WriteValue(color.g);
                    writer.WritePropertyName("b");
                    writer.WriteValue(color.b);
                    writer.WritePropertyName("a");
                    writer.WriteValue(color.a);
                    writer.WriteEndObject();
                }
                else if (value is Color32)
                {
                    var color = (Color32)value;
                    writer.WriteStartObject();
                    writer.WritePropertyName("r");
                    writer.WriteValue(color.r);
                    writer.WritePropertyName("g");
                    writer.WriteValue(color.g);
                    writer.WritePropertyName("b");
                    writer.WriteValue(color.b);
                    writer.WritePropertyName("a");
                    writer.WriteValue(color.a);
                    writer.WriteEndObject();
                }
                else
                {
                    // Any other type is logged and nothing is written.
                    Debug.LogError("ColorConverter: Value is neither a Color nor a Color32.");
                    return;
                }
            }
        }

        #endregion
    }
}
