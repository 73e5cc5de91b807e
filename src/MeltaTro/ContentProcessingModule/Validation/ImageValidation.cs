/*
 * Runs import checks on image files by passing an extension and a stream to a FileValidation built
 * from ImageValidationConstants.FileRequirements. ImageEvaluationLimits holds warning and error
 * thresholds for the largest side, the memory estimate and the file size.
 */
using System.IO;
using StbImageSharp;

namespace MeltaTro.ContentProcessingModule.Validation
{
    public class ImageValidation
    {
        private FileValidation _fileImportValidation;
        public ImageValidation(ImageValidationConstants imageValidationConstants)
        {
            _fileImportValidation = new FileValidation(imageValidationConstants.FileRequirements);
        }

        /// <summary>
        /// Opens the file read-only and disposes it on return. The extension comes from the path
        /// with its dot, and CheckFile strips the dot.
        /// </summary>
        public ValidationResult ImportValidateFile(string filePath)
        {
            using FileStream fs = File.OpenRead(filePath);
            return _fileImportValidation.CheckFile(Path.GetExtension(filePath), fs);
        }

        public ValidationResult ImportValidateFile(string extension, Stream fileStream)
        {
            return _fileImportValidation.CheckFile(extension, fileStream);
        }
    }

    public class ImageEvaluationLimits
    {
        public WarningErrorValues<int?> LargestImageSide { get; set; }
        public WarningErrorValues<int?> MemoryEstimateMb { get; set; }
        public WarningErrorValues<int?> FileSizeMb { get; set; }
    }
}
