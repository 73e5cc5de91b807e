/*
 * Checks a file stream against per-extension requirements and collects each failure as a message.
 * CheckFile normalises the extension and rejects unknown ones through CheckFileExtension. It then
 * tests the minimum size, the maximum size and the header signature in turn, adding one message
 * per failed check to a single ValidationResult. Some bad input throws ArgumentException instead
 * of adding an error: an empty extension, an odd-length hex signature, or a stream too short for
 * the header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MeltaTro.ContentProcessingModule.Validation
{
    public class ValidationResult
    {
        /// <summary>
        /// Valid is recomputed on every read, so anything added to Errors later changes it.
        /// </summary>
        public bool Valid => !Errors.Any();
        public List<string> Errors { get; set; } = new List<string>();
    }

    public class FileValidation
    {
        private readonly Dictionary<string, FileRequirement> _requirements;

        public FileValidation(Dictionary<string, FileRequirement> requirements)
        {
            _requirements = requirements;
        }

        public ValidationResult CheckFile(string extension, Stream fileStream)
        {
            // '.pdf', 'pdf' and '..PDF' all become 'PDF'. Trim removes dots only at the ends, so
            // 'tar.gz' stays 'TAR.GZ'.
            string ext = extension.ToUpper().Trim('.');

            if (string.IsNullOrEmpty(ext))
            {
                throw new ArgumentException("No file extension");
            }

            ValidationResult extValidationResult = CheckFileExtension(ext);
            // Returns early with only the extension error, so the dictionary lookup below always
            // finds the key.
            if (!extValidationResult.Valid)
            {
                return extValidationResult;
            }

            ValidationResult result = new ValidationResult();

            FileRequirement requirement = _requirements[ext];
            long fileSize = fileStream.Length;

            if (requirement.FileSizeBytesMin is int valueMin && fileSize < valueMin)
            {
                result.Errors.Add($"The '{ext}' file is too small. Minimum file size for {ext} files is {requirement.FileSizeBytesMin} bytes.");
            }

            // Converts the MB cap to bytes using long arithmetic. A 100 MB cap allows up to
            // 104857600 bytes, and one byte more is an error.
            if (requirement.FileSizeMbMax is int valueMax && fileSize > valueMax * 1024L * 1024L)
            {
                result.Errors.Add($"The '{ext}' file is too large. Maximum file size for {ext} files is {requirement.FileSizeMbMax}MB.");
            }
            // The header is checked even when a size error has already been recorded, so a single
            // result can hold several messages.
            if (requirement.Header != null)
            {
                ValidationResult headerCheckResult = CheckFileHeader(requirement.Header, fileStream);
                if (!headerCheckResult.Valid)
                {
                    result.Errors.AddRange(headerCheckResult.Errors);
                }
            }

            return result;
        }

        /// <summary>
        /// Expects an extension that is already upper case, because dictionary keys are compared
        /// with the default case-sensitive comparer.
        /// </summary>
        public ValidationResult CheckFileExtension(string ext)
        {
            ValidationResult result = new ValidationResult();

            if (!_requirements.ContainsKey(ext))
            {
                string message = $"Unsupported file extension '{ext}'.";
                result.Errors.Add(message);
            }

            return result;
        }

        /// <summary>
        /// Each pair of hex characters becomes one byte, high digit first. For example, 'FF00'
        /// gives the bytes 255 and 0.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            if (hex.Length % 2 != 0)
            {
                throw new ArgumentException("Hex string must have an even number of characters");
            }

            byte[] byteArray = new byte[hex.Length / 2];
            for (int i = 0; i < byteArray.Length; i++)
            {
                string byteString = hex.Substring(i * 2, 2);
                byteArray[i] = Convert.ToByte(byteString, 16);
            }
            return byteArray;
        }

        public ValidationResult CheckFileHeader(FileSignature requiredSignature, Stream fileStream)
        {
            ValidationResult result = new ValidationResult();

            byte[] expectedBytes = HexStringToByteArray(requiredSignature.Bytes);

            int offset = requiredSignature.Offset;
            int markerLength = expectedBytes.Length;
            byte[] headerBytes = new byte[markerLength];

            // Seeks from the start so the check does not depend on where earlier reads left the
            // stream. The position ends just after the marker.
            fileStream.Seek(offset, SeekOrigin.Begin);
            // A short read throws ArgumentException rather than adding a validation error. A
            // stream shorter than the offset plus the marker length therefore ends the check with
            // an exception.
            if (fileStream.Read(headerBytes, 0, markerLength) != markerLength)
            {
                throw new ArgumentException("Insufficient bytes read from stream");
            }

            bool markerExists = true;
            // Stops at the first mismatching byte, because a single mismatch is enough to report
            // the header as invalid.
            for (int i = 0; i < markerLength; i++)
            {
                if (headerBytes[i] != expectedBytes[i])
                {
                    markerExists = false;
                    break;
                }
            }

            if (!markerExists)
            {
                result.Errors.Add($"Invalid file header");
            }

            return result;
        }
    }
}
