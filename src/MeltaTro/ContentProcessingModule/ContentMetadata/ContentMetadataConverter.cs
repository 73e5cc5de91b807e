/*
 * Deserializes Metadata polymorphically: it loads the JSON object, reads its ContentType, picks
 * the matching Metadata subclass and fills that instance from the same JSON. It only reads;
 * writing falls back to the serializer's normal handling because CanWrite is false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MeltaTro.ContentProcessingModule.Types;

using System;

namespace MeltaTro.ContentProcessingModule.ContentMetadata
{
    public class ContentMetadataConverter : JsonConverter<Metadata>
    {
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, Metadata value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
        public override Metadata ReadJson(JsonReader reader, Type objectType, Metadata existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            // A bare string token is accepted but yields no metadata, just like JSON null.
            if (reader.TokenType == JsonToken.String)
            {
                return null;
            }
            // Loading buffers the whole object, so it can be inspected first and then replayed
            // through a new reader for Populate.
            JObject item = JObject.Load(reader);
            // The JObject indexer is case-sensitive, so only these two spellings of the key are
            // found.
            JToken contentTypeToken = item["ContentType"] ?? item["contentType"];

            // Kept as the result when the key is absent or its value names no enum member.
            Metadata metadata = new Metadata();
            // The match ignores case, so "audio" selects AudioMetadata. A numeric string also
            // parses, and a number that matches no case reaches default.
            if (contentTypeToken != null && Enum.TryParse(contentTypeToken.Value<string>(), true, out ContentType type))
            {
                switch (type)
                {
                    case ContentType.Procedure:
                        metadata = new ProcedureMetadata();
                        break;
                    case ContentType.Model:
                        metadata = new ModelMetadata();
                        break;
                    case ContentType.Image:
                        metadata = new ImageMetadata();
                        break;
                    case ContentType.Video:
                        metadata = new VideoMetadata();
                        break;
                    case ContentType.Animation:
                        metadata = new AnimationMetadata();
                        break;
                    case ContentType.Audio:
                        metadata = new AudioMetadata();
                        break;
                    case ContentType.Document:
                        metadata = new DocumentMetadata();
                        break;
                    case ContentType.Environment:
                        metadata = new EnvironmentMetadata();
                        break;
                    default:
                        metadata = new Metadata();
                        break;
                }
            }

            // Fills the chosen instance, so subclass-only fields are read only when the type was
            // recognized.
            serializer.Populate(item.CreateReader(), metadata);

            return metadata;
        }



    }
}
