/*
 * Tests the content-processing module end to end: one JSON string of limits is parsed and drives
 * the image, document and video file checks. Metadata generated from real PDF and MP4 files feeds
 * the per-type analyzers and the space analyzer. Report entries are checked against warning and
 * error thresholds. Asynchronous metadata generation is completed by running the engine loop
 * through Await, and the constructor sets real-time mode and the ffprobe path before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeltaTro.ContentProcessingModule.Analyzer;
using MeltaTro.ContentProcessingModule.ContentMetadata;
using MeltaTro.ContentProcessingModule.Types;
using MeltaTro.ContentProcessingModule.Validation;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    public class ContentProcessingTests : TestBase
    {
        /// <summary>
        /// Limits in the parser's JSON shape: each file type has header bytes at an offset and a 1
        /// MB size cap, and the other sections give warning and error thresholds. The document
        /// largest-resolution pair, Warning 1024 and Error 4096, is why the 1190 by 1684 PDF below
        /// is expected to warn but not to error.
        /// </summary>
        const string Limits = @"{
            ""ImageValidation"": { ""FileRequirements"": { ""PNG"": { ""Header"": { ""Offset"": 0, ""Bytes"": ""89504E47"" }, ""FileSizeMbMax"": 1 } } },
            ""DocumentValidation"": { ""FileRequirements"": { ""PDF"": { ""Header"": { ""Offset"": 0, ""Bytes"": ""25504446"" }, ""FileSizeMbMax"": 1 } },
                ""DefaultLimits"": { ""LargestResolution"": { ""Warning"": 1024, ""Error"": 4096 } } },
            ""VideoValidation"": { ""FileRequirements"": { ""MP4"": { ""Header"": { ""Offset"": 4, ""Bytes"": ""66747970"" }, ""FileSizeMbMax"": 1 } },
                ""DefaultLimits"": { ""LargestResolution"": { ""Warning"": 1920, ""Error"": 3840 }, ""MemoryEstimateMb"": { ""Warning"": 100 } } },
            ""SpaceValidation"": { ""DefaultLimits"": { ""DownloadSizeMb"": { ""Warning"": 50 }, ""MemoryEstimateMb"": { ""Warning"": 5, ""Error"": 50 },
                ""TriangleCnt"": { ""Warning"": 100 }, ""DrawcallCnt"": { ""Warning"": 100 } } } }";

        /// <summary>
        /// xUnit creates a new instance for each test, so these settings are in place before every
        /// test.
        /// </summary>
        public ContentProcessingTests()
        {
            Engine.RealTime = true;
            // ffprobe is resolved by name alone, so the video metadata tests need it on the PATH.
            MetadataGenerator.FfprobeExecutablePath = "ffprobe";
        }

        /// <summary>
        /// Writes the bytes under TempDir and returns the path; writing the same name twice
        /// overwrites the earlier file.
        /// </summary>
        string File(string name, byte[] bytes)
        {
            string path = Path.Combine(TempDir, name);
            System.IO.File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Builds a PDF of the given number of empty A4 pages, always saved as doc.pdf, so a later
        /// call replaces the earlier file.
        /// </summary>
        string Pdf(int pages)
        {
            var builder = new PdfDocumentBuilder();
            for (int i = 0; i < pages; i++) builder.AddPage(PageSize.A4);
            return File("doc.pdf", builder.Build());
        }

        // Async work continues on the player loop, as in Unity.
        static T Await<T>(Task<T> task)
        {
            // Drives engine frames until the task completes, within 1200, so a hang fails the
            // assertion instead of blocking on Result; for a faulted task Result rethrows inside
            // an AggregateException.
            Assert.True(Engine.RunUntil(() => task.IsCompleted, 1200));
            return task.Result;
        }

        [Fact]
        public void Image_pdf_and_video_files_are_checked_for_extension_size_and_header()
        {
            var limits = ValidationConstantsParser.ParseValidationConstants(Limits);
            // Each entry pairs a validator's check with a file that should pass and the extension
            // used to name the failing variants built from its bytes.
            var checks = new List<(Func<string, ValidationResult> check, string good, string ext)>
            {
                (new ImageValidation(limits.ImageValidation).ImportValidateFile, File("a.png", new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10 }), "png"),
                (new DocumentValidation(limits.DocumentValidation).ImportValidateFile, Pdf(1), "pdf"),
                (new VideoValidation(limits.VideoValidation).ImportValidateFile, Mp4(320, 240, 2), "mp4"),
            };
            // Every validator gets the same four cases from its good bytes, and each failing case
            // must report exactly one error.
            foreach (var (check, good, ext) in checks)
            {
                var bytes = System.IO.File.ReadAllBytes(good);
                Assert.True(check(good).Valid);
                // The extension in the message is shown in upper case, TXT for x.txt.
                Assert.Equal("Unsupported file extension 'TXT'.", check(File("x.txt", bytes)).Errors.Single());
                // Appending 1024 * 1024 zero bytes pushes any non-empty file past the
                // FileSizeMbMax of 1.
                Assert.Contains("is too large", check(File("big." + ext, bytes.Concat(new byte[1024 * 1024]).ToArray())).Errors.Single());
                // An all-zero buffer of the same length keeps size and extension valid, so only
                // the header check can fail.
                Assert.Equal("Invalid file header", check(File("bad." + ext, new byte[bytes.Length])).Errors.Single());
            }
        }

        [Fact]
        public void Pdf_and_video_metadata_become_reports_and_a_space_rating()
        {
            var limits = ValidationConstantsParser.ParseValidationConstants(Limits);
            // Three A4 pages give PageCount 3; 1190 by 1684 is A4's 595 by 842 points doubled, the
            // scale at which the metadata reports dimensions.
            var document = (DocumentMetadata)Await(MetadataGenerator.Generate(Pdf(3), ContentType.Document));
            Assert.Equal((3, 1190, 1684), (document.PageCount, document.Width, document.Height));
            // ffprobe reads back the generated clip's 320 by 240 size and its 2-second duration as
            // a float.
            var video = (VideoMetadata)Await(MetadataGenerator.Generate(Mp4(320, 240, 2), ContentType.Video));
            Assert.Equal((2f, 320, 240), (video.Duration, video.Width, video.Height));

            var documentReport = DocumentAnalyzer.CreateReport(document, limits);
            Assert.Equal(IssueSeverity.Warning, documentReport.Entries.Single(e => e.Description == "Resolution").AggregatedSeverity);
            Assert.False(documentReport.HasErrors());
            // A 320 by 240 clip is far below the video Warning of 1920, and no other video limit
            // is expected to warn either.
            Assert.False(VideoAnalyzer.CreateReport(video, limits).HasWarnings());

            // The space report takes each content kind as its own list; only the video and the
            // document are given here.
            var space = SpaceAnalyzer.CreateReport(new List<ProcedureMetadata>(), new List<ModelMetadata>(), new List<ImageMetadata>(),
                new List<VideoMetadata> { video }, new List<DocumentMetadata> { document }, null, limits);
            // Exactly one issue, a large memory warning, lowers the rating to Average; compare the
            // Poor rating that an error gives in the last test.
            Assert.Equal("Average", space.Summary.PerformanceEvaluationEntry.FormattedValue);
            Assert.Contains("Large memory usage", space.Summary.PerformanceEvaluationEntry.Issues.Single().Description);
            Assert.True(space.HasWarnings());
        }

        [Fact]
        public void A_file_ffprobe_cannot_read_gives_no_video_metadata()
        {
            // A hundred zero bytes named .mp4 cannot be probed; the task is polled rather than
            // passed to Await because Result would throw.
            var task = MetadataGenerator.Generate(File("not.mp4", new byte[100]), ContentType.Video);
            Assert.True(Engine.RunUntil(() => task.IsCompleted, 1200));
            // Exception is an AggregateException, so the generator's own message is on
            // InnerException.
            Assert.StartsWith("Error parsing video", task.Exception.InnerException.Message);
        }

        [Fact]
        public void Issues_follow_strict_limits_in_either_direction_and_missing_limits_warn()
        {
            // AddIssue returns the issue it records, or null when the value crosses no threshold.
            var entry = new ContentReport().AddEntry("Size", "");
            // Comparisons are strict: 10 against a Warning of 10 with Greater gives no issue,
            // while 11 gives a Warning.
            Assert.Null(entry.AddIssue(10, new WarningErrorValues<int?>(10, 20), ContentReport.CompareFunc.Greater, "big"));
            Assert.Equal(IssueSeverity.Warning, entry.AddIssue(11, new WarningErrorValues<int?>(10, 20), ContentReport.CompareFunc.Greater, "big").Severity);
            // With Less the thresholds run downward, Warning 2 and Error 1; 0.5 is below both, so
            // the stronger Error is chosen.
            Assert.Equal(IssueSeverity.Error, entry.AddIssue(0.5f, new WarningErrorValues<float?>(2, 1), ContentReport.CompareFunc.Less, "small").Severity);
            // A null limit set still records an issue, whose description says the value is left
            // out of the report.
            Assert.Equal("Could not get value. This will not contribute to report.", entry.AddIssue(5, null, ContentReport.CompareFunc.Greater, "x").Description);
        }

        [Fact]
        public void An_error_rates_a_space_poor_but_missing_model_information_alone_does_not()
        {
            var limits = ValidationConstantsParser.ParseValidationConstants(Limits);
            // The model carries nothing but Version -1; the test expects a Warning on the triangle
            // entry while the rating stays Good.
            var oldModel = new ModelMetadata { Version = -1 };
            var space = SpaceAnalyzer.CreateReport(new List<ProcedureMetadata>(), new List<ModelMetadata> { oldModel }, new List<ImageMetadata>(),
                new List<VideoMetadata>(), new List<DocumentMetadata>(), null, limits);
            Assert.Equal("Good", space.Summary.PerformanceEvaluationEntry.FormattedValue);
            Assert.Equal(IssueSeverity.Warning, space.Summary.TrisEntry.AggregatedSeverity);

            // 60L * 1024 * 1024 bytes is 60 MB, above the space MemoryEstimateMb Error of 50, and
            // that error rates the space Poor.
            oldModel.MemoryUsage = 60L * 1024 * 1024;
            space = SpaceAnalyzer.CreateReport(new List<ProcedureMetadata>(), new List<ModelMetadata> { oldModel }, new List<ImageMetadata>(),
                new List<VideoMetadata>(), new List<DocumentMetadata>(), null, limits);
            Assert.Equal("Poor", space.Summary.PerformanceEvaluationEntry.FormattedValue);
        }
    }
}
