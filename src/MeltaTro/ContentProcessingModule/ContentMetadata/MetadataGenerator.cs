using System;
using System.Threading.Tasks;
using MeltaTro.ContentProcessingModule.Types;
using MeltaTro.ContentProcessingModule.Util;
using UnityEngine;

namespace MeltaTro.ContentProcessingModule.ContentMetadata
{
    /// <summary>
    /// A class that generates metadata for a piece of content
    /// </summary>
    public class MetadataGenerator
    {
        /// <summary>
        /// Static and shared by all generators; it must be set before any analysis that runs the
        /// external tool.
        /// </summary>
        public static string NodeContentProcessingExecutablePath;
        public static string FfprobeExecutablePath;

        /// <summary>
        /// Generates metadata on a file and returns it
        /// </summary>
        /// <param name="contentPath">The path to the content to be analyzed</param>
        /// <param name="contentType">The type of content to be analyzed</param>
        /// <returns>Returns metadata for the content</returns>
        public static async Task<Metadata> Generate(string contentPath, ContentType contentType)
        {
            MetadataGenerator generator;
            
            // Determine generator by content type
            switch (contentType)
            {
                // Only these five types have a generator; Animation, Procedure and Environment
                // content falls through to the exception.
                case ContentType.Model: generator = new ModelMetadataGenerator(); break;
                case ContentType.Image: generator = new ImageMetadataGenerator(); break;
                case ContentType.Video: generator = new VideoMetadataGenerator(); break;
                case ContentType.Audio: generator = new AudioMetadataGenerator(); break;
                case ContentType.Document: generator = new DocumentMetadataGenerator(); break;
                default: throw new Exception("No metadata generator for type: " + contentType.ToString());
            }

            // The content name is not passed on here, so it keeps its default of null.
            return await generator.Generate(contentPath);
        }

        /// <summary>
        /// The base version always throws, so every generator chosen above must override it.
        /// </summary>
        public virtual async Task<Metadata> Generate(string contentPath, string contentName = null) { throw new Exception("Override this class");}
    }
}
