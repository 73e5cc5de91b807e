/*
 * Compresses an image by running an external binary's compressImage command. The arguments come
 * from the settings and the quoted input and output paths, and each output line goes to the
 * callback. Any failure or exception is logged and returned as false instead of being thrown.
 */
using MeltaTro.ContentProcessingModule.Types;
using MeltaTro.ContentProcessingModule.Util;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeltaTro.ContentProcessingModule.Processors
{
    public static class ImageProcessor
    {
        public static async Task<bool> ProcessImage(string contentProcessingBinaryPath, string inputPath, string outputPath, ImageProcessingSettings settings, Action<string> standardOutputLineRecieved)
        {
            try
            {
                List<string> arguments = new List<string>();
                // Only an explicit On adds the flag; Off or null leaves it out.
                if (settings.KTX == KTXProcessingMode.On)
                {
                    arguments.Add("--ktx");
                }

                // A limit of 1 or less, including the -1 field default, means no resizing.
                if (settings.TextureResolutionLimit != null && settings.TextureResolutionLimit > 1)
                {
                    arguments.Add($"--resize {settings.TextureResolutionLimit.Value}");
                }

                // For default settings this gives: compressImage --ktx --resize 2048 "in" "out".
                string converterCommand = $"compressImage {string.Join(' ', arguments)} {QuoteArgument(inputPath)} {QuoteArgument(outputPath)}";
                (bool success, _, string output) = await ProcessUtil.Execute(contentProcessingBinaryPath, converterCommand, 300000, standardOutputLineRecieved);

                if (!success)
                {
                    CPM.LogError($"Failed to process image: {output}");
                }

                return success;
            }
            catch (Exception e)
            {
                CPM.LogException(e);
                CPM.LogError($"Failed to process image: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Quotes the path and backslash-escapes inner quotes, so paths with spaces stay one
        /// argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + value?.Replace("\"", "\\\"") + "\"";
        }

    }
}
