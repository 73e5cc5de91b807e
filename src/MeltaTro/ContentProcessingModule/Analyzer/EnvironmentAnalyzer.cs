/*
 * Builds an environment report with download size, memory usage and triangle count entries. Each
 * entry is checked against the environment default limits, and a missing limit setting reaches
 * AddIssue as null.
 */
using System;
using MeltaTro.ContentProcessingModule.ContentMetadata;
using MeltaTro.ContentProcessingModule.Types;
using MeltaTro.ContentProcessingModule.Util;
using MeltaTro.ContentProcessingModule.Validation;

namespace MeltaTro.ContentProcessingModule.Analyzer
{
	public static class EnvironmentAnalyzer
	{
		public static EnvironmentReport CreateReport(EnvironmentMetadata metadata, ValidationConstants validationConstants)
		{
			var report = new EnvironmentReport
			{
				ContentType = ContentType.Environment,
				Metadata = metadata
			};

			// Download Size
			int fileSizeMB = (int) (metadata.DownloadSize / 1024 / 1024);
			report.AddEntry("Download size", FormatUtil.GetFormattedSizeBytes(metadata.DownloadSize) ?? "")
				.AddIssue(fileSizeMB, validationConstants.EnvironmentValidation?.DefaultLimits?.FileSizeMb,
					ContentReport.CompareFunc.Greater, "Large download size. No more than {1} recommended.",
					format: ContentReport.ReportStringFormat.MegabytesSize);

			// Memory Usage
			int memoryEstimateMB = (int) (metadata.MemoryUsage / 1024 / 1024);
			report.AddEntry("Memory usage", FormatUtil.GetFormattedSizeBytes(metadata.MemoryUsage) ?? "")
				.AddIssue(memoryEstimateMB, validationConstants.EnvironmentValidation?.DefaultLimits?.MemoryEstimateMb,
					ContentReport.CompareFunc.Greater, "Large memory usage. No more than {1} recommended.",
					fixAction: "Reduce resolution.", format: ContentReport.ReportStringFormat.MegabytesSize);

			// Tris
			report.AddEntry("Tris", $"{metadata.TotalPolygons:N0}")
				.AddIssue(metadata.TotalPolygons, validationConstants.EnvironmentValidation?.DefaultLimits?.TotalTriCnt,
					ContentReport.CompareFunc.Greater, "Model is very complex. This may degrade performance. At most {1} triangles recommended.",
					"Model has {0} trianges. Reduce model to at most {1} trianges.");

			return report;
		}
	}
}
