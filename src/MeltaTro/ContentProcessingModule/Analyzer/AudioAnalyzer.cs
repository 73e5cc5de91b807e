/*
 * Builds an audio report from already-gathered metadata, adding a download-size entry and a
 * memory-usage entry, each checked against the audio default limits.
 */
using MeltaTro.ContentProcessingModule.ContentMetadata;
using MeltaTro.ContentProcessingModule.Types;
using MeltaTro.ContentProcessingModule.Util;
using MeltaTro.ContentProcessingModule.Validation;

namespace MeltaTro.ContentProcessingModule.Analyzer
{
	public static class AudioAnalyzer
	{
		public static AudioContentReport CreateReport(AudioMetadata metadata, ValidationConstants validationConstants)
		{
			var report = new AudioContentReport
			{
				ContentType = ContentType.Audio,
				Metadata = metadata
			};

			// Bytes are turned into whole megabytes by truncation, so 5,767,168 bytes (5.5 MiB) is
			// checked as 5 while the entry text still shows the exact size.
			int fileSizeMB = (int) (metadata.DownloadSize / 1024 / 1024);
			report.AddEntry("Download size", FormatUtil.GetFormattedSizeBytes(metadata.DownloadSize) ?? "")
				.AddIssue(fileSizeMB, validationConstants.AudioValidation?.DefaultLimits?.FileSizeMb, ContentReport.CompareFunc.Greater,
					"Large download size. No more than {1} recommended.",
					format: ContentReport.ReportStringFormat.MegabytesSize);

			int memoryEstimateMB = (int) (metadata.MemoryUsage / 1024 / 1024);
			report.AddEntry("Memory usage", FormatUtil.GetFormattedSizeBytes(metadata.MemoryUsage) ?? "")
				.AddIssue(memoryEstimateMB, validationConstants.AudioValidation?.DefaultLimits?.MemoryEstimateMb, ContentReport.CompareFunc.Greater,
					"Large memory usage. No more than {1} recommended.",
					format: ContentReport.ReportStringFormat.MegabytesSize);

			return report;
		}
	}
}
