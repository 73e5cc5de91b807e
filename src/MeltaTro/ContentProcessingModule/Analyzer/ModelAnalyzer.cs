/*
 * Builds the report for one model. Child reports for each texture and animation come first, then
 * one entry per measured figure, each checked against the model limits from the validation
 * constants through ReportEntry.AddIssue. Sizes are compared in whole megabytes, while counts are
 * compared as they are. A physical-size check flags bounds outside a minimum and a maximum, and
 * used extensions missing from the supported list give warnings. The same constants object is
 * passed to the texture analysis, so nested reports draw on one set of limits.
 */
using MeltaTro.ContentProcessingModule.ContentMetadata;
using MeltaTro.ContentProcessingModule.Util;
using MeltaTro.ContentProcessingModule.Validation;
using System.Linq;

namespace MeltaTro.ContentProcessingModule.Analyzer
{
    public static class ModelAnalyzer {

        public static ModelContentReport CreateReport(ModelMetadata metadata, ValidationConstants validationConstants)
        {
            var report = new ModelContentReport {
                ContentType = Types.ContentType.Model,
                Metadata = metadata,
            };
            // When ModelValidation or its DefaultLimits is null, every limit below is null, so
            // each AddIssue call records a 'Could not get value' warning instead of comparing.
            var defaultLimits = validationConstants.ModelValidation?.DefaultLimits;

            foreach (var textureMetadata in metadata.Textures) {
                report.TextureReports.Add(ImageAnalyzer.CreateReport(textureMetadata, validationConstants));
            }
            foreach (var animationMetadata in metadata.Animations) {
                report.AnimationReports.Add(AnimationAnalyzer.CreateReport(animationMetadata));
            }

            // Bytes become whole megabytes by truncation before the comparison, so fractions below
            // the next megabyte are ignored; for example, 5,767,168 bytes (5.5 MB) gives 5.
            var downloadMb = (int)(metadata.DownloadSize / 1024 / 1024);
            report.AddEntry("Download size", FormatUtil.GetFormattedSizeBytes(metadata.DownloadSize) ?? "")
                .AddIssue(downloadMb, defaultLimits?.FileSizeMb, ContentReport.CompareFunc.Greater, "Large download size. No more than {1} recommended.", "Reduce texture resolutions and model complexity.", ContentReport.ReportStringFormat.MegabytesSize);

            var memorySizeMb = (int)(metadata.MemoryUsage / 1024 / 1024);
            report.AddEntry("Memory usage", FormatUtil.GetFormattedSizeBytes(metadata.MemoryUsage) ?? "")
                .AddIssue(memorySizeMb, defaultLimits?.MemoryEstimateMb, ContentReport.CompareFunc.Greater, "Large memory usage. No more than {1} recommended.", "Reduce model complexity.", ContentReport.ReportStringFormat.MegabytesSize);
                
            report.AddEntry("Tris", $"{metadata.TriangleCount:N0}")
                .AddIssue(metadata.TriangleCount, defaultLimits?.TriangleCnt, ContentReport.CompareFunc.Greater, "Model is very complex. This may degrade performance. At most {1} triangles recommended.", "Model has {0} triangles. Reduce model to at most {1} triangles.");
            report.AddEntry("Meshes", $"{metadata.MeshCount:N0}")
                .AddIssue(metadata.MeshCount, defaultLimits?.MeshCnt, ContentReport.CompareFunc.Greater, "Model is very complex. This may degrade performance. At most {1} meshes recommended.", "Model has {0} meshes. Reduce model to at most {1} meshes.");
            // Morph targets are only displayed; no limit is checked for them.
            report.AddEntry("Morph targets per mesh", $"{metadata.MorphTargetCount:N0}");
            report.AddEntry("Drawcalls", $"{metadata.DrawCallCount:N0}")
                .AddIssue(metadata.DrawCallCount, defaultLimits?.DrawCalls, ContentReport.CompareFunc.Greater, "Model is very complex. This may degrade performance. At most {1} drawcalls recommended.", "Model requires {0} drawcalls. For performance reasons, drawcalls per model should be at most {1}.");

            // One entry with no value collects the size and extension issues.
            var others = report.AddEntry("Others");
            var sizeMaybe = metadata.Bounds?.Size?.Length();
            // Missing bounds count as size 0, which falls below any positive minimum and reports
            // the model as too small.
            var size = sizeMaybe == null ? 0 : (float)sizeMaybe;
            others.AddIssue(size, defaultLimits?.DiagonalSizeMetersMin, ContentReport.CompareFunc.Less, $"Physical size too small ({metadata.Bounds?.Size?.X ?? 0:F1}x{metadata.Bounds?.Size?.Y ?? 0:F1}x{metadata.Bounds?.Size?.Z ?? 0:F1}).", "Diagonal length is smaller than {1} meters. Did you export model correctly using metric scale?");
            others.AddIssue(size, defaultLimits?.DiagonalSizeMetersMax, ContentReport.CompareFunc.Greater, $"Physical size too large ({metadata.Bounds?.Size?.X ?? 0:F1}x{metadata.Bounds?.Size?.Y ?? 0:F1}x{metadata.Bounds?.Size?.Z ?? 0:F1}).", "Diagonal length is larger than {1} meters. Did you export model correctly using metric scale?");

            // If defaultLimits is null, the Contains result is null rather than false, so no
            // extension warnings are added; otherwise each extension absent from
            // SupportedExtensions gives one warning.
            foreach (var extension in metadata.ExtensionsUsed.Where((extension) => defaultLimits?.SupportedExtensions.Contains(extension) == false)) {
                others.AddIssue(IssueSeverity.Warning, "Unsupported extension might make the model appear different (" + extension + ")");
            }

            return report;
        }
    }
}
