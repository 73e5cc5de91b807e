/*
 * Builds the metadata record for an audio file by probing its first audio stream with ffprobe and
 * reading the JSON it prints. Generate first calls RunFfprobe, which throws if the probe process
 * fails, then fills codec, sample rate, bitrate, channels and duration from that JSON. The memory
 * figure is then derived from duration, sample rate and channels.
 */
using Newtonsoft.Json.Linq;

using MeltaTro.ContentProcessingModule.Util;

using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace MeltaTro.ContentProcessingModule.ContentMetadata
{
    public class AudioMetadataGenerator : MetadataGenerator
    {
        public override async Task<Metadata> Generate(string contentPath, string contentName = null)
        {
            FileInfo fileInfo = new FileInfo(contentPath);
            // The probe runs before the object is built, so a failing probe throws and no partial
            // metadata is returned.
            JObject attributes = await RunFfprobe(contentPath);

            // The `..` paths search recursively under streams. With `a:0`, at most one stream is
            // returned, so each path should match at most one token. If a codec is missing,
            // MimeType becomes just "audio/", because concatenating null adds nothing.
            AudioMetadata metadata = new AudioMetadata
            {
                ContentType = Types.ContentType.Audio,
                ContentName = contentName ?? fileInfo.Name,
                DownloadSize = fileInfo.Length,
                //if downloads processing or more stuff is done, the memory used is not the file size anymore
                MemoryUsage = 0,
                //audio files don't have IDs, as they're not referenced directly
                MimeType = "audio/" + attributes.SelectToken("$.streams..codec_name")?.Value<string>(),
                Codec = attributes.SelectToken("$.streams..codec_name")?.Value<string>(),
                // Default 0 (number is not critical as sample rate can be calculated from contents)
                SampleRate = int.Parse(attributes.SelectToken("$.streams..sample_rate")?.Value<string>() ?? "0", CultureInfo.InvariantCulture),
                // Default 0 (number is not critical as it's only stat)
                Bitrate = long.Parse(attributes.SelectToken("$.streams..bit_rate")?.Value<string>() ?? "0", CultureInfo.InvariantCulture),
                Channels = attributes.SelectToken("$.streams..channels")?.Value<int>() ?? 0,
                Duration = float.Parse(attributes.SelectToken("$.streams..duration")?.Value<string>() ?? "0.0", CultureInfo.InvariantCulture)
            };

            // This replaces the placeholder 0 set in the initializer. A missing duration, sample
            // rate or channel count reaches the estimate as 0.
            metadata.MemoryUsage = MemoryEstimates.CalculateAudioEstimate(metadata.Duration, metadata.SampleRate, metadata.Channels);

            return metadata;
        }

        /// <summary>
        /// Asks ffprobe for only the first audio stream and only the five fields read above, as
        /// JSON, with a timeout argument of 30000. A failed run becomes an exception naming the
        /// path.
        /// </summary>
        private static async Task<JObject> RunFfprobe(string contentPath)
        {
            (bool success, string processOutput, _) = await ProcessUtil.Execute(MetadataGenerator.FfprobeExecutablePath,
                 $"-v error -select_streams a:0 -show_entries stream=codec_name,sample_rate,channels,bit_rate,duration -of json {QuoteArgument(contentPath)}", 30000);

            if (!success)
            {
                throw new System.Exception($"Error parsing audio: {contentPath}");
            }

            return JObject.Parse(processOutput);
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes inner quotes, so a"b becomes
        /// "a\"b" and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + value?.Replace("\"", "\\\"") + "\"";
        }

    }
}
