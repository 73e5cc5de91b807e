/*
 * Levels an issue can carry; errors rate a space Poor, warnings Average.
 */
namespace MeltaTro.ContentProcessingModule.Analyzer
{
    public enum IssueSeverity
    {
        Info,
        Warning,
        Error
    }
}
