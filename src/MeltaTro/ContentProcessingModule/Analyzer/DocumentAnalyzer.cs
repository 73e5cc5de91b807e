/*
 * Builds a document report from its metadata with three entries: download size, resolution and
 * memory usage. Each entry is checked against the document default limits.
 */
using System;
using MeltaTro.ContentProcessingModule.ContentMetadata;
using MeltaTro.ContentProcessingModule.Types;
using MeltaTro.ContentProcessingModule.Util;
using MeltaTro.ContentProcessingModule.Validation;
using UnityEngine;

namespace MeltaTro.ContentProcessingModule.Analyzer
{
	public static class DocumentAnalyzer
	{
		public static DocumentContentReport CreateReport(DocumentMetadata metadata, ValidationConstants validationConstants) {
			var report = new DocumentContentReport
			{
				ContentType = ContentType.Document,
				Metadata = metadata
			};
			
			// Whole megabytes after truncation; for example, 12,900,000 bytes gives 12.
			int fileSizeMb = (int) (metadata.DownloadSize / 1024 / 1024);
			report.AddEntry("Download size", FormatUtil.GetFormattedSizeBytes(metadata.DownloadSize) ?? string.Empty)
				.AddIssue(fileSizeMb, validationConstants.DocumentValidation?.DefaultLimits?.FileSizeMb,
					ContentReport.CompareFunc.Greater, "Large download size. No more than {1} recommended.",
					format: ContentReport.ReportStringFormat.MegabytesSize);

			// Only the longer side is checked, so a 3000x2000 page is compared as 3000 and the
			// limit acts as a square bound, matching the {1}x{1} wording.
			int largestSide = Math.Max(metadata.Width, metadata.Height);
			report.AddEntry("Resolution", $"{metadata.Width}x{metadata.Height}px")
				.AddIssue(largestSide, validationConstants.DocumentValidation?.DefaultLimits?.LargestResolution,
					ContentReport.CompareFunc.Greater, "Resolution too high. At most {1}x{1}px recommended.",
					fixAction: "Reduce resolution to at most {1}x{1}px.", format: ContentReport.ReportStringFormat.NonFormattedNumber);

			// The memory figure comes from the metadata and is truncated to megabytes the same way
			// as the download size, so 40.8 MB is compared as 40.
			int memoryEstimateMB = (int) (metadata.MemoryUsage / 1024 / 1024);
			report.AddEntry("Memory usage", FormatUtil.GetFormattedSizeBytes(metadata.MemoryUsage) ?? string.Empty)
				.AddIssue(memoryEstimateMB, validationConstants.DocumentValidation?.DefaultLimits?.MemoryEstimateMb,
					ContentReport.CompareFunc.Greater, "Large memory usage. No more than {1} recommended.",
					fixAction: "Reduce resolution.", format: ContentReport.ReportStringFormat.MegabytesSize);

			return report;
		}
	}
}
