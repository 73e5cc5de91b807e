/*
 * Maps file extensions to FileType and ContentType values through two static lookup tables, and
 * adds small helpers for file names and file sizes. Extension lookups expect bare extensions such
 * as "png", so a value with a leading dot, as Path.GetExtension returns, matches no entry. The two
 * tables mostly agree, but the FileType table folds json, space and scenario into Procedure while
 * the ContentType table gives each its own type. GetFormattedFileSize and GetRawFileSize convert
 * between byte counts and "value unit" strings through the shared suffixes array, and the round
 * trip loses precision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.DataManagement
{
    public static class FileUtilities
    {
        public const string UnsavedViewer = "UnsavedViewer";

        /// <summary>
        /// Each extension appears under only one key here, so lookup order does not change the
        /// result for this table; the first entry of each list is what GetExtension(FileType)
        /// returns.
        /// </summary>
        private static Dictionary<FileType, List<string>> _fileTypeExtensions = new Dictionary<FileType, List<string>>
        {
            {FileType.Image, new List<string> {"png", "jpeg", "jpg", "ktx2"}},
            {FileType.Model, new List<string> {"fbx", "zip", "glb"}},
            {FileType.Procedure, new List<string> {"json", "space", "scenario"}},
            {FileType.Pdf, new List<string> {"pdf"}},
            {FileType.Video, new List<string> {"dv", "m4v", "mov", "mp4", "mpg", "mpeg", "ogv", "vp8", "webm"}},
            {FileType.Web, new List<string> {"text"}},
            {FileType.EmptyViewer, new List<string> {"emptyviewer"}},
            {FileType.Bundle, new List<string> {"bundle"}},
            {FileType.FileIndex, new List<string> {"findex"}},
            {FileType.Drawing, new List<string> {"draw"}},
            {FileType.IotDashboard, new List<string> {"iot"}},
            {FileType.WebLink, new List<string> {"web"}},
            {FileType.Animation, new List<string> {"anim"}},
            {FileType.SXRP, new List<string> {"sxrp"}},
            {FileType.LanguageBundle, new List<string> {"langzip"}},
            {FileType.Measure, new List<string> {"measure"}}
        };
        /// <summary>
        /// Keys are tested with HasFlag in GetContentTypeFileExtensions, so a combined ContentType
        /// value selects every key whose bits it contains.
        /// </summary>
        private static Dictionary<ContentType, List<string>> _contentTypeExtensions = new Dictionary<ContentType, List<string>>
        {
            {ContentType.Image, new List<string>{"png", "jpeg", "jpg", "ktx2"}},
            {ContentType.Model, new List<string>{"fbx", "zip", "glb"}},

            {ContentType.ContentSpaceSave, new List<string>{"space"}},
            {ContentType.Document, new List<string>{"pdf"}},
            {ContentType.Procedure, new List<string>{"json"}},

            {ContentType.Video, new List<string>{"dv","m4v","mov","mp4","mpg","mpeg","ogv","vp8","webm"}},
            {ContentType.Text, new List<string>{"text"}},
            {ContentType.Scenario, new List<string>{"scenario"}},
            {ContentType.EmptyViewer, new List<string>{"emptyviewer"}},
            {ContentType.Bundle, new List<string>{"bundle"}},
            {ContentType.FileIndex, new List<string>{"findex"}},
            {ContentType.Drawing, new List<string>{"draw"}},
            {ContentType.IotDashboard, new List<string>{"iot"}},
            {ContentType.WebBrowser, new List<string>{"web"}},
            {ContentType.Animation, new List<string>{"anim"}},
            {ContentType.SXRP, new List<string>{"sxrp"}},
            {ContentType.LanguageBundle, new List<string>{"langzip"}},
            {ContentType.Measurement, new List<string>{"measure"}}
        };
        
        /// <summary>
        /// Index equals the number of times a size was divided by 1024, so the order must stay
        /// smallest to largest.
        /// </summary>
        private static readonly string[] suffixes = { "Bytes", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// A caller-supplied table replaces the default one entirely; with it, the first key in
        /// enumeration order whose list contains the extension wins, and no match gives
        /// FileType.Other.
        /// </summary>
        public static FileType GetFileType(string extension, Dictionary<FileType, List<string>> extensionRelations = null)
        {
            extensionRelations ??= _fileTypeExtensions;

            foreach (KeyValuePair<FileType, List<string>> extensionRelation in extensionRelations)
            {
                if(extensionRelation.Value.Any(value => string.Equals(value, extension, StringComparison.OrdinalIgnoreCase)))
                {
                    return extensionRelation.Key;
                }
            }
            return FileType.Other;
        }

        /// <summary>
        /// Only six content types have a FileType counterpart; Document maps to Pdf and every other
        /// value, including Text and Scenario, falls back to Other.
        /// </summary>
        private static FileType GetFileType(ContentType contentType)
        {
            return contentType switch
            {
                ContentType.Video => FileType.Video,
                ContentType.Image => FileType.Image,
                ContentType.Model => FileType.Model,
                ContentType.Document => FileType.Pdf,
                ContentType.IotDashboard => FileType.IotDashboard,
                ContentType.Procedure => FileType.Procedure,
                _ => FileType.Other
            };
        }

        public static string GetExtension(string filePath) => Path.GetExtension(filePath);

        /// <summary>
        /// Returns the first listed extension without a dot, e.g. Image gives "png"; a FileType
        /// with no table entry, such as Other, throws KeyNotFoundException.
        /// </summary>
        public static string GetExtension(FileType fileType) => _fileTypeExtensions[fileType][0];

        public static string RemoveExtension(string fileName) => Path.GetFileNameWithoutExtension(fileName);

        /// <summary>
        /// Joins with exactly one dot: ("report.", "pdf") and ("report", ".pdf") both give
        /// "report.pdf"; a null or empty extension returns baseName unchanged.
        /// </summary>
        public static string AddExtension(string baseName, string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return baseName;
            }

            if (!extension.StartsWith('.'))
            {
                extension = '.' + extension;
            }

            if (baseName.EndsWith('.'))
            {
                baseName = baseName.Substring(0, baseName.Length - 1);
            }

            return baseName + extension;
        }

        /// <summary>
        /// Example: Image | Video yields png, jpeg, jpg, ktx2 followed by the nine video
        /// extensions; the result selector only flattens the lists.
        /// </summary>
        public static List<string> GetContentTypeFileExtensions(ContentType contentTypesFlag)
        {
            return _contentTypeExtensions
                .Where(extensionRelation => contentTypesFlag.HasFlag(extensionRelation.Key))
                .SelectMany(extensionRelation => extensionRelation.Value, (extensionRelation, extensionList) => extensionList)
                .ToList();
        }

        public static ContentType GetContentTypeFromFileExtension(string fileExtension)
        {
            if (fileExtension != null)
            {
                // Lowercasing makes the match case-insensitive, since the comparison below is
                // exact and the table holds lowercase entries; null skips the loop and gives
                // Undefined.
                fileExtension = fileExtension.ToLower();
                foreach (var relation in _contentTypeExtensions)
                {
                    if (relation.Value.Any((value) => value == fileExtension))
                    {
                        return relation.Key;
                    }
                }
            }
            return ContentType.Undefined;
        }

        public static ContentType GetContentTypeFromFileInfo(BackendFileInfo fileInfo)
        {
            return GetContentTypeFromFileExtension(fileInfo.fileExtension);
        }

        /// <summary>
        /// Produces typeText, an underscore, the four-digit year with two-digit month and day,
        /// another underscore, then two-digit 24-hour time, all lowercased; e.g. "Drawing" becomes
        /// "drawing_" plus digits. Two calls in the same second return the same name.
        /// </summary>
        public static string GenerateFileName(string typeText)
        {
            var time = DateTime.Now;
            var fileName =
                $"{typeText}_{time.Year.ToString().PadLeft(2, '0')}{time.Month.ToString().PadLeft(2, '0')}{time.Day.ToString().PadLeft(2, '0')}" +
                $"_{time.Hour.ToString().PadLeft(2, '0')}{time.Minute.ToString().PadLeft(2, '0')}{time.Second.ToString().PadLeft(2, '0')}";
            return fileName.ToLower();
        }

        /// <summary>
        /// Negative counts never divide, so they stay in Bytes.
        /// </summary>
        public static string GetFormattedFileSize(long bytes)
        {
            var counter = 0;
            decimal number = (decimal)bytes;
            // Math.Round on decimal rounds half to even, so a step happens once the quotient
            // exceeds 0.5: 512 stays "512.0 Bytes" while 513 becomes "0.5 KB", and 1536 becomes
            // "1.5 KB".
            while (System.Math.Round(number / 1024) >= 1)
            {
                number /= 1024;
                counter++;
            }
            // The n1 format uses the current culture's separators, which GetRawFileSize must parse
            // back with the same culture.
            return $"{number:n1} {suffixes[counter]}";
        }

        /// <summary>
        /// Expects "value unit" separated by one space; an unknown or missing unit, including
        /// "Bytes", treats the value as plain bytes. Because the text keeps one decimal, 1600 bytes
        /// formats as "1.6 KB" and parses back as 1638.
        /// </summary>
        public static long GetRawFileSize(string formattedSizeStr)
        {
            var strParts = formattedSizeStr.Split(' ');
            var strValue = float.Parse(strParts[0]);
            var suffix = suffixes.FirstOrDefault(s => s == strParts[strParts.Length - 1]);

            // KB and MB results come from int rounding and widen to long; larger units round
            // through long so they do not overflow int.
            return suffix switch
            {
                "KB" => Mathf.RoundToInt(strValue * 1024),
                "MB" => Mathf.RoundToInt(strValue * 1024 * 1024),
                "GB" => (long)System.Math.Round(strValue * 1024L * 1024L * 1024L),
                "TB" => (long)System.Math.Round(strValue * 1024L * 1024L * 1024L * 1024L),
                "PB" => (long)System.Math.Round(strValue * 1024L * 1024L * 1024L * 1024L * 1024L),
                _ => Mathf.RoundToInt(strValue),
            };
        }
    }
}
