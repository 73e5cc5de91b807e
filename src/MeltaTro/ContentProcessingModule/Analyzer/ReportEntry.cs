/*
 * Holds one labeled line of a content report with the issues found for it, and turns a measured
 * value plus warning and error thresholds into a graded issue. AddIssue<T> compares the value
 * first with the error threshold, then with the warning threshold, adding at most one issue per
 * call. It fills the message placeholders {0} and {1} with the value and the warning limit. The
 * entry's overall severity is the worst of its issues.
 */
using MeltaTro.ContentProcessingModule.Types;
using MeltaTro.ContentProcessingModule.Util;
using MeltaTro.ContentProcessingModule.Validation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeltaTro.ContentProcessingModule.Analyzer
{
    [AnalyticsFilter("AggregatedSeverity", IssueSeverity.Warning, IssueSeverity.Error)]
    public class ReportEntry
    {
        public string Description { get; set; }
        public string FormattedValue { get; set; }
        /// <summary>
        /// Error outranks Warning, which outranks Info; an entry with no issues is Info.
        /// </summary>
        public IssueSeverity AggregatedSeverity =>
            Issues.Any(issue => issue.Severity == IssueSeverity.Error) ? IssueSeverity.Error :
            Issues.Any(issue => issue.Severity == IssueSeverity.Warning) ? IssueSeverity.Warning : IssueSeverity.Info;
        public List<Issue> Issues { get; set; } = new List<Issue>();

        /// <summary>
        /// Adds an unconditional issue, storing the description as given with no placeholder
        /// formatting.
        /// </summary>
        public Issue AddIssue(IssueSeverity severity, string description, string? fixInstructions = null)
        {
            var issue = new Issue {
                Severity = severity,
                Description = description,
                Mitigation = fixInstructions,
            };
            Issues.Add(issue);
            return issue;
        }

        public Issue? AddIssue<T>(T? value, WarningErrorValues<T>? threshold, ContentReport.CompareFunc compareFunc, string description, string? fixAction = null, ContentReport.ReportStringFormat format = ContentReport.ReportStringFormat.Default)
        {
            // A missing value or threshold yields a warning instead of null, so the entry shows
            // that the check could not run.
            if (threshold == null || value == null)
            {
                var issue = new Issue
                {
                    Severity = IssueSeverity.Warning,
                    Description = "Could not get value. This will not contribute to report.",
                };
                Issues.Add(issue);
                return issue;
            }

            // Comparer returns a negative, zero or positive number, and testing it against -1 or 1
            // makes both checks strict, so a value equal to the limit raises nothing. Any other
            // CompareFunc matches neither branch, and the method returns null.
            var multiplicationFactor = compareFunc switch {
                ContentReport.CompareFunc.Less => -1,
                ContentReport.CompareFunc.Greater => 1,
                _ => 0,
            };

            // Error is checked first, so a value past both limits gets a single Error issue. For
            // example, with Greater, a warning limit of 50 and an error limit of 100, a value of
            // 120 gives Error, 70 gives Warning and 50 gives nothing.
            if (threshold.Error != null) {
                if ((compareFunc == ContentReport.CompareFunc.Less && Comparer<T>.Default.Compare(value, threshold.Error) <= multiplicationFactor) ||
                (compareFunc == ContentReport.CompareFunc.Greater && Comparer<T>.Default.Compare(value, threshold.Error) >= multiplicationFactor)) {
                    var issue = new Issue {
                        Severity = IssueSeverity.Error,
                        Description = FormatEntryText(description, value, threshold.Warning, format),
                        Mitigation = FormatEntryText(fixAction, value, threshold.Warning, format),
                    };
                    Issues.Add(issue);
                    return issue;
                }
            }
            
            if (threshold.Warning != null) {
                if ((compareFunc == ContentReport.CompareFunc.Less && Comparer<T>.Default.Compare(value, threshold.Warning) <= multiplicationFactor) ||
                (compareFunc == ContentReport.CompareFunc.Greater && Comparer<T>.Default.Compare(value, threshold.Warning) >= multiplicationFactor)) {
                    var issue = new Issue {
                        Severity = IssueSeverity.Warning,
                        Description = FormatEntryText(description, value, threshold.Warning, format),
                        Mitigation = FormatEntryText(fixAction, value, threshold.Warning, format),
                    };
                    Issues.Add(issue);
                    return issue;
                }
            }
            // Null means no limit was crossed, including when both limits are unset.
            return null;
        }

        private static string FormatEntryText(string text, object? value, object? limit, ContentReport.ReportStringFormat stringFormat)
        {
            // A null text stays null, so an issue without fix instructions gets no mitigation.
            if (text == null) return null;
            return String.Format(text, FormatString(value, stringFormat), FormatString(limit, stringFormat));
        }

        private static string FormatString(object? value, ContentReport.ReportStringFormat stringFormat)
        {
            if (value == null)
            {
                return "-";
            }
            if (value is string)
            {
                return value.ToString();
            }

            // Default formatting groups digits for int and long and shows one decimal for float
            // and double; for example, 1234567 becomes '1,234,567' under the current culture.
            return stringFormat switch
            {
                ContentReport.ReportStringFormat.FloatWithOneDecimal => ((float)value).ToString("F1"),
                ContentReport.ReportStringFormat.MegabytesSize => FormatUtil.GetFormattedSizeMb(Convert.ToInt32(value)),
                ContentReport.ReportStringFormat.BytesSize => FormatUtil.GetFormattedSizeBytes(Convert.ToInt64(value)),
                ContentReport.ReportStringFormat.NonFormattedNumber => value.ToString(),
                _ => value is int || value is long ? $"{value:N0}" : value is float || value is double ? $"{value:F1}" : value.ToString()
            };
        }

        public override string ToString()
        {
            return Description + ": " + FormattedValue + string.Join(", Issue: ", Issues);
        }
    }

    public class Issue
    {
        public string? Description { get; set; }
        public string? Mitigation { get; set; }
        public IssueSeverity Severity { get; set; }

        public override string ToString()
        {
            return $"[{Severity}] {Description} (Mitigation: {Mitigation})";
        }

        public static string GetText(List<Issue> issues)
        {
            // Duplicate descriptions collapse to one, and bullets are added only when more than
            // one distinct line remains, so two identical issues print as a single unbulleted
            // line.
            var texts = issues.Select(issue => issue.Description).Distinct().ToList();
            if (texts.Count > 1)
            {
                texts = texts.Select(text => "◦  " + text).ToList();
            }
            return string.Join('\n', texts);
        }
    }
}
