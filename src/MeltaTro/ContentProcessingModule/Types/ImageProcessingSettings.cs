/*
 * Image settings for ImageProcessor. A bare instance has a limit of -1 and null KTX, so neither
 * option is applied.
 */
using Newtonsoft.Json;

namespace MeltaTro.ContentProcessingModule.Types
{
    public class ImageProcessingSettings
    {
        public static ImageProcessingSettings Default()
        {
            return new ImageProcessingSettings
            {
                TextureResolutionLimit = 2048, // due to legacy reasons has 2048 as default
                KTX = KTXProcessingMode.On,

            };
        }

        /// <summary>
        /// Read from and written to JSON as downscale_textures_larger_than; KTX keeps its member
        /// name.
        /// </summary>
        [JsonProperty("downscale_textures_larger_than")]
        public int? TextureResolutionLimit = -1;
        public KTXProcessingMode? KTX;
    }

}
