using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MeltaTro.ContentProcessingModule.Util;
using MeltaTro.ContentProcessingModule.Types;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace MeltaTro.ContentProcessingModule.ContentMetadata
{
    /// <summary>
    /// A base class that holds metadata that is relevant for all content types
    /// </summary>
    [JsonConverter(typeof(ContentMetadataConverter))]
    public class Metadata
    {
        /// <summary>
        /// Starts at CurrentVersion for new instances; a value read from JSON can replace it, so
        /// older saved metadata keeps its own number.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;
        /// <summary>
        /// Raise this whenever the saved shape of any metadata type changes, so readers can tell
        /// old JSON from new.
        /// </summary>
        public const int CurrentVersion = 4;
        
        /// <summary>
        /// Saved as the enum name instead of its number, so reordering ContentType members does not
        /// change what stored JSON means.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))] public ContentType ContentType { get; set; }
        public string MimeType { get; set; }       
        public long DownloadSize { get; set; }
        /// <summary>
        /// Can differ from DownloadSize, since it is the in-memory footprint when the content is
        /// used, not the file size.
        /// </summary>
        public long MemoryUsage { get; set; } // How much memory the file will take up when used
        
        /// <summary>
        /// Marked to be left out of analytics, since a content name can be user-supplied text.
        /// </summary>
        [AnalyticsIgnore] public string ContentName { get; set; }
    }
    
    /// <summary>
    /// A class that holds metadata for image content
    /// </summary>
    public class ImageMetadata : Metadata
    {
        // Image properties
        public string Format { get; set; }
        public int BitsPerPixel { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
    
    /// <summary>
    /// A class that holds metadata for video content
    /// </summary>
    public class VideoMetadata : Metadata
    {
        // Video properties
        public string Codec { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float Duration { get; set; }
    }
    
    /// <summary>
    /// A class that holds metadata for audio content
    /// </summary>
    public class AudioMetadata : Metadata
    {
        // Audio properties
        public string Codec { get; set; }
        public float Duration { get; set; }
        public int SampleRate { get; set; }
        public long Bitrate { get; set; }
        public int Channels { get; set; }
    }
    
    /// <summary>
    /// A class that holds metadata for document content
    /// </summary>
    public class DocumentMetadata : Metadata
    {
        // Documentation properties
        public int PageCount { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
    
    /// <summary>
    /// A class that holds metadata for 3d animation content
    /// </summary>
    public class AnimationMetadata : Metadata
    {
        // 3d Animation properties
        public int Keyframes { get; set; }
        public float Duration { get; set; }
        public int Channels { get; set; }
        public int Samplers { get; set; }
    }

    /// <summary>
    /// A class that holds metadata for 3d procedure content
    /// </summary>
    public class ProcedureMetadata : Metadata
    {
        public string ProcedureVersion { get; set; }
        public int TotalSteps { get; set; }
        /// <summary>
        /// Lists start empty instead of null, so code that sums over them works even when nothing
        /// was found.
        /// </summary>
        public List<ModelMetadata> Models { get; set; } = new List<ModelMetadata>();
        public int UniqueFiles { get; set; }
        public int TotalTriangles { get; set; }
        public int TotalDrawCalls { get; set; }
        public int TotalInstances { get; set; }
        public List<ImageMetadata> Images { get; set; } = new List<ImageMetadata>();
        public List<VideoMetadata> Videos { get; set; } = new List<VideoMetadata>();
        public List<AudioMetadata> Audio { get; set; } = new List<AudioMetadata>();
    }

    /// <summary>
    /// A class that holds metadata for environment content
    /// </summary>
    public class EnvironmentMetadata : Metadata
    {
        /// <summary>
        /// A long rather than an int, since summed texture memory can pass the int range of about 2
        /// GB.
        /// </summary>
        public long TextureMemory { get; set; }
        public int TotalPolygons { get; set; }
        public int UniqueMaterials { get; set; }

        public int Lights { get; set; }
        public int ReflectionProbes { get; set; }

        public int AudioSources { get; set; }
    }
}
