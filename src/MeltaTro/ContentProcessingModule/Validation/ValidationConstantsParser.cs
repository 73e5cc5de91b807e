/*
 * Deserializes a JSON string into ValidationConstants using a default Newtonsoft.Json serializer.
 * It reads through a StringReader and a JsonTextReader, both disposed on return.
 */
using MeltaTro.ContentProcessingModule.Validation;
using Newtonsoft.Json;
using System.IO;

namespace MeltaTro.ContentProcessingModule.Validation
{
    public static class ValidationConstantsParser
    {
        public static ValidationConstants ParseValidationConstants(string jsonString)
        {
            using StringReader reader = new StringReader(jsonString);
            using JsonTextReader jsonReader = new JsonTextReader(reader);
            JsonSerializer jsonSerializer = new JsonSerializer();
            // With default settings, Newtonsoft.Json fills the objects the initializers already
            // created, so JSON values are written into the defaults rather than replacing whole
            // sections.
            return jsonSerializer.Deserialize<ValidationConstants>(jsonReader);
        }
    }
}
