/*
 * Holds the default audio validation settings: per-extension file requirements and warning/error
 * limits. The keys are upper-case extension names without a dot, which matches how
 * FileValidation.CheckFile normalises an extension before looking it up. MP3 has only a size cap.
 * OGG and WAV additionally need a signature at offset 0, with caps of 100 MB and 200 MB.
 */
using System.Collections.Generic;

namespace MeltaTro.ContentProcessingModule.Validation
{
    public class AudioValidationConstants
    {
        /// <summary>
        /// Header bytes are hex strings. HexStringToByteArray converts them to raw bytes before
        /// they are compared with the start of the stream.
        /// </summary>
        public Dictionary<string, FileRequirement> FileRequirements { get; set; } = new Dictionary<string, FileRequirement>
        {
            {
                "MP3",
                new FileRequirement
                {
                    FileSizeMbMax = 100
                }
            },
            {
                "OGG",
                new FileRequirement
                {
                    Header = new FileSignature { Offset = 0, Bytes = "4F676753" },
                    FileSizeMbMax = 100
                }
            },
            {
                "WAV",
                new FileRequirement
                {
                    Header = new FileSignature { Offset = 0, Bytes = "52494646" },
                    FileSizeMbMax = 200
                }
            }
        };
        /// <summary>
        /// Each WarningErrorValues pair holds a warning threshold and an error threshold.
        /// FileSizeMb leaves its error side null, and both codec sets start empty.
        /// </summary>
        public AudioEvaluationLimits DefaultLimits { get; set; } = new AudioEvaluationLimits
        {
            MemoryEstimateMb = new WarningErrorValues<int?>(100, 250),
            FileSizeMb = new WarningErrorValues<int?>(30, null),
            Codec = new WarningErrorValues<HashSet<string>>
            {
                Warning = new HashSet<string>(),
                Error = new HashSet<string>()
            }
        };
    }

    public class AudioEvaluationLimits
    {
        public WarningErrorValues<int?> MemoryEstimateMb { get; set; }
        public WarningErrorValues<int?> FileSizeMb { get; set; }
        public WarningErrorValues<HashSet<string>> Codec { get; set; }
    }
}
