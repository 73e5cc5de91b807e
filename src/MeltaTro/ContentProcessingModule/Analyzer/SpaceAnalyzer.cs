/*
 * Builds a report for a whole space by running a per-item analyzer over each procedure, model,
 * image, video and document metadata entry, plus the optional environment, and collecting the
 * non-null results in the SpaceReport's lists. Once all child reports are in, a summary is derived
 * from them: memory and download totals, draw calls and triangles, each checked against the space
 * limits from ValidationConstants. UpdatePerformanceEvaluation then rolls the summary issues into
 * a Poor, Average or Good rating, leaving out those recorded as missing-information warnings. It
 * is public so the rating can be recomputed after summary issues change.
 */
using MeltaTro.ContentProcessingModule.ContentMetadata;
using MeltaTro.ContentProcessingModule.Util;
using MeltaTro.ContentProcessingModule.Validation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeltaTro.ContentProcessingModule.Analyzer
{
    public static class SpaceAnalyzer
    {
        /// <summary>
        /// Every list argument must be non-null because each one is enumerated; environmentMetadata
        /// may be null. The summary totals are read back from the report's lists, not from these
        /// arguments, so all child reports must be added before the summary.
        /// </summary>
        public static SpaceReport CreateReport(
            List<ProcedureMetadata> procedureMetadata,
            List<ModelMetadata> modelMetadata,
            List<ImageMetadata> imageMetadata,
            List<VideoMetadata> videoMetadata,
            List<DocumentMetadata> documentMetadata,
            EnvironmentMetadata environmentMetadata,
            ValidationConstants validationConstants)
        {
            var report = new SpaceReport
            {
                ContentType = Types.ContentType.Space,
            };

            AddProcedureReports(report, procedureMetadata, validationConstants);
            AddModelReports(report, modelMetadata, validationConstants);
            AddImageReports(report, imageMetadata, validationConstants);
            AddVideoReports(report, videoMetadata, validationConstants);
            AddDocumentReports(report, documentMetadata, validationConstants);
            AddEnvironmentReport(report, environmentMetadata, validationConstants);

            // Must stay last: the summary sums over the child reports built above, so calling it
            // earlier would leave their values out.
            AddSummaryReport(report, validationConstants);

            return report;
        }

        private static void AddSummaryReport(SpaceReport report, ValidationConstants validationConstants)
        {
            report.Summary = new SpaceReportSummary();

            // Starts as a placeholder; UpdatePerformanceEvaluation at the end replaces the value
            // and attaches the rollup issue.
            report.Summary.PerformanceEvaluationEntry = report.AddEntry("Performance evaluation", "N/A");

            var totalMemoryUsage = GetTotalMemoryUsage(report);
            // Bytes become whole megabytes by truncating integer division, e.g. 5,767,168 bytes
            // gives 5 MB, so a total less than 1 MB above a limit is not caught by the Greater
            // comparison.
            var totalMemoryUsageMb = (int)(totalMemoryUsage / 1024 / 1024);
            // The displayed string keeps the exact byte count; only the issue check uses the
            // truncated MB value.
            report.Summary.MemoryUsageEntry = report.AddEntry("Memory usage", FormatUtil.GetFormattedSizeBytes(totalMemoryUsage) ?? "");
            report.Summary.MemoryUsageEntry.AddIssue(totalMemoryUsageMb, validationConstants.SpaceValidation?.DefaultLimits?.MemoryEstimateMb, ContentReport.CompareFunc.Greater,
                "Large memory usage. No more than {1} recommended.", "Inspect space content for more details.", ContentReport.ReportStringFormat.MegabytesSize);

            var totalDownloadSize = GetTotalDownloadSize(report);
            // Same truncation as memory: 10,485,759 bytes becomes 9 MB.
            var totalDownloadSizeMb = (int)(totalDownloadSize / 1024 / 1024);
            report.Summary.DownloadSizeEntry = report.AddEntry("Download size", FormatUtil.GetFormattedSizeBytes(totalDownloadSize) ?? "");
            report.Summary.DownloadSizeEntry.AddIssue(totalDownloadSizeMb, validationConstants.SpaceValidation?.DefaultLimits?.DownloadSizeMb, ContentReport.CompareFunc.Greater,
                "Large download size. No more than {1} recommended.", "Inspect space content for more details.", ContentReport.ReportStringFormat.MegabytesSize);

            // FPS is not measured here, so the entry stays N/A and carries no issue.
            report.Summary.FpsEntry = report.AddEntry("FPS (current device)", "N/A");

            // Check Drawcalls
            var totalDrawcallsCount = GetTotalDrawcalls(report);
            // N0 groups thousands with no decimals, e.g. 12345 shows as 12,345 under an en-US
            // culture.
            report.Summary.DrawcallsEntry = report.AddEntry("Drawcalls", $"{totalDrawcallsCount:N0}");
            report.Summary.DrawcallsEntry.AddIssue(totalDrawcallsCount, validationConstants.SpaceValidation?.DefaultLimits?.DrawcallCnt, ContentReport.CompareFunc.Greater,
                "High number of drawcalls. This will affect performance. No more than {1} drawcalls recommended. Consider reducing number of materials.",
                "Inspect space content for more details.", ContentReport.ReportStringFormat.Default);
            // A model metadata Version of -1 marks counts treated as missing; the resulting
            // warning is kept apart so the rating can ignore it.
            var drawcallsVersionIssue = report.ModelReports.Any(modelReport => modelReport.Metadata.Version == -1);
            if (drawcallsVersionIssue)
            {
                var missingInfoIssue = report.Summary.DrawcallsEntry.AddIssue(
                    IssueSeverity.Warning,
                    "Some content has missing drawcalls information.",
                    fixInstructions: null
                );
                // This registration is what keeps the issue out of UpdatePerformanceEvaluation;
                // without it, missing data alone would drop the rating to Average.
                report.Summary.MissingInfoIssues.Add(missingInfoIssue);
            }

            var totalTris = GetTotalTris(report);
            report.Summary.TrisEntry = report.AddEntry("Tris", $"{totalTris:N0}");
            report.Summary.TrisEntry.AddIssue(totalTris, validationConstants.SpaceValidation?.DefaultLimits?.TriangleCnt, ContentReport.CompareFunc.Greater,
                "Large number of triangles. This will affect performance. No more than {1} triangles recommended.", null, ContentReport.ReportStringFormat.Default);
            // Same condition as the draw-call check, evaluated again so the triangles entry gets
            // its own separate warning.
            var trisVersionIssue = report.ModelReports.Any(modelReport => modelReport.Metadata.Version == -1);
            if (trisVersionIssue)
            {
                var missingInfoIssue = report.Summary.TrisEntry.AddIssue(
                    IssueSeverity.Warning,
                    "Some content has missing triangles information.",
                    fixInstructions: null
                );
                report.Summary.MissingInfoIssues.Add(missingInfoIssue);
            }

            // Runs after every summary entry exists, because the rating reads the issues of all of
            // them.
            UpdatePerformanceEvaluation(report);
        }

        /// <summary>
        /// Can be called again after summary issues change; the rating reflects only the issues
        /// present at the time of the call.
        /// </summary>
        public static void UpdatePerformanceEvaluation(SpaceReport report)
        {
            // Drops the previous rollup issue so repeated calls do not stack copies, and keeps the
            // old rollup out of the gathered issues if AllEntries returns this entry.
            report.Summary.PerformanceEvaluationEntry.Issues.Clear();

            // Concatenates the issues of every summary entry and removes any listed in
            // MissingInfoIssues; filtering at each step gives the same result as filtering once at
            // the end. List.Contains matches by Issue equality.
            var issuesWithoutMissingInfo = report.Summary.AllEntries().Aggregate(new List<Issue>(), (current, entry) => current.Concat(entry.Issues).Where(issue => !report.Summary.MissingInfoIssues.Contains(issue)).ToList());

            var warningIssues = issuesWithoutMissingInfo.Where(issue => issue.Severity == IssueSeverity.Warning).ToList();

            // Any Error gives Poor, otherwise any Warning gives Average, otherwise Good; Info
            // issues never lower the rating. For example, a memory warning plus a
            // missing-triangles warning gives Average, while the missing-triangles warning alone
            // gives Good.
            if (issuesWithoutMissingInfo.Where(issue => issue.Severity == IssueSeverity.Error).ToList().Any())
            {
                report.Summary.PerformanceEvaluationEntry.FormattedValue = "Poor";
                // The rollup text is built from all counted issues, including lower-severity ones,
                // not only the errors.
                report.Summary.PerformanceEvaluationEntry.AddIssue(IssueSeverity.Error, Issue.GetText(issuesWithoutMissingInfo), null);
            }
            else if (warningIssues.Any())
            {
                report.Summary.PerformanceEvaluationEntry.FormattedValue = "Average";
                report.Summary.PerformanceEvaluationEntry.AddIssue(IssueSeverity.Warning, Issue.GetText(issuesWithoutMissingInfo), null);
            }
            else
            {
                report.Summary.PerformanceEvaluationEntry.FormattedValue = "Good";
            }
        }

        /// <summary>
        /// This helper and the next four follow one pattern: analyze each metadata item and drop a
        /// null result, so the report lists hold only reports that were produced.
        /// </summary>
        private static void AddProcedureReports(SpaceReport spaceReport, List<ProcedureMetadata> procedureMetadata, ValidationConstants validationConstants)
        {
            foreach (var metadata in procedureMetadata)
            {
                var report = ProcedureAnalyzer.CreateReport(metadata, validationConstants);
                if (report == null)
                {
                    continue;
                }

                spaceReport.ProcedureReports.Add(report);
            }
        }

        private static void AddModelReports(SpaceReport spaceReport, List<ModelMetadata> modelMetadata, ValidationConstants validationConstants)
        {
            foreach (var metadata in modelMetadata)
            {
                var report = ModelAnalyzer.CreateReport(metadata, validationConstants);
                if (report == null)
                {
                    continue;
                }

                spaceReport.ModelReports.Add(report);
            }
        }

        private static void AddImageReports(SpaceReport spaceReport, List<ImageMetadata> imageMetadata, ValidationConstants validationConstants)
        {
            foreach (var metadata in imageMetadata)
            {
                var report = ImageAnalyzer.CreateReport(metadata, validationConstants, false);
                if (report == null)
                {
                    continue;
                }

                spaceReport.ImageReports.Add(report);
            }
        }

        private static void AddVideoReports(SpaceReport spaceReport, List<VideoMetadata> videoMetadata, ValidationConstants validationConstants)
        {
            foreach (var metadata in videoMetadata)
            {
                var report = VideoAnalyzer.CreateReport(metadata, validationConstants);
                if (report == null)
                {
                    continue;
                }

                spaceReport.VideoReports.Add(report);
            }
        }

        private static void AddDocumentReports(SpaceReport spaceReport, List<DocumentMetadata> documentMetadata, ValidationConstants validationConstants)
        {
            foreach (var metadata in documentMetadata)
            {
                var report = DocumentAnalyzer.CreateReport(metadata, validationConstants);
                if (report == null)
                {
                    continue;
                }

                spaceReport.DocumentReports.Add(report);
            }
        }

        private static void AddEnvironmentReport(SpaceReport spaceReport, EnvironmentMetadata environmentMetadata, ValidationConstants validationConstants)
        {
            // Without an environment, EnvironmentReport stays unset, and the environment getters
            // below then contribute 0 through their null-conditional reads.
            if (environmentMetadata == null)
            {
                return;
            }

            spaceReport.EnvironmentReport = EnvironmentAnalyzer.CreateReport(environmentMetadata, validationConstants);
        }

        private static long GetTotalMemoryUsage(SpaceReport spaceReport)
        {
            return GetContentMemoryUsage(spaceReport) + GetEnvironmentMemoryUsage(spaceReport);
        }

        private static long GetTotalDownloadSize(SpaceReport spaceReport)
        {
            return GetContentDownloadSize(spaceReport) + GetEnvironmentDownloadSize(spaceReport);
        }

        private static int GetTotalDrawcalls(SpaceReport spaceReport)
        {
            // Don't include environment draw calls.
            return GetContentDrawcalls(spaceReport);
        }

        /// <summary>
        /// Unlike draw calls, triangles include the environment's TotalPolygons.
        /// </summary>
        private static int GetTotalTris(SpaceReport spaceReport)
        {
            return GetContentTris(spaceReport) + GetEnvironmentTris(spaceReport);
        }

        /// <summary>
        /// Public content-only totals over procedures, models, images, videos and documents; the
        /// GetTotal helpers add the environment values separately.
        /// </summary>
        public static long GetContentMemoryUsage(SpaceReport spaceReport)
        {
            return GetAllContentMetadata(spaceReport).Aggregate(0L, (current, metadata) => current + metadata.MemoryUsage);
        }

        public static long GetContentDownloadSize(SpaceReport spaceReport)
        {
            return GetAllContentMetadata(spaceReport).Aggregate(0L, (current, metadata) => current + metadata.DownloadSize);
        }

        /// <summary>
        /// Procedures contribute TotalDrawCalls and models DrawCallCount; images, videos and
        /// documents add nothing. For example, one procedure with 40 and two models with 10 and 15
        /// give 65.
        /// </summary>
        public static int GetContentDrawcalls(SpaceReport spaceReport)
        {
            return spaceReport.ProcedureReports.Aggregate(0, (current, report) => current + report.Metadata?.TotalDrawCalls ?? 0) +
                spaceReport.ModelReports.Aggregate(0, (current, report) => current + report.Metadata?.DrawCallCount ?? 0);
        }

        public static int GetContentTris(SpaceReport spaceReport)
        {
            return spaceReport.ProcedureReports.Aggregate(0, (current, report) => current + report.Metadata?.TotalTriangles ?? 0) +
                spaceReport.ModelReports.Aggregate(0, (current, report) => current + report.Metadata?.TriangleCount ?? 0);
        }

        private static long GetEnvironmentMemoryUsage(SpaceReport spaceReport)
        {
            return spaceReport.EnvironmentReport?.Metadata?.MemoryUsage ?? 0;
        }

        private static long GetEnvironmentDownloadSize(SpaceReport spaceReport)
        {
            return spaceReport.EnvironmentReport?.Metadata?.DownloadSize ?? 0;
        }

        private static int GetEnvironmentTris(SpaceReport spaceReport)
        {
            return spaceReport.EnvironmentReport?.Metadata?.TotalPolygons ?? 0;
        }

        /// <summary>
        /// Gathers the Metadata of all five content report lists in this order. Environment
        /// metadata is not included, so its memory and download size enter only through the
        /// environment getters.
        /// </summary>
        private static List<Metadata> GetAllContentMetadata(SpaceReport spaceReport)
        {
            return new List<Metadata>()
                .Concat(spaceReport.ProcedureReports.Select(report => report.Metadata))
                .Concat(spaceReport.ModelReports.Select(report => report.Metadata))
                .Concat(spaceReport.ImageReports.Select(report => report.Metadata))
                .Concat(spaceReport.VideoReports.Select(report => report.Metadata))
                .Concat(spaceReport.DocumentReports.Select(report => report.Metadata))
                .ToList();
        }
    }
}
