/*
 * Loads a .gltf or .glb file through GLTFUtility's Importer and returns a success flag, the model
 * placed under a new root object, and an exception slot that every shown path leaves null. The
 * importer reports its result through a callback, which a TaskCompletionSource turns into
 * something this async method can await. When clips come back, they go onto a legacy Animation
 * component, and a MILAREXAnimationInfo stores the size figure the importer reported.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Siccity.GLTFUtility;
using UnityEngine;
namespace BelvoTo.ModelImportExport
{
    public class GLTFUtilityImportExport : AbstractModelImportExport
    {
        public CustomTextureImporterDelegate CustomTextureImporter;
        public Material _defaultMaterial;

        public override async
            Task<(bool, GameObject, Exception)> LoadModelAsync(
                string inputPath, ProgressDelegate onProgress,
                bool prioritizeFrameRate,
                CancellationToken cancellationToken)
        {
            // Clips are imported as legacy clips because they are attached to an Animation
            // component below; hidden nodes are imported as well.
            var settings = new ImportSettings
            {
                interpolationMode = InterpolationMode.ImportFromFile,
                materials = true,
                useLegacyClips = true,
                keepCpuCopiesTextures = false,
                customTextureImporter = CustomTextureImporter,
		importHidden = true,
		defaultMaterial = _defaultMaterial
            };

            var tcs = new TaskCompletionSource<(GameObject, AnimationClip[], long)>();

            // Lowercasing first lets ".GLB" or ".Gltf" match too; any other extension logs an
            // error and returns failure.
            var ext = Path.GetExtension(inputPath)?.ToLower();
            if (ext == ".gltf")
            { Importer.ImportGLTFAsync(inputPath, settings, (model, clips, memory) => { tcs.SetResult((model, clips, memory)); }); }
            else if (ext == ".glb")
            { Importer.ImportGLBAsync(inputPath, settings, (model, clips, memory) => { tcs.SetResult((model, clips, memory)); }); }
            else
            {
                Debug.LogError("Unsupported file extension: " + ext);
                return (false, null, null);
            }

            // Execution continues only after the importer's callback has set the result; nothing
            // here adds a timeout.
            var (loadedObject, clips, estimatedAnimationSize) = await tcs.Task;

            if (loadedObject == null)
            {
                return (false, null, null);
            }

            if (clips.Length > 0)
            {
                var legacyAnim = loadedObject.AddComponent<Animation>();
                foreach (var clip in clips)
                {
                    legacyAnim.AddClip(clip, clip.name);
                }

                // The first clip becomes the Animation component's default clip.
                legacyAnim.clip = clips[0];
                var animationInfo = loadedObject.AddComponent<MILAREXAnimationInfo>();
                animationInfo.EstimatedAnimationSize = estimatedAnimationSize;
            }

            // Callers receive this new "Root" object, with the imported model as its only child.
            var root = new GameObject("Root");
            loadedObject.transform.SetParent(root.transform);
            loadedObject = root;

            return (true, loadedObject, null);
        }
    }
}
