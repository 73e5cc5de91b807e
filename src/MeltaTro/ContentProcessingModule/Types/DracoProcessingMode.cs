/*
 * On/Off switch for Draco processing, serialized to JSON by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MeltaTro.ContentProcessingModule.Types
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DracoProcessingMode
    {
        On, Off
    }
}
