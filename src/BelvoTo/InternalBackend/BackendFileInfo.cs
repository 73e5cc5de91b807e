/*
 * Describes one stored backend file as it is exchanged through JSON: id, names and extension,
 * download URI, checksums, the addresses of its thumbnail, panorama, metadata and vanilla
 * variants, classification lists, and a JSON string of custom metadata. The MetaData property
 * parses that string lazily and caches the result. JSON-ignored runtime data, such as thumbnail
 * bytes and a realtime stamp, travels only in memory, and the stamp together with IsStillValid
 * treats fetched URLs as expired after 25 minutes. Serialization callbacks percent-escape names
 * and tags while writing and unescape them afterwards and after reading, so the object in memory
 * holds plain text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using BelvoTo.CSharpUtil;
using BelvoTo.UnityUtil;

namespace BelvoTo.InternalBackend
{
    [Serializable]
    public class BackendFileInfo
    {
        /// <summary>
        /// How long a URL is considered valid.
        /// </summary>
        private const float URLValidDurationInSeconds = 25 * 60;

        /// <summary>
        /// Selects which address GetBranchUrl returns; the explicit numbers fix each member's
        /// integer value.
        /// </summary>
        public enum FileBranch
        {
            Default = 0,
            Thumbnail = 1,
            PanoramaThumbnail = 2,
            ContentMetadata = 3,
            Vanilla = 4
        }

        public string id;

        public string fileName;
        public string fileExtension;
        public string uri;
        public int fileSize;
        public string md5;
        public string eTag;
        public string contentType;
        public string originalFileName;

        public List<string> containers;
        public List<string> languages;
        public List<string> tags;

        public string Thumbnail;
        public string PanoramaThumbnail;
        public string ThumbnailExtension;
        public string ThumbnailMd5;

        public string ContentMetadataFile;
        public string ContentMetadataFileMd5;

        public string[] FileReferences;

        /// <summary>
        /// Only available on live data, not on serialized data!
        /// </summary>
        [JsonIgnore]
        public float RealtimeStamp = -24 * 60 * 60 * 1f;

        private DateTime _lastModifiedUTC;

        /// <summary>
        /// The setter normalizes to UTC; a value of kind Unspecified is treated as local time by
        /// ToUniversalTime.
        /// </summary>
        public DateTime lastModified
        {
            get { return _lastModifiedUTC; }
            set { _lastModifiedUTC = value.ToUniversalTime(); }
        }

        /// <summary>
        /// Both strings convert back to local time, so the shown date can differ from the UTC date
        /// near midnight.
        /// </summary>
        public string lastModifiedFormatted => _lastModifiedUTC.ToLocalTime().ToString("yyyy-MM-dd");
        public string lastModifiedWithTime => _lastModifiedUTC.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

        private CustomMetaData _metaDataCache;

        public string VanillaFile { get; set; }
        public string VanillaFileExtension { get; set; }
        public string VanillaFileMd5 { get; set; }

        public string Payload { get; set; }

        /// <summary>
        /// Prefers the vanilla extension with every dot removed (".fbx" becomes "fbx"); otherwise
        /// returns fileExtension unchanged.
        /// </summary>
        public string OriginalExtension
        {
            get
            {
                if (!string.IsNullOrEmpty(VanillaFileExtension))
                {
                    return VanillaFileExtension.Replace(".", "");
                }
                return fileExtension;
            }
        }

        /// <summary>
        /// Thumbnail, PanoramaThumbnail and ContentMetadata return their field as stored, which may
        /// be null. Vanilla falls back to uri when no vanilla file is set, and Default or any
        /// undefined value also yields uri.
        /// </summary>
        public string GetBranchUrl(FileBranch branch)
        {
            switch (branch)
            {
                case FileBranch.Thumbnail:
                    return Thumbnail;
                case FileBranch.PanoramaThumbnail:
                    return PanoramaThumbnail;
                case FileBranch.ContentMetadata:
                    return ContentMetadataFile;
                case FileBranch.Vanilla:
                    if (!string.IsNullOrEmpty(VanillaFile))
                    {
                        return VanillaFile;
                    }
                    return uri;
                default:
                    return uri;
            }
        }

        [JsonIgnore]
        public byte[] ThumbnailBytes = null;
        [JsonIgnore]
        public byte[] PanoramaThumbnailBytes = null;

        public bool sharedReadOnlyFile = false;

        /// <summary>
        /// Marked JsonIgnore so the flag is written only once, through sharedReadOnlyFile, rather
        /// than again under this property's name.
        /// </summary>
        [JsonIgnore]
        public bool IsSharedReadOnly => sharedReadOnlyFile;

        /// <summary>
        /// This flag marks the files which need special treatment in the file management tool. This is for files like
        /// InsufficientRights, which needs to be sent to each rendering device of a client.
        /// </summary>
        [NonSerialized]
        [JsonIgnore]
        public bool IsSpecialProcedureInfo = false;

        /// <summary>
        /// Raw JSON text that backs the MetaData property.
        /// </summary>
        public string customMetaData;

        [JsonIgnore]
        public CustomMetaData MetaData
        {
            // Parses customMetaData only on first access, and an empty string yields a fresh empty
            // object. After that the cache is returned even if customMetaData is reassigned
            // directly.
            get
            {
                if (_metaDataCache == null)
                {
                    if (string.IsNullOrEmpty(customMetaData))
                    {
                        _metaDataCache = new CustomMetaData();
                    }
                    else
                    {
                        _metaDataCache = JsonHelper.FromJson<CustomMetaData>(customMetaData);
                    }
                }

                return _metaDataCache;
            }
            // Writes the JSON and caches the same instance. Later edits to that instance reach
            // customMetaData only when MetaData is assigned again.
            set
            {
                customMetaData = JsonHelper.ToJson<CustomMetaData>(value);
                _metaDataCache = value;
            }
        }

        /// <summary>
        /// Copies the info field by field. The classification lists become new lists, and null
        /// lists become empty ones. The thumbnail byte arrays and FileReferences are shared with
        /// the source rather than copied.
        /// </summary>
        public BackendFileInfo GetCopy()
        {
            BackendFileInfo o = new BackendFileInfo();
            o.id = id;
            o.RealtimeStamp = RealtimeStamp;
            o.ThumbnailBytes = ThumbnailBytes;
            o.PanoramaThumbnailBytes = PanoramaThumbnailBytes;
            o.fileName = fileName;
            // Reading MetaData here fills _metaDataCache if it was empty, so the
            // _metaDataCache.GetCopy() call further down never sees null. Assigning o.MetaData
            // also writes o.customMetaData, which is then overwritten with the source string.
            o.MetaData = MetaData.GetCopy();
            o.Thumbnail = Thumbnail;
            o.PanoramaThumbnail = PanoramaThumbnail;
            o.ThumbnailExtension = ThumbnailExtension;
            o.ThumbnailMd5 = ThumbnailMd5;
            o.ContentMetadataFile = ContentMetadataFile;
            o.ContentMetadataFileMd5 = ContentMetadataFileMd5;
            o.VanillaFile = VanillaFile;
            o.VanillaFileExtension = VanillaFileExtension;
            o.VanillaFileMd5 = VanillaFileMd5;
            o._lastModifiedUTC = _lastModifiedUTC;
            o._metaDataCache = _metaDataCache.GetCopy();
            o.contentType = contentType;
            // Overwrites the JSON produced by the MetaData setter with the source's exact text.
            o.customMetaData = customMetaData;
            o.fileSize = fileSize;
            o.md5 = md5;
            o.originalFileName = originalFileName;
            o.sharedReadOnlyFile = sharedReadOnlyFile;
            o.uri = uri;
            o.fileExtension = fileExtension;
            o.Payload = Payload;
            o.eTag = eTag;

            o.FileReferences = FileReferences;

            if (languages != null)
            {
                o.languages = new List<string>(languages);
            }
            else
            {
                o.languages = new List<string>();
            }

            if (tags != null)
            {
                o.tags = new List<string>(tags);
            }
            else
            {
                o.tags = new List<string>();
            }

            if (containers != null)
            {
                o.containers = new List<string>(containers);
            }
            else
            {
                o.containers = new List<string>();
            }

            return o;
        }

        /// <summary>
        /// Substitutes placeholders such as "NULL", "NoExt" and "NoTags" so that missing values
        /// show up in logs without throwing.
        /// </summary>
        public override string ToString()
        {
            return "BackendFileInfo (FileName:" + (fileName != null ? fileName : "NULL") +
                   ", ORIG: " + (originalFileName != null ? originalFileName : "NULL") +
                   ", EXT: " + (fileExtension != null ? fileExtension : "NoExt") +
                   ", URI: " + (uri != null ? uri : " NULLURI ") +
                   ", ID: " + (id != null ? id : "NoId") +
                   ", TAGS: " + (tags?.ToStringList() ?? "NoTags");
        }

        /// <summary>
        /// Uses the metadata title when it is set. Otherwise the title is the original name with
        /// "." + OriginalExtension removed wherever it occurs, then trimmed: "Pump.v2.fbx" with
        /// extension "fbx" gives "Pump.v2". Returns null when there is no title and
        /// originalFileName is null.
        /// </summary>
        public string GetDisplayTitle()
        {
            string titel;
            if (string.IsNullOrEmpty(MetaData.Title))
            {
                titel = originalFileName?.Replace("." + OriginalExtension, "");
            }
            else
            {
                titel = MetaData.Title;
            }

            titel = titel?.Trim();
            return titel;
        }

        /// <summary>
        /// Outputs default Bounds and returns false unless metadata, model metadata and its
        /// nullable Bounds are all present.
        /// </summary>
        public bool GetModelBounds(out Bounds modelBounds)
        {
            modelBounds = new Bounds();
            if (MetaData == null)
            {
                return false;
            }

            if (MetaData.ModelMetaData == null)
            {
                return false;
            }

            if (MetaData.ModelMetaData.Bounds == null)
            {
                return false;
            }

            modelBounds = (Bounds)MetaData.ModelMetaData.Bounds;
            return true;
        }

        /// <summary>
        /// Newtonsoft runs this before writing. It escapes the fields in place, so the instance
        /// holds escaped text until OnSerialized reverts it.
        /// </summary>
        [System.Runtime.Serialization.OnSerializing]
        internal void OnSerializingMethod(System.Runtime.Serialization.StreamingContext context)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                fileName = Uri.EscapeUriString(fileName);
            }

            if (!string.IsNullOrEmpty(originalFileName))
            {
                originalFileName = Uri.EscapeUriString(originalFileName);
            }

            if (tags != null && tags.Count > 0)
            {
                string value;
                for (int i = 0; i < tags.Count; i++)
                {
                    value = tags[i];
                    if (!string.IsNullOrEmpty(value))
                    {
                        tags[i] = Uri.EscapeUriString(value);
                    }
                }
            }
        }

        /// <summary>
        /// Undoes the in-place escaping once writing has finished, by reusing the deserialization
        /// step.
        /// </summary>
        [System.Runtime.Serialization.OnSerialized]
        internal void OnSerializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            OnDeserializedMethod(context);
        }

        /// <summary>
        /// Turns escaped values from JSON back into plain text, so "My%20File.fbx" becomes "My
        /// File.fbx". Null or empty names and tags are left as they are.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                fileName = Uri.UnescapeDataString(fileName);
            }

            if (!string.IsNullOrEmpty(originalFileName))
            {
                originalFileName = Uri.UnescapeDataString(originalFileName);
            }

            if (tags != null && tags.Count > 0)
            {
                string value;
                for (int i = 0; i < tags.Count; i++)
                {
                    value = tags[i];
                    if (!string.IsNullOrEmpty(value))
                    {
                        tags[i] = Uri.UnescapeDataString(value);
                    }
                }
            }
        }

        /// <summary>
        /// True while realtimeSinceStartup is below stamp + 1500: an info stamped at 100 stays
        /// valid until 1600 seconds.
        /// </summary>
        public bool IsStillValid()
        {
            return RealtimeStamp + URLValidDurationInSeconds > Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Expects a value on the Time.realtimeSinceStartup scale, because IsStillValid compares
        /// against that clock.
        /// </summary>
        public void SetTimeStamp(float realtime)
        {
            RealtimeStamp = realtime;
        }
    }
}
