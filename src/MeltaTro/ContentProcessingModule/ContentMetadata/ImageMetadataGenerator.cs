/*
 * Builds image metadata from a file or from a stream. The path overload takes the name, lower-case
 * extension and size from the file and passes an open stream to the static overload. That overload
 * reads the image header for size and bit depth, then adds a memory estimate. The model generator
 * also calls the static overload for embedded textures.
 */
using System.IO;
using System.Threading.Tasks;
using MeltaTro.ContentProcessingModule.Util;
using StbImageSharp;

namespace MeltaTro.ContentProcessingModule.ContentMetadata
{
    public class ImageMetadataGenerator : MetadataGenerator
    {
        public override async Task<Metadata> Generate(string contentPath, string contentName = null)
        {
            var fileInfo = new FileInfo(contentPath);
            using var stream = File.OpenRead(contentPath);
            // All the work runs synchronously before the await, while the stream is still open. A
            // ".PNG" file gives format "png" and MimeType "image/png".
            return await Task.FromResult(Generate(stream, contentName ?? fileInfo.Name, fileInfo.Extension.TrimStart('.').ToLower(), fileInfo.Length));
        }

        /// <summary>
        /// Reads only the image header; a format StbImageSharp cannot read (KTX2, for one) gives
        /// 0x0 and no memory estimate.
        /// </summary>
        public static ImageMetadata Generate(Stream stream, string contentName, string format, long downloadSize)
        {
            var info = ImageInfo.FromStream(stream);
            // BitsPerPixel multiplies colour components by bits per channel, so RGBA at 8 bits
            // gives 32.
            var metadata = new ImageMetadata
            {
                ContentType = Types.ContentType.Image,
                ContentName = contentName,
                DownloadSize = downloadSize,
                MimeType = $"image/{format}",
                Format = format,
                Width = info?.Width ?? 0,
                Height = info?.Height ?? 0,
                BitsPerPixel = info == null ? 0 : (int)info.Value.ColorComponents * info.Value.BitsPerChannel
            };
            // Set after the initializer because it needs Width and Height: a 1920x1080 image gives
            // 1920 × 1080 × 4 = 8,294,400 bytes.
            metadata.MemoryUsage = MemoryEstimates.CalculateImageEstimate(metadata.Width, metadata.Height);
            return metadata;
        }
    }
}
