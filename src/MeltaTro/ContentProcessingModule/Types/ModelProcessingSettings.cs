/*
 * Model settings for ModelProcessor, stored in JSON under snake_case names. The static arrays list
 * the allowed choices: texture limits are powers of two from 256 to 8192, plus both modes for KTX
 * and Draco. Each field defaults to null, which ModelProcessor treats as off or unset.
 */
using Newtonsoft.Json;

namespace MeltaTro.ContentProcessingModule.Types
{
    public class ModelProcessingSettings
    {
        public static readonly int[] TextureResolutionLimits = { 1 << 8, 1 << 9, 1 << 10, 1 << 11, 1 << 12, 1 << 13 };
        public static readonly KTXProcessingMode?[] KTXProcessingModes = { KTXProcessingMode.Off, KTXProcessingMode.On };
        public static readonly DracoProcessingMode?[] DracoProcessingModes = { DracoProcessingMode.Off, DracoProcessingMode.On };

        /// <summary>
        /// Gives a 2048 texture limit, Draco and KTX on, and no scale factor.
        /// </summary>
        public static ModelProcessingSettings Default()
        {
            return new ModelProcessingSettings
            {
                TextureResolutionLimit = 2048, // due to legacy reasons has 2048 as default
                Draco = DracoProcessingMode.On,
                KTX = KTXProcessingMode.On,
                ScaleFactor = null
            };
        }

        [JsonProperty("draco")]
        public DracoProcessingMode? Draco;
        [JsonProperty("ktx")]
        public KTXProcessingMode? KTX;
        [JsonProperty("downscale_textures_larger_than")]
        public int? TextureResolutionLimit;
        [JsonProperty("scale_factor")]
        public float? ScaleFactor;
    }
}
