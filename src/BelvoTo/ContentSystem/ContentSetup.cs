/*
 * Describes one piece of content in a space: its backend file, detected type and language, save
 * and cache revisions, and runtime objects that JSON serialization skips. The content type comes
 * from the file extension through FileUtilities, either in the constructor or through
 * DetectSettings, which detects type before language. GetSpaceSubFile is the filter
 * ContentViewerSetup uses to collect the drawing files of a space. GetDisplayTitle falls back to a
 * per-type label when the file has no title. ContentScenarioSetup groups viewer setups with
 * scenario metadata, and ContentSpaceList wraps a list of space file infos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Paroxe.PdfRenderer;
using BelvoTo.ModelImportExport;
using BelvoTo.UnityUtil;
using BelvoTo.InternalBackend;
using BelvoTo.ContentSystem.Viewers;

namespace BelvoTo.ContentSystem
{
    [System.Serializable]
    public class ContentSetup
    {
        public string Title;
        
        public string SecondaryTitle;

        public ContentType ContentType;

        public bool FileDeletedFromBackend;
        
        public BackendFileInfo File;
        
        public Language Language;

        /// <summary>
        /// The revision of the file that has been most recently saved
        /// </summary>
        public long SavedRevision;
        
        /// <summary>
        /// Revision of the temporary cached version
        /// </summary>
        public long TempCacheRevision;

        public string TempCacheURI;

        /// <summary>
        /// Kept only in memory. A drawing created by MigrateDrawings starts with revision 1 and its
        /// bytes here, against saved and cache revisions of 0.
        /// </summary>
        [NonSerialized]
        [Newtonsoft.Json.JsonIgnore]
        public long UnsavedRevision;

        [NonSerialized]
        [Newtonsoft.Json.JsonIgnore]
        public byte[] UnsavedBytes;

        /// <summary>
        ///  An absolute cache path for local cache of .combines
        ///  Can still be local to device.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string CachePath;

        [Newtonsoft.Json.JsonIgnore]
        public GameObject Model;

        [NonSerialized]
        [Newtonsoft.Json.JsonIgnore]
        public Texture2D Image;

        [NonSerialized]
        [Newtonsoft.Json.JsonIgnore]
        public Texture2D Thumbnail;

        [NonSerialized]
        [Newtonsoft.Json.JsonIgnore]
        public ContentSetup ChildSetup;
        
        [NonSerialized]
        [Newtonsoft.Json.JsonIgnore]
        public bool HasNestedContent;

        [NonSerialized]
        [Newtonsoft.Json.JsonIgnore]
        public IViewer Viewer;

        /// <summary>
        /// When this is set, SetTypeAndFileSize takes the type and size from this local file
        /// instead of from File.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string LocalFilePath = null;

        /// <summary>
        /// DetectLanguage searches File.languages for these substrings. Combined keys such as
        /// "en_de." map to Language.All, and single-language keys map to en_GB or de_DE.
        /// </summary>
        private static readonly Dictionary<string, Language> _languageFilenameKey = new Dictionary<string, Language>()
        {
            {"en_de.", Language.All}, 
            {"de_en.", Language.All}, 
            {"/en/", Language.en_GB}, 
            {"_en.", Language.en_GB},
            {"/de/", Language.de_DE}, 
            {"_de.", Language.de_DE},
            {"en+de.", Language.All}, 
            {"de+en.", Language.All}, 
        };

        // Required empty constructor for template
        // to use reflection for JSON deserialize.
        public ContentSetup()
        {
        }

        /// <summary>
        /// File must be set before DetectContentType runs. Language is not detected here, only
        /// through DetectSettings or DetectLanguage.
        /// </summary>
        public ContentSetup(BackendFileInfo fileInfo)
        {
            File = fileInfo;
            DetectContentType();
        }

        public void DetectSettings()
        {
            DetectContentType();
            DetectLanguage();
        }

        public ContentType DetectContentType()
        {
            // Usually, this will be detected when we first get the file metadata from the
            // server. But this option still exists as a fallback.
            if (File != null && File.fileExtension != "")
            {
                string ext = File.fileExtension;
                ContentType = BelvoTo.ContentSystem.DataManagement.FileUtilities.GetContentTypeFromFileExtension(ext);
            }
            
            // With no File or no extension, the ContentType already stored is returned unchanged.
            return ContentType;
        }

        /// <summary>
        /// Returns the language of the content depending on the file's language entries
        /// </summary>
        public Language DetectLanguage()
        {
            // File must be non-null here. The first key in the dictionary's enumeration order that
            // File.languages contains decides the language, so a file with both "_en." and "_de."
            // gets whichever of the two is enumerated first.
            foreach (var kvp in _languageFilenameKey)
            {
                if (File.languages.Contains(kvp.Key))
                {
                    Language = kvp.Value;
                    return Language;
                }
            }
            // No key matched, so Language keeps its current value.
            return Language;
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("ContentSetup: ");
            sb.Append(Title ?? "NULL");
            sb.Append(", ");
            sb.Append(SecondaryTitle ?? "NULL");
            sb.Append("\n  ContentType " + ContentType.ToString() + "\n  ");
            sb.Append("Deleted? " + FileDeletedFromBackend.ToString());
            if (File != null)
            {
                sb.Append("\n  BackendInfo " + File.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only drawings count as space sub-files. ContentViewerSetup.UpdateSpaceSubFiles uses this
        /// same test to walk its file list in step with GetSpaceSubFiles, so changing the test
        /// affects both.
        /// </summary>
        public BackendFileInfo GetSpaceSubFile()
        {
            if (ContentType != BelvoTo.ContentSystem.ContentType.Drawing)
            {
                return null;
            }

            // Drawings without a file id, or with the id "UnsavedViewer", are not returned, so
            // UpdateSpaceSubFiles neither collects nor replaces them.
            if (File != null && !string.IsNullOrEmpty(File.id) && File.id != "UnsavedViewer")
            {
                return File;
            }

            return null;
        }

        public string GetDisplayTitle()
        {
            var fileDisplayTitle = File?.GetDisplayTitle();

            if(!String.IsNullOrEmpty(fileDisplayTitle))
            {
                return fileDisplayTitle;
            } else { 
                // Fallback labels for content whose file gives no title. Types not listed here,
                // such as FileIndex or Measurement, get an empty string.
                switch (ContentType)
                {
                    case BelvoTo.ContentSystem.ContentType.Image:
                        return "Image";
                    case BelvoTo.ContentSystem.ContentType.Video:
                        return "Video";
                    case BelvoTo.ContentSystem.ContentType.Model:
                        return "Model";
                    case BelvoTo.ContentSystem.ContentType.Document:
                        return "Document";
                    case BelvoTo.ContentSystem.ContentType.Text:
                        return "Note";
                    case BelvoTo.ContentSystem.ContentType.IotDashboard:
                        return "IoT dashboard";
                    case BelvoTo.ContentSystem.ContentType.WebBrowser:
                        return "Web browser";
                    case BelvoTo.ContentSystem.ContentType.Portal:
                        return "Portal";
                    case BelvoTo.ContentSystem.ContentType.Procedure:
                        return "Procedure";
                    case BelvoTo.ContentSystem.ContentType.Animation:
                        return "Animation";
                    case BelvoTo.ContentSystem.ContentType.Drawing:
                        return "Drawing";
                    case BelvoTo.ContentSystem.ContentType.EmptyViewer:
                        return "Whiteboard";
                    default:
                        return "";
                }
            }
        }
        public void SetTypeAndFileSize()
        {
            // File must be non-null on both paths: its extension is used when no local path is
            // set, and its fileSize is written when one is.
            ContentType = BelvoTo.ContentSystem.DataManagement.FileUtilities.GetContentTypeFromFileExtension(
                LocalFilePath != null ? System.IO.Path.GetExtension(LocalFilePath) : File.fileExtension
            );

            if (LocalFilePath != null)
            {
                long fileLength;
                try
                {
                    fileLength = new System.IO.FileInfo(LocalFilePath).Length;
                } 
                catch (Exception e)
                {
                    Debug.LogError("Could not get length of file " + LocalFilePath);
                    Debug.LogException(e);
                    // If the local file can't be read, the error is logged and the size falls back
                    // to a fixed 10000, so an unreadable path doesn't abort the call.
                    fileLength = 10000;
                }

                File.fileSize = (int)fileLength;
            }
        }
    }

    /// <summary>
    /// Holds a scenario's viewers together with its title, description and thumbnail images. It is
    /// decoded from JSON with the same restricted type list as ContentSpaceSetup.
    /// </summary>
    public class ContentScenarioSetup
    {
        public List<ContentViewerSetup> ScenarioViewers = new List<ContentViewerSetup>();
        
        public string Title;

        public string Description;

        public byte[] Thumbnail;

        public byte[] PanoramaThumbnail;

        public static ContentScenarioSetup DecodeFromJson(string json)
        {
            return JsonHelper.FromJson<ContentScenarioSetup>(json, ContentSpaceSetup.RestrictedJsonTypes);
        }
    }

    [Serializable]
    public class ContentSpaceList
    {
        public List<BackendFileInfo> ContentSpaces = new List<BackendFileInfo>();
    }

}
