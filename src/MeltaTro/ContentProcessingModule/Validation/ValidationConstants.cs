/*
 * The root settings object that ValidationConstantsParser builds from JSON. It holds one
 * sub-object per content type, along with the shared shapes FileRequirement, FileSignature and
 * WarningErrorValues. Each sub-object is created by its initializer, so a JSON document that omits
 * a section still leaves a non-null object with that section's defaults.
 */
namespace MeltaTro.ContentProcessingModule.Validation
{
    public class ValidationConstants
    {
        public SpaceValidationConstants SpaceValidation { get; set; } = new SpaceValidationConstants();
        public ProcedureValidationConstants ProcedureValidation { get; set; } = new ProcedureValidationConstants();
        public ModelValidationConstants ModelValidation { get; set; } = new ModelValidationConstants();
        public ImageValidationConstants ImageValidation { get; set; } = new ImageValidationConstants();
        public VideoValidationConstants VideoValidation { get; set; } = new VideoValidationConstants();
        public AudioValidationConstants AudioValidation { get; set; } = new AudioValidationConstants();
        public DocumentValidationConstants DocumentValidation { get; set; } = new DocumentValidationConstants();
        public EnvironmentValidationConstants EnvironmentValidation { get; set; } = new EnvironmentValidationConstants();
    }

    /// <summary>
    /// Each limit here is optional, and CheckFile skips any check whose value is null.
    /// </summary>
    public class FileRequirement
    {
        /// <summary>
        /// Marker that should exist in the header of the file
        /// </summary>
        public FileSignature Header { get; set; }
        /// <summary>
        /// Maximum file size in MB
        /// </summary>
        public int? FileSizeMbMax { get; set; }
        /// <summary>
        /// Minimum file size in Bytes
        /// </summary>
        public int? FileSizeBytesMin { get; set; }
    }

    /// <summary>
    /// Bytes is a hex string with two characters per byte. It is compared against the stream
    /// starting Offset bytes from the beginning.
    /// </summary>
    public class FileSignature
    {
        public int Offset { get; set; }
        public string Bytes { get; set; }
    }

    /// <summary>
    /// The parameterless constructor lets Newtonsoft.Json create instances and then set Warning and
    /// Error. The two-argument constructor serves the default initializers.
    /// </summary>
    public class WarningErrorValues<T>
    {
        public T Warning { get; set; }
        public T Error { get; set; }

        public WarningErrorValues()
        {

        }

        public WarningErrorValues(T warning, T error)
        {
            Warning = warning;
            Error = error;
        }
    }
}
