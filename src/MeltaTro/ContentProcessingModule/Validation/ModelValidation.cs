/*
 * Data containers for model validation settings: per-extension file requirements plus
 * warning/error limits. Unlike the audio and document constants, both properties start null and
 * are set only when the parsed JSON supplies them.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MeltaTro.ContentProcessingModule.Validation
{
    public class ModelValidationConstants
    {
        public Dictionary<string, FileRequirement> FileRequirements { get; set; }
        public ModelEvaluationLimits DefaultLimits { get; set; }
    }

    public class ModelEvaluationLimits
    {
        public WarningErrorValues<int?> MemoryEstimateMb { get; set; }
        public WarningErrorValues<int?> FileSizeMb { get; set; }
        /// <summary>
        /// Diagonal size limits use float? values, with separate pairs for the minimum and the
        /// maximum.
        /// </summary>
        public WarningErrorValues<float?> DiagonalSizeMetersMin { get; set; }
        public WarningErrorValues<float?> DiagonalSizeMetersMax { get; set; }
        public WarningErrorValues<int?> LargestTextureSide { get; set; }
        public WarningErrorValues<int?> TriangleCnt { get; set; }
        public WarningErrorValues<int?> MeshCnt { get; set; }
        public WarningErrorValues<int?> DrawCalls { get; set; }
        public WarningErrorValues<int?> Instances { get; set; }
        /// <summary>
        /// ModelProperties pairs two string lists. SupportedExtensions is a plain set with no
        /// warning/error split.
        /// </summary>
        public WarningErrorValues<List<string>> ModelProperties { get; set; }
        public HashSet<string> SupportedExtensions { get; set; }
    }
}
