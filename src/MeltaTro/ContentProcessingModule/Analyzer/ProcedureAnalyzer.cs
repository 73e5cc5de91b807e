/*
 * Builds the report for a whole procedure. It first runs the model, image, video and audio
 * analyzers on each contained item and stores their reports, then checks procedure-wide totals for
 * download size, memory, triangles and drawcalls against the procedure limits. The same validation
 * constants flow into every child analyzer, so each child is judged by the limits its analyzer
 * reads, while the totals use ProcedureValidation.
 */
using MeltaTro.ContentProcessingModule.ContentMetadata;
using MeltaTro.ContentProcessingModule.Util;
using MeltaTro.ContentProcessingModule.Validation;

namespace MeltaTro.ContentProcessingModule.Analyzer
{
    public static class ProcedureAnalyzer
    {
        public static ProcedureContentReport CreateReport(ProcedureMetadata metadata, ValidationConstants validationConstants)
        {
            var report = new ProcedureContentReport {
                ContentType = Types.ContentType.Procedure,
                Metadata = metadata
            };

            // Each model gets its full report, with nested texture and animation reports.
            foreach (var modelMetadata in metadata.Models) {
                report.ModelReports.Add(ModelAnalyzer.CreateReport(modelMetadata, validationConstants));
            }
            foreach (var imageMetadata in metadata.Images) {
                // Procedure images are no model textures, so they are held to the image limits.
                report.ImageReports.Add(ImageAnalyzer.CreateReport(imageMetadata, validationConstants, isModelTexture: false));
            }
            foreach (var videoMetadata in metadata.Videos) {
                var videoReport = VideoAnalyzer.CreateReport(videoMetadata, validationConstants);
                report.VideoReports.Add(videoReport);
            }
            foreach (var audioMetadata in metadata.Audio) {
                report.AudioReports.Add(AudioAnalyzer.CreateReport(audioMetadata, validationConstants));
            }

            // Bytes are truncated to whole megabytes before the comparison; for example, 3,670,016
            // bytes (3.5 MB) compares as 3. The value and the limit are then shown through the
            // megabyte format.
            var downloadSizeInMb = (int)(metadata.DownloadSize / 1024 / 1024);
            report.AddEntry("Download size", FormatUtil.GetFormattedSizeBytes(metadata.DownloadSize) ?? "")
                .AddIssue(downloadSizeInMb, validationConstants.ProcedureValidation?.DefaultLimits?.DownloadSizeMb, ContentReport.CompareFunc.Greater, "Large download size. No more than {1} recommended.", "Inspect individual content's download size.", ContentReport.ReportStringFormat.MegabytesSize);

            var memorySizeInMb = (int)(metadata.MemoryUsage / 1024 / 1024);
            report.AddEntry("Memory usage", FormatUtil.GetFormattedSizeBytes(metadata.MemoryUsage) ?? "")
                .AddIssue(memorySizeInMb, validationConstants.ProcedureValidation?.DefaultLimits?.MemoryEstimateMb, ContentReport.CompareFunc.Greater, "Large memory usage. No more than {1} recommended.", "Inspect individual content's memory usage.", ContentReport.ReportStringFormat.MegabytesSize);

            // These checks use scene-wide totals, and a null ProcedureValidation or DefaultLimits
            // turns each of them into a 'Could not get value' warning.
            report.AddEntry("Tris", $"{metadata.TotalTriangles:N0}")
                .AddIssue(metadata.TotalTriangles, validationConstants.ProcedureValidation?.DefaultLimits?.TriangleCnt, ContentReport.CompareFunc.Greater, "Scene too complex.", "Scene has {0} triangles in total. Reduce scene to at most {1} triangles.");
            report.AddEntry("Drawcalls", $"{metadata.TotalDrawCalls:N0}")
                .AddIssue(metadata.TotalDrawCalls, validationConstants.ProcedureValidation?.DefaultLimits?.DrawcallCnt, ContentReport.CompareFunc.Greater, "Scene too complex.", "Scene requires {0} drawcalls. For performance reasons, total number of drawcalls should be at most {1}.");
            return report;
        }
    }
}
