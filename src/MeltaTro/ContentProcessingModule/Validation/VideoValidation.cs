/*
 * Validates imported video files: the constructor builds a FileValidation from
 * VideoValidationConstants.FileRequirements, and both ImportValidateFile overloads call its
 * CheckFile. VideoValidationConstants starts with null properties, so FileRequirements has to come
 * from the parsed JSON before a VideoValidation is built.
 */
using System.Collections.Generic;
using System.IO;

namespace MeltaTro.ContentProcessingModule.Validation
{
    public class VideoValidation
    {
        private FileValidation _fileImportValidation;
        public VideoValidation(VideoValidationConstants documentValidationConstants)
        {
            _fileImportValidation = new FileValidation(documentValidationConstants.FileRequirements);
        }

        public ValidationResult ImportValidateFile(string filePath)
        {
            using FileStream fs = File.OpenRead(filePath);
            // The extension is taken from the path, and the stream is disposed when the method
            // returns.
            return _fileImportValidation.CheckFile(Path.GetExtension(filePath), fs);
        }

        public ValidationResult ImportValidateFile(string extension, Stream fileStream)
        {
            return _fileImportValidation.CheckFile(extension, fileStream);
        }
    }

    public class VideoValidationConstants
    {
        public Dictionary<string, FileRequirement> FileRequirements { get; set; }
        public VideoEvaluationLimits DefaultLimits { get; set; }
    }

    public class VideoEvaluationLimits
    {
        public WarningErrorValues<int?> LargestResolution { get; set; }
        public WarningErrorValues<int?> MemoryEstimateMb { get; set; }
        /// <summary>
        /// Codec limits are lists of strings, unlike the HashSet used for audio codecs.
        /// </summary>
        public WarningErrorValues<List<string>> Codec { get; set; }
    }
}
