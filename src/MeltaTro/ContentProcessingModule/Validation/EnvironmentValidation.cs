/*
 * Default warning and error thresholds for environment content. They cover memory, file size,
 * triangle counts, child models, textures, materials, colliders, sound sources, lighting, probes
 * and addressable size. Each entry is a WarningErrorValues pair in which either side may be null,
 * so some metrics carry only a warning threshold and others only an error threshold. The classes
 * hold data only and contain no comparison logic.
 */
namespace MeltaTro.ContentProcessingModule.Validation
{
    public class EnvironmentValidationConstants
    {
        /// <summary>
        /// For example, RealtimeLightsCnt sets only an error value of 1 and MixedLightsCnt sets
        /// only a warning value of 1, while TotalTriCnt sets both 300000 and 700000.
        /// </summary>
        public EnvironmentEvaluationLimits DefaultLimits { get; set; } = new EnvironmentEvaluationLimits
        {
            MemoryEstimateMb = new WarningErrorValues<int?>(500, 1000),
            FileSizeMb = new WarningErrorValues<int?>(100, null),
            IndividualTriCnt = new WarningErrorValues<int?>(60000, 100000),
            TotalTriCnt = new WarningErrorValues<int?>(300000, 700000),
            ModelChildCnt = new WarningErrorValues<int?>(10, null),
            TextureMemoryMb = new WarningErrorValues<int?>(200, 400),
            TexturePwrOfTwoMax = new WarningErrorValues<int?>(2, null),
            MaterialCnt = new WarningErrorValues<int?>(30, 50),
            CollidersDynamicTrianglesCnt = new WarningErrorValues<int?>(null, 100000),
            CollidersStaticTrianglesCnt = new WarningErrorValues<int?>(null, 10000),
            SimultaneousSoundSourcesCnt = new WarningErrorValues<int?>(5, null),
            RealtimeLightsCnt = new WarningErrorValues<int?>(null, 1),
            RealtimeShadowsCnt = new WarningErrorValues<int?>(null, 1),
            RealtimeProbesCnt = new WarningErrorValues<int?>(null, 1),
            MixedLightsCnt = new WarningErrorValues<int?>(1, null),
            CustomProbesCnt = new WarningErrorValues<int?>(null, 1),
            AddressableSizeMb = new WarningErrorValues<int?>(250, 700)
        };
    }

    /// <summary>
    /// These property names match the ones set in DefaultLimits, so a JSON document using the same
    /// names fills them when ValidationConstantsParser reads the EnvironmentValidation section.
    /// </summary>
    public class EnvironmentEvaluationLimits
    {
        public WarningErrorValues<int?> MemoryEstimateMb { get; set; }
        public WarningErrorValues<int?> FileSizeMb { get; set; }
        public WarningErrorValues<int?> IndividualTriCnt { get; set; }
        public WarningErrorValues<int?> TotalTriCnt { get; set; }
        public WarningErrorValues<int?> ModelChildCnt { get; set; }
        public WarningErrorValues<int?> TextureMemoryMb { get; set; }
        public WarningErrorValues<int?> TexturePwrOfTwoMax { get; set; }
        public WarningErrorValues<int?> MaterialCnt { get; set; }
        public WarningErrorValues<int?> CollidersDynamicTrianglesCnt { get; set; }
        public WarningErrorValues<int?> CollidersStaticTrianglesCnt { get; set; }
        public WarningErrorValues<int?> SimultaneousSoundSourcesCnt { get; set; }
        public WarningErrorValues<int?> RealtimeLightsCnt { get; set; }
        public WarningErrorValues<int?> RealtimeShadowsCnt { get; set; }
        public WarningErrorValues<int?> RealtimeProbesCnt { get; set; }
        public WarningErrorValues<int?> MixedLightsCnt { get; set; }
        public WarningErrorValues<int?> CustomProbesCnt { get; set; }
        public WarningErrorValues<int?> AddressableSizeMb { get; set; }
    }
}
