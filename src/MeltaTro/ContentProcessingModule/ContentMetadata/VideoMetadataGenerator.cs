/*
 * Builds video metadata by reading size and extension from the file system and stream details from
 * a JSON ffprobe run on the first video stream. It then estimates memory from the resolution. A
 * failed ffprobe run surfaces as an exception from Generate.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using MeltaTro.ContentProcessingModule.Util;
using Exception = System.Exception;

namespace MeltaTro.ContentProcessingModule.ContentMetadata
{
	public class VideoMetadataGenerator : MetadataGenerator
	{
        public override async Task<Metadata> Generate(string contentPath, string contentName = null)
        {
            var fileInfo = new FileInfo(contentPath);
            var ffprobe = await RunFfprobe(contentPath);

            var metadata = new VideoMetadata()
			{
				ContentType = Types.ContentType.Video,
				ContentName = contentName ?? fileInfo.Name,
				DownloadSize = fileInfo.Length,
				MimeType = $"video/{fileInfo.Extension.TrimStart('.').ToLower()}",
				Codec = ffprobe.SelectToken("$.streams..codec_name")?.Value<string>(),
				Width = ffprobe.SelectToken("$.streams..width")?.Value<int>() ?? 0,
				Height = ffprobe.SelectToken("$.streams..height")?.Value<int>() ?? 0,
				Duration = float.Parse(ffprobe.SelectToken("$.streams..duration")?.Value<string>() ?? "0.0", CultureInfo.InvariantCulture),
			};
			// Set after the initializer because it needs the Width and Height just read.
			metadata.MemoryUsage = MemoryEstimates.CalculateVideoEstimate(metadata.Width, metadata.Height);

			return metadata;
        }

        private static async Task<JObject> RunFfprobe(string contentPath)
        {
            // Embedded double quotes are backslash-escaped so the path stays one quoted argument.
            var escapedPath = contentPath.Replace("\"", "\\\"");
            var (success, output, error) = await ProcessUtil.Execute(FfprobeExecutablePath, $"-v error -select_streams v:0 -show_entries stream=width,height,codec_name,duration -of csv=p=0 -of json \"{escapedPath}\"");
            if (!success)
            {
				throw new Exception($"Error parsing video: {contentPath}");
            }
            return JObject.Parse(output);
        }
    }
}
