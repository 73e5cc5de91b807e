/*
 * Validates imported documents against per-extension file requirements; by default this is a
 * single PDF entry with a signature at offset 0 and a 300 MB cap. The constructor builds one
 * FileValidation from the constants' FileRequirements, and both ImportValidateFile overloads
 * delegate to its CheckFile.
 */
using System.Collections.Generic;
using System.IO;

namespace MeltaTro.ContentProcessingModule.Validation
{
    public class DocumentValidation
    {
        private FileValidation _fileImportValidation;
        public DocumentValidation(DocumentValidationConstants documentValidationConstants)
        {
            _fileImportValidation = new FileValidation(documentValidationConstants.FileRequirements);
        }

        /// <summary>
        /// Opens the file read-only, takes the extension from the path (so 'report.pdf' is checked
        /// as 'PDF'), and disposes the stream once CheckFile has read its length and header.
        /// </summary>
        public ValidationResult ImportValidateFile(string filePath)
        {
            using FileStream fs = File.OpenRead(filePath);
            return _fileImportValidation.CheckFile(Path.GetExtension(filePath), fs);
        }

        public ValidationResult ImportValidateFile(string extension, Stream fileStream)
        {
            // The caller owns the stream. It must support Length and Seek, because CheckFile reads
            // its length and seeks to the header offset.
            return _fileImportValidation.CheckFile(extension, fileStream);
        }
    }

    public class DocumentValidationConstants
    {
        public Dictionary<string, FileRequirement> FileRequirements { get; set; } = new Dictionary<string, FileRequirement>
        {
            {
                "PDF",
                new FileRequirement
                {
                    Header = new FileSignature { Offset = 0, Bytes = "25504446" },
                    FileSizeMbMax = 300
                }
            }
        };
        /// <summary>
        /// FileSizeMb sets only a warning value of 30, while the other two pairs set both a warning
        /// and an error.
        /// </summary>
        public DocumentEvaluationLimits DefaultLimits { get; set; } = new DocumentEvaluationLimits
        {
            MemoryEstimateMb = new WarningErrorValues<int?>(100, 250),
            FileSizeMb = new WarningErrorValues<int?>(30, null),
            LargestResolution = new WarningErrorValues<int?>(2048, 4096)
        };
    }

    public class DocumentEvaluationLimits
    {
        public WarningErrorValues<int?> LargestResolution { get; set; }
        public WarningErrorValues<int?> MemoryEstimateMb { get; set; }
        public WarningErrorValues<int?> FileSizeMb { get; set; }
    }
}
