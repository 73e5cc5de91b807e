/*
 * Builds an image report with download size, resolution and memory entries. When isModelTexture is
 * true, the resolution and memory checks use the model validation limits. Download size is always
 * checked against the image limits.
 */
using System;
using MeltaTro.ContentProcessingModule.ContentMetadata;
using MeltaTro.ContentProcessingModule.Types;
using MeltaTro.ContentProcessingModule.Util;
using MeltaTro.ContentProcessingModule.Validation;
using UnityEngine;

namespace MeltaTro.ContentProcessingModule.Analyzer
{
	public static class ImageAnalyzer
	{
		public static ImageContentReport CreateReport(ImageMetadata metadata, ValidationConstants validationConstants, bool isModelTexture = false) {
			var report = new ImageContentReport
			{
				ContentType = ContentType.Image,
				Metadata = metadata
			};
			
			int fileSizeMb = (int) (metadata.DownloadSize / 1024 / 1024);
			report.AddEntry("Download size", FormatUtil.GetFormattedSizeBytes(metadata.DownloadSize) ?? string.Empty)
				.AddIssue(fileSizeMb, validationConstants.ImageValidation?.DefaultLimits?.FileSizeMb,
					ContentReport.CompareFunc.Greater, "Large download size. No more than {1} recommended.",
					format: ContentReport.ReportStringFormat.MegabytesSize, fixAction: "Reduce resolution of "+ (isModelTexture ? "model" : "texture") + ".");

			// A 4096x2048 image is checked as 4096; with isModelTexture set, that value is
			// compared to LargestTextureSide, otherwise to LargestImageSide.
			int largestSide = Math.Max(metadata.Width, metadata.Height);
			// Either branch can be null when the matching validation section or its limits are
			// absent.
			var limits = isModelTexture
				? validationConstants.ModelValidation?.DefaultLimits?.LargestTextureSide
				: validationConstants.ImageValidation?.DefaultLimits?.LargestImageSide;
			report.AddEntry("Resolution", $"{metadata.Width}x{metadata.Height}px")
				.AddIssue(largestSide, limits, ContentReport.CompareFunc.Greater,
					"Resolution too high. At most {1}x{1}px recommended.",
					fixAction: "Reduce "+ (isModelTexture ? "texture" : "image") +" resolution to at most {1}x{1}px.",
					format: ContentReport.ReportStringFormat.NonFormattedNumber);

			// Chosen the same way as the resolution limit, so a model texture is judged against
			// the model memory limit.
			var sizeLimits = isModelTexture
                ? validationConstants.ModelValidation?.DefaultLimits?.MemoryEstimateMb
                : validationConstants.ImageValidation?.DefaultLimits?.MemoryEstimateMb;
			// Truncated to whole megabytes, so 63.9 MB of estimated memory is compared as 63.
			int memoryEstimateMB = (int) (metadata.MemoryUsage / 1024 / 1024);
			report.AddEntry("Memory usage", FormatUtil.GetFormattedSizeBytes(metadata.MemoryUsage) ?? string.Empty)
				.AddIssue(memoryEstimateMB, sizeLimits,
					ContentReport.CompareFunc.Greater, "Large memory usage. No more than {1} recommended.",
					fixAction: "Reduce "+ (isModelTexture ? "texture" : "image") +" resolution.", format: ContentReport.ReportStringFormat.MegabytesSize);

			return report;
		}
	}
}
