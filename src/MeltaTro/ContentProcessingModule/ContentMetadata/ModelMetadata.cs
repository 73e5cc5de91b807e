using System.Collections.Generic;
using MeltaTro.ContentProcessingModule.Types;

namespace MeltaTro.ContentProcessingModule.ContentMetadata
{
    /// <summary>
    /// A class that holds metadata for 3d model content
    /// </summary>
    public class ModelMetadata : Metadata
    {
        // Counted as drawn: every node that shows a mesh adds its primitives' triangles and draw calls
        public int TriangleCount { get; set; }
        public int MeshCount { get; set; }
        /// <summary>
        /// The most morph targets any one mesh has.
        /// </summary>
        public int MorphTargetCount { get; set; }
        public int DrawCallCount { get; set; }
        /// <summary>
        /// In meters, around everything the model draws; null for a model that draws nothing.
        /// </summary>
        public Bounds3d Bounds { get; set; }
        public List<string> ExtensionsUsed { get; set; } = new List<string>();
        public List<ImageMetadata> Textures { get; set; } = new List<ImageMetadata>();
        public List<AnimationMetadata> Animations { get; set; } = new List<AnimationMetadata>();
    }
}
