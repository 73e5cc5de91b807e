/*
 * Defines the report tree that the analyzers fill. A base report holds a flat list of entries
 * created through AddEntry. Composite reports (procedure, model, space) expose child reports whose
 * entries AllEntries merges recursively. HasErrors and HasWarnings run over that merged list, so
 * one error anywhere below a report marks the whole report. Typed subclasses reuse the base
 * Metadata storage through a casting property. When reading JSON, a custom converter picks the
 * concrete report class from the ContentType field and fills it, while writing uses default
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using MeltaTro.ContentProcessingModule.ContentMetadata;
using MeltaTro.ContentProcessingModule.Types;
using MeltaTro.ContentProcessingModule.Util;
using MeltaTro.ContentProcessingModule.Validation;
using Object = UnityEngine.Object;

namespace MeltaTro.ContentProcessingModule.Analyzer
{
	[JsonConverter(typeof(ContentReportConverter))]
	public class ContentReport
	{
		/// <summary>
		/// Written as the enum name, which is the form ReadJson parses back to choose the report
		/// class.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public ContentType ContentType { get; set; }

		public ContentMetadata.Metadata Metadata { get; set; }

		public List<ReportEntry> Entries { get; set; } = new List<ReportEntry>();

		/// <summary>
		/// Runs over AllEntries, so for composite reports the severity of every nested child entry
		/// counts, not only this report's own entries.
		/// </summary>
		public bool HasErrors() => AllEntries().Count(entry => entry.AggregatedSeverity == IssueSeverity.Error) > 0;
		public bool HasWarnings() => AllEntries().Count(entry => entry.AggregatedSeverity == IssueSeverity.Warning) > 0;

		public virtual List<ReportEntry> AllEntries()
		{
			// Returns a copy, so callers adding to or removing from the result leave Entries
			// unchanged.
			return new List<ReportEntry>(Entries);
		}

		public virtual List<ContentReport> ChildContentReports()
		{
			// Leaf reports have no children; composite subclasses start from this empty list and
			// append their own child lists.
			return new List<ContentReport>();
		}

		public ReportEntry AddEntry(string description, string formattedValue = null)
		{
			var entry = new ReportEntry
			{
				Description = description,
				FormattedValue = formattedValue
			};
			Entries.Add(entry);

			// Returned so callers can chain AddIssue on the new entry, as the analyzers do.
			return entry;
		}

		public enum CompareFunc
		{
			Less,
			SmallerOrEqual,
			Greater,
			GreaterOrEqual
		}

		public enum ReportStringFormat
		{
			Default,
			FloatWithOneDecimal,
			MegabytesSize,
			BytesSize,
			NonFormattedNumber
		}
	}

	public class ContentReport<TMetadata> : ContentReport where TMetadata : ContentMetadata.Metadata
	{
		public new TMetadata Metadata
		{
			// Explicit cast of the shared base property: null passes through, but a base Metadata
			// of another subtype makes the getter throw InvalidCastException.
			get => (TMetadata) base.Metadata;
			set => base.Metadata = value;
		}
	}

	public class ProcedureContentReport : ContentReport<ProcedureMetadata>
	{
		public List<ModelContentReport> ModelReports { get; set; } = new List<ModelContentReport>();
		public List<ImageContentReport> ImageReports { get; set; } = new List<ImageContentReport>();
		public List<VideoContentReport> VideoReports { get; set; } = new List<VideoContentReport>();
		public List<AudioContentReport> AudioReports { get; set; } = new List<AudioContentReport>();

		public override List<ReportEntry> AllEntries()
		{
			// Own entries come first, then each child's AllEntries in ChildContentReports order;
			// children that are composites recurse further.
			return base.AllEntries().Concat(
				ChildContentReports().Aggregate(new List<ReportEntry>(), (current, contentReport) =>
					current.Concat(contentReport.AllEntries()).ToList())
			).ToList();
		}

		public override List<ContentReport> ChildContentReports()
		{
			// Model reports listed here are themselves composites, so their textures and
			// animations are reached through recursion.
			return base.ChildContentReports()
				.Concat(ModelReports)
				.Concat(ImageReports)
				.Concat(VideoReports)
				.Concat(AudioReports)
				.ToList();
		}
	}

	public class ModelContentReport : ContentReport<ModelMetadata>
	{
		public List<ImageContentReport> TextureReports { get; set; } = new List<ImageContentReport>();
		public List<AnimationReport> AnimationReports { get; set; } = new List<AnimationReport>();

		public override List<ReportEntry> AllEntries()
		{
			return base.AllEntries().Concat(
				ChildContentReports().Aggregate(new List<ReportEntry>(), (current, contentReport) =>
					current.Concat(contentReport.AllEntries()).ToList())
			).ToList();
		}

		public override List<ContentReport> ChildContentReports()
		{
			return base.ChildContentReports()
				.Concat(TextureReports)
				.Concat(AnimationReports)
				.ToList();
		}
	}

	public class ImageContentReport : ContentReport<ImageMetadata>
	{
	}

	public class AudioContentReport : ContentReport<AudioMetadata>
	{
	}

	public class VideoContentReport : ContentReport<VideoMetadata>
	{
	}

	public class DocumentContentReport : ContentReport<DocumentMetadata>
	{
		
	}

	public class AnimationReport : ContentReport<AnimationMetadata>
	{
	}

	public class EnvironmentReport : ContentReport<EnvironmentMetadata>
	{
	}

	public class SpaceReport : ContentReport
	{
		public SpaceReportSummary Summary { get; set; } = new SpaceReportSummary();
		public EnvironmentReport EnvironmentReport { get; set; } = null;
		public List<ProcedureContentReport> ProcedureReports { get; set; } = new List<ProcedureContentReport>();
		public List<ModelContentReport> ModelReports { get; set; } = new List<ModelContentReport>();
		public List<ImageContentReport> ImageReports { get; set; } = new List<ImageContentReport>();
		public List<VideoContentReport> VideoReports { get; set; } = new List<VideoContentReport>();
		public List<AudioContentReport> AudioReports { get; set; } = new List<AudioContentReport>();
		public List<DocumentContentReport> DocumentReports { get; set; } = new List<DocumentContentReport>();

		public override List<ReportEntry> AllEntries()
		{
			return base.AllEntries().Concat(
				ChildContentReports().Aggregate(new List<ReportEntry>(), (current, contentReport) =>
					current.Concat(contentReport.AllEntries()).ToList())
			).ToList();
		}

		public override List<ContentReport> ChildContentReports()
		{
			// Only these six lists are children; EnvironmentReport and Summary are not, so their
			// entries are not visited by AllEntries, HasErrors or HasWarnings.
			return base.ChildContentReports()
				.Concat(ProcedureReports)
				.Concat(ModelReports)
				.Concat(ImageReports) 
				.Concat(VideoReports)
				.Concat(AudioReports)
				.Concat(DocumentReports)
				.ToList();
		}
	}

	public class SpaceReportSummary
	{
		public ReportEntry PerformanceEvaluationEntry { get; set; }
		public ReportEntry MemoryUsageEntry { get; set; }
		public ReportEntry DownloadSizeEntry { get; set; }
		public ReportEntry FpsEntry { get; set; }
		public ReportEntry DrawcallsEntry { get; set; }
		public ReportEntry TrisEntry { get; set; }

		/// <summary>
		/// Excluded from Newtonsoft serialization, so the list is empty after a JSON round trip.
		/// </summary>
		[JsonIgnore]
		[AnalyticsIgnore]
		public readonly List<Issue> MissingInfoIssues = new List<Issue>();

		public List<ReportEntry> AllEntries()
		{
			// Unset summary entries are added as null, so the list always has six items and
			// callers must handle nulls.
			var entries = new List<ReportEntry>();
			entries.Add(PerformanceEvaluationEntry);
			entries.Add(MemoryUsageEntry);
			entries.Add(DownloadSizeEntry);
			entries.Add(FpsEntry);
			entries.Add(DrawcallsEntry);
			entries.Add(TrisEntry);
			return entries;
		}
	}

	public class ContentReportConverter : JsonConverter<ContentReport>
	{
		/// <summary>
		/// With CanWrite false, Json.NET writes reports with its normal serialization and WriteJson
		/// is not reached.
		/// </summary>
		public override bool CanWrite => false;

		public override void WriteJson(JsonWriter writer, ContentReport value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override ContentReport ReadJson(JsonReader reader, Type objectType, ContentReport existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
				return null;

			// Loading into a JObject lets the type field be read before any report object is
			// created.
			var jObject = JObject.Load(reader);
			// Both Pascal-case and camel-case spellings of the key are accepted.
			var contentTypeString = jObject["ContentType"] ?? jObject["contentType"];

			var contentReport = new ContentReport();
			// The parse ignores case, so "procedure" yields a ProcedureContentReport; a missing or
			// unparseable value, or one outside the listed cases, leaves a plain ContentReport.
			if (contentTypeString != null && Enum.TryParse(contentTypeString.Value<string>(), true, out ContentType contentType))
			{
				contentReport = contentType switch
				{
					ContentType.Procedure => new ProcedureContentReport(),
					ContentType.Model => new ModelContentReport(),
					ContentType.Image => new ImageContentReport(),
					ContentType.Video => new VideoContentReport(),
					ContentType.Audio => new AudioContentReport(),
					ContentType.Animation => new AnimationReport(),
					ContentType.Document => new DocumentContentReport(),
					ContentType.Environment => new EnvironmentReport(),
					ContentType.Space => new SpaceReport(),
					_ => new ContentReport()
				};
			}

			// Populate fills the instance already created instead of deserializing the type again,
			// which would re-enter this converter.
			serializer.Populate(jObject.CreateReader(), contentReport);

			return contentReport;
		}
	}
}
