/*
 * Builds metadata for a PDF by opening it with PdfPig, counting its pages and sizing the first
 * page. That size is doubled and capped so its longer side is at most 2048. The scaled size and
 * the file length feed the memory estimate.
 */
using MeltaTro.ContentProcessingModule.Util;

using System.IO;
using System.Threading.Tasks;

using UglyToad.PdfPig;

namespace MeltaTro.ContentProcessingModule.ContentMetadata
{
    public class DocumentMetadataGenerator : MetadataGenerator
    {
        private const int MaxPageSize = 2048;
        private const float PageScale = 2;

        public override async Task<Metadata> Generate(string contentPath, string contentName = null)
        {
            using PdfDocument pdfDocument = PdfDocument.Open(contentPath);
            FileInfo fileInfo = new FileInfo(contentPath);
            DocumentMetadata metadata = new DocumentMetadata
            {
                ContentType = Types.ContentType.Document,
                ContentName = contentName ?? fileInfo.Name,
                DownloadSize = fileInfo.Length,
                Width = GetScaledPdfSize(pdfDocument).width,
                Height = GetScaledPdfSize(pdfDocument).height,
                PageCount = pdfDocument.NumberOfPages,
                MimeType = "application/pdf",

            };
            metadata.MemoryUsage = MemoryEstimates.CalculatePdfEstimate(fileInfo.Length, metadata.Width, metadata.Height);

            // All the work above is synchronous, so the result is wrapped in an already completed
            // task.
            return await Task.FromResult(metadata);
        }

        /// <summary>
        /// Example: a 612x792 page becomes 1224x1584, which is kept. A 1500x1000 page becomes
        /// 3000x2000, which is capped to 2048x1365 because the cast truncates.
        /// </summary>
        private (int width, int height) GetScaledPdfSize(PdfDocument pdfDocument)
        {

            var pdfWidth = (pdfDocument.GetPage(1).Width) * PageScale;//Width and height of PdfPig return 72 units per inch
            var pdfHeight = (pdfDocument.GetPage(1).Height) * PageScale;

            // A square page over the cap fails this test because width is not greater than height,
            // and the next branch returns 2048x2048.
            if ((pdfWidth > MaxPageSize) && (pdfWidth > pdfHeight)) // largest axis is width
            {
                return (MaxPageSize, (int)(MaxPageSize * pdfHeight / pdfWidth));// width is limited 
            }

            if (pdfHeight > MaxPageSize) // largest axis is height
            {
                return ((int)(MaxPageSize * pdfWidth / pdfHeight), MaxPageSize);// height is limited 
            }

            return ((int)(pdfWidth), (int)(pdfHeight));// no downscale
        }
    }
}
