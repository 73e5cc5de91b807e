/*
 * Reads a glTF model with SharpGLTF and fills ModelMetadata. Mesh and morph counts come from the
 * logical meshes. Draw calls, triangles and world-space bounds come from every node that uses a
 * mesh. Each image becomes a texture entry through the image generator, and each animation gets
 * its own counts. Memory usage is summed last because it needs the texture estimates. The whole
 * load runs synchronously on the calling thread.
 */
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using MeltaTro.ContentProcessingModule.Types;
using SharpGLTF.Schema2;

namespace MeltaTro.ContentProcessingModule.ContentMetadata
{
    /// <summary>
    /// Reads a glTF or GLB file. Memory is the geometry and animation data plus the textures.
    /// </summary>
    public class ModelMetadataGenerator : MetadataGenerator
    {
        public override async Task<Metadata> Generate(string contentPath, string contentName = null)
        {
            var fileInfo = new FileInfo(contentPath);
            var model = ModelRoot.Load(contentPath);
            // ".gltf" in any letter case gives the JSON MIME type, and every other extension is
            // taken as binary. MorphTargetCount takes each mesh's largest primitive count and then
            // the largest of those; DefaultIfEmpty gives 0 for a model without meshes.
            var metadata = new ModelMetadata
            {
                ContentType = Types.ContentType.Model,
                ContentName = contentName ?? fileInfo.Name,
                DownloadSize = fileInfo.Length,
                MimeType = fileInfo.Extension.ToLower() == ".gltf" ? "model/gltf+json" : "model/gltf-binary",
                MeshCount = model.LogicalMeshes.Count,
                MorphTargetCount = model.LogicalMeshes.Select(mesh => mesh.Primitives.Max(primitive => primitive.MorphTargetsCount)).DefaultIfEmpty().Max(),
                ExtensionsUsed = model.ExtensionsUsed.ToList()
            };

            // The sentinels start at the extremes so the first position replaces both. If no node
            // draws, they keep these values, which is why Bounds is set only once a primitive was
            // seen.
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var node in model.LogicalNodes.Where(node => node.Mesh != null))
            {
                foreach (var primitive in node.Mesh.Primitives)
                {
                    metadata.DrawCallCount++;
                    // Each item from GetTriangleIndices is one triangle, so this counts triangles,
                    // not indices.
                    metadata.TriangleCount += primitive.GetTriangleIndices().Count();
                    foreach (var position in primitive.GetVertexAccessor("POSITION").AsVector3Array())
                    {
                        // Positions are moved into world space with the node's matrix, so a mesh
                        // drawn by two nodes widens the bounds at both places.
                        var worldPosition = Vector3.Transform(position, node.WorldMatrix);
                        min = Vector3.Min(min, worldPosition);
                        max = Vector3.Max(max, worldPosition);
                    }
                }
            }
            if (metadata.DrawCallCount > 0)
            {
                // For example, min (-1, 0, -2) and max (1, 2, 2) give center (0, 1, 0) and size
                // (2, 2, 4).
                metadata.Bounds = new Bounds3d { Center = (min + max) / 2, Size = max - min };
            }

            foreach (var image in model.LogicalImages)
            {
                using var stream = image.Content.Open();
                // An unnamed image is named by its logical index, so the third becomes "Image2".
                // The format is the content's file extension and the download size is its byte
                // length.
                metadata.Textures.Add(ImageMetadataGenerator.Generate(stream, image.Name ?? $"Image{image.LogicalIndex}", image.Content.FileExtension, image.Content.Content.Length));
            }

            foreach (var animation in model.LogicalAnimations)
            {
                metadata.Animations.Add(new AnimationMetadata
                {
                    ContentType = Types.ContentType.Animation,
                    ContentName = animation.Name,
                    Duration = animation.Duration,
                    // glTF exporters write one sampler for each channel.
                    Channels = animation.Channels.Count,
                    Samplers = animation.Channels.Count,
                    Keyframes = animation.Channels.Sum(CountKeyframes)
                });
            }

            // Accessor byte lengths stand for geometry and animation data, and the texture
            // estimates are added on top. This must follow the image loop that fills Textures.
            metadata.MemoryUsage = model.LogicalAccessors.Sum(accessor => (long)accessor.ByteLength) + metadata.Textures.Sum(texture => texture.MemoryUsage);

            return await Task.FromResult(metadata);
        }

        private static int CountKeyframes(AnimationChannel channel)
        {
            // Channels targeting any path other than translation, rotation, scale or weights add
            // no keyframes.
            return channel.TargetNodePath switch
            {
                PropertyPath.translation => CountKeys(channel.GetTranslationSampler()),
                PropertyPath.rotation => CountKeys(channel.GetRotationSampler()),
                PropertyPath.scale => CountKeys(channel.GetScaleSampler()),
                PropertyPath.weights => CountKeys(channel.GetMorphSampler()),
                _ => 0
            };
        }

        private static int CountKeys<T>(IAnimationSampler<T> sampler)
        {
            // Cubic-spline samplers are read through the cubic key list and all others through the
            // linear one, so either mode gives one entry per keyframe.
            return sampler.InterpolationMode == AnimationInterpolationMode.CUBICSPLINE ? sampler.GetCubicKeys().Count() : sampler.GetLinearKeys().Count();
        }
    }
}
