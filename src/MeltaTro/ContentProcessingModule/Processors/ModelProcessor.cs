/*
 * Compresses a GLB model by running the binary's process command. Flags come from
 * ModelProcessingSettings, plus an optional KTX tool path. The call uses a timeout argument of
 * 1800000 and streams output lines to the callback. Failures and exceptions are logged and turned
 * into false, so callers only check the returned bool.
 */
using MeltaTro.ContentProcessingModule.Types;
using MeltaTro.ContentProcessingModule.Util;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeltaTro.ContentProcessingModule.Processors
{
    public static class ModelProcessor
    {
        public static async Task<bool> CompressGlbModel(string contentProcessingBinaryPath, string inputPath, string outputPath, ModelProcessingSettings settings, Action<string> standardOutputLineRecieved, string ktxPath = null)
        {
            try
            {
                List<string> arguments = new List<string>();
                // A flag is added only when its mode is exactly On, so null settings fields add
                // nothing.
                if (settings.KTX == KTXProcessingMode.On)
                {
                    arguments.Add("--ktx");
                }

                if (settings.Draco == DracoProcessingMode.On)
                {
                    arguments.Add("--draco");
                }

                // A limit of 1 or less, or null, is skipped.
                if (settings.TextureResolutionLimit != null && settings.TextureResolutionLimit > 1)
                {
                    arguments.Add($"--resize {settings.TextureResolutionLimit.Value}");
                }

                // A factor of zero or less, or null, is omitted, leaving the binary's own scaling.
                if (settings.ScaleFactor != null && settings.ScaleFactor > 0)
                {
                    arguments.Add($"--scaleFactor {settings.ScaleFactor.Value}");
                }

                if (ktxPath != null)
                {
                    arguments.Add($"--ktxpath {QuoteArgument(ktxPath)}");
                }

                // With Default() settings the command is: process --ktx --draco --resize 2048
                // "in.glb" "out.glb".
                string converterCommand = $"process {string.Join(' ', arguments)} {QuoteArgument(inputPath)} {QuoteArgument(outputPath)}";
                (bool success, _, string output) = await ProcessUtil.Execute(contentProcessingBinaryPath, converterCommand, 1800000, standardOutputLineRecieved);

                if (!success)
                {
                    CPM.LogError($"Failed to compress GLB: {output}");
                }

                return success;
            }
            catch (Exception e)
            {
                CPM.LogException(e);
                CPM.LogError($"Failed to compress GLB: {e.Message}");
                return false;
            }

        }

        /// <summary>
        /// Wraps in quotes and escapes inner quotes, so a"b becomes "a\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + value?.Replace("\"", "\\\"") + "\"";
        }

    }
}
