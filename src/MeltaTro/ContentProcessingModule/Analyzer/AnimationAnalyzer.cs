/*
 * Wraps animation metadata in a report tagged as animation content, adding no entries or limit
 * checks, so the report only carries the metadata.
 */
using MeltaTro.ContentProcessingModule.ContentMetadata;
using MeltaTro.ContentProcessingModule.Validation;

namespace MeltaTro.ContentProcessingModule.Analyzer
{
    public static class AnimationAnalyzer {

        public static AnimationReport CreateReport(AnimationMetadata metadata)
        {
            var report = new AnimationReport {
                ContentType = Types.ContentType.Animation,
                Metadata = metadata,
            };
            return report;
        }
    }
}
