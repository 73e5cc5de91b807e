/*
 * Produces a report for one video with three entries: download size; resolution, flagged when its
 * longer side exceeds the video limit; and memory usage, flagged when its whole-megabyte value
 * exceeds the memory limit.
 */
using MeltaTro.ContentProcessingModule.ContentMetadata;
using MeltaTro.ContentProcessingModule.Types;
using MeltaTro.ContentProcessingModule.Util;
using MeltaTro.ContentProcessingModule.Validation;
using System;

namespace MeltaTro.ContentProcessingModule.Analyzer
{
    public static class VideoAnalyzer
    {
        /// <summary>
        /// metadata must be non-null because its fields are read directly; the download size entry
        /// gets no issue check.
        /// </summary>
        public static VideoContentReport CreateReport(VideoMetadata metadata, ValidationConstants validationConstants)
        {
            var report = new VideoContentReport
            {
                ContentType = ContentType.Video,
                Metadata = metadata
            };

            report.AddEntry("Download size", FormatUtil.GetFormattedSizeBytes(metadata.DownloadSize) ?? "");

            // Only the longer side is checked, so 3840x1080 is compared as 3840 against the single
            // LargestResolution limit.
            var largestResolution = Math.Max(metadata.Width, metadata.Height);
            report.AddEntry("Resolution", $"{metadata.Width}x{metadata.Height}px").AddIssue(largestResolution, validationConstants.VideoValidation?.DefaultLimits?.LargestResolution, ContentReport.CompareFunc.Greater,
                "Resolution too high. At most {1}x{1}px recommended.", "Reduce resolution to at most {1}x{1}px.", ContentReport.ReportStringFormat.NonFormattedNumber);

            // Truncating division, so 1,572,864 bytes counts as 1 MB.
            var memoryUsageMb = (int)(metadata.MemoryUsage / 1024 / 1024);
            report.AddEntry("Memory usage", FormatUtil.GetFormattedSizeBytes(metadata.MemoryUsage) ?? "").AddIssue(memoryUsageMb, validationConstants.VideoValidation?.DefaultLimits?.MemoryEstimateMb, ContentReport.CompareFunc.Greater,
                "Large memory usage. No more than {1} recommended.", "Reduce resolution or bitrate.", ContentReport.ReportStringFormat.MegabytesSize);

            return report;
        }
    }
}
