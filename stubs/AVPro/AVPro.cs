// Stand-in for AVPro Video (RenderHeads.Media.AVProVideo): the media player component the video viewer enables. It opens
// a file only to read its duration and frame size with ffprobe (Debian's ffmpeg package); it decodes and shows no frames.
using System.Diagnostics;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RenderHeads.Media.AVProVideo
{
    public class MediaPlayer : MonoBehaviour
    {
        public double DurationSeconds { get; private set; }
        public int VideoWidth { get; private set; }
        public int VideoHeight { get; private set; }

        /// <summary>Reads the file's length and first video stream's size; false, with the error logged, when
        /// ffprobe cannot read it.</summary>
        public bool OpenMedia(string path)
        {
            var start = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height:format=duration", "-of", "json", path })
                start.ArgumentList.Add(argument);
            using var ffprobe = Process.Start(start);
            string output = ffprobe.StandardOutput.ReadToEnd();
            string error = ffprobe.StandardError.ReadToEnd();
            ffprobe.WaitForExit();
            var probe = ffprobe.ExitCode == 0 ? JObject.Parse(output) : null;
            var stream = probe?["streams"]?.First;
            if (stream == null)
            {
                UnityEngine.Debug.LogError($"[AVProVideo] Loading failed: {path}: {error.Trim()}");
                return false;
            }
            VideoWidth = (int)stream["width"];
            VideoHeight = (int)stream["height"];
            DurationSeconds = double.Parse((string)probe["format"]?["duration"] ?? "0", CultureInfo.InvariantCulture);
            return true;
        }
    }
}
