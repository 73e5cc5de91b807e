/*
 * Loads a model file into a Unity GameObject with TriLib's asynchronous loader and returns a
 * success flag, the object and any caught exception. One options object is built on first use and
 * kept in a static field. Each load's metadata callback updates that object's Scale and
 * RotationAngles from the file's metadata, and those values stay on the shared options for later
 * loads. Load progress is passed on to the caller's delegate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TriLib;
using TriLib.AssimpInterop;
using UnityEngine;

namespace BelvoTo.ModelImportExport
{
    public class TriLibFBXImporter : AbstractModelImportExport
    {
        private static AssetLoaderOptions _assetLoaderOptions;

        public override async Task<(bool, GameObject, Exception)> LoadModelAsync(
            string inputPath,
            ProgressDelegate onProgress,
            bool prioritizeFrameRate,
            CancellationToken cancellationToken)
        {
            // This call initializes options and metadata structures
            if (_assetLoaderOptions == null)
            {
                // Built once and shared by every instance, so changes made by the metadata handler
                // carry over between loads.
                _assetLoaderOptions = GetAssetLoaderOptions();
            }

            // Turns the loader's completion callback into a task that can be awaited.
            var loadCompletionSource = new TaskCompletionSource<GameObject>();

            using var assetLoader = new AssetLoaderAsync();
            assetLoader.OnMetadataProcessed += AssetLoaderOnMetadataProcessed;

            try
            {
                // When the model is ready, the completion callback finishes the task. Progress is
                // passed to the caller with a null first argument.
                assetLoader.LoadFromFileWithTextures(inputPath, _assetLoaderOptions, null,
                    (model) => { loadCompletionSource.SetResult(model); }, null,
                    (progress) =>
                    {
                        onProgress?.Invoke(null, progress);
                    });

                var obj = await loadCompletionSource.Task;
                // A null model still completes the task; it is reported as failure with no
                // exception.
                return (obj != null, obj, null);
            }
            catch (Exception exception)
            {
                // Exceptions from starting the load or from awaiting it are returned rather than
                // rethrown.
                return (false, null, exception);
            }
        }

        private static void AssetLoaderOnMetadataProcessed(AssimpMetadataType metadataType, uint metadataIndex,
            string metadataKey, object metadataValue)
        {
            if (metadataKey == "UnitScaleFactor")
            {
                // The value is in cm, convert it to the scale used in Unity
                if (float.TryParse(metadataValue.ToString(), out var unitToScale))
                {
                    if (unitToScale > 0)
                    {
                        // For example, a factor of 2.54 gives a scale of 0.0254, and 1 gives 0.01.
                        // A zero, negative or unparsable value leaves Scale as it was.
                        _assetLoaderOptions.Scale = unitToScale * .01f;
                    }
                }
            }
            else if (metadataKey == "UpAxis")
            {
                // Only 1 and 2 are handled, and 2 rotates 90° about X. Any other value leaves
                // RotationAngles unchanged.
                switch ((int) metadataValue)
                {
                    case 1:
                        _assetLoaderOptions.RotationAngles = new Vector3(0f, 0f, 0f);
                        break;
                    case 2:
                        _assetLoaderOptions.RotationAngles = new Vector3(90f, 0f, 0f);
                        break;
                }
            }
        }

        private static void AssetLoaderOnMaterialCreated(uint materialIndex, bool isOverriden, Material material)
        {
        }

        /// <summary>
        /// Keeps metadata, which the scale and axis handling needs, and also keeps animations and
        /// skinning. Skips blend shapes, cameras, lights and avatar generation.
        /// </summary>
        private static AssetLoaderOptions GetAssetLoaderOptions()
        {
            var assetLoaderOptions = AssetLoaderOptions.CreateInstance();
            assetLoaderOptions.DontLoadMetadata = false;
            assetLoaderOptions.DontLoadAnimations = false;

            assetLoaderOptions.DontGenerateAvatar = true;
            assetLoaderOptions.DontApplyAnimations = false;
            assetLoaderOptions.AutoPlayAnimations = true;
            assetLoaderOptions.UseLegacyAnimations = true;

            assetLoaderOptions.DontLoadBlendShapes = true;
            assetLoaderOptions.DontLoadCameras = true;
            assetLoaderOptions.DontLoadLights = true;
            assetLoaderOptions.DontLoadSkinning = false;
            assetLoaderOptions.UseOriginalPositionRotationAndScale = true;

            assetLoaderOptions.ScanForAlphaMaterials = true;
            assetLoaderOptions.MaterialTransparencyMode = MaterialTransparencyMode.Default;
            assetLoaderOptions.MaterialShadingMode = MaterialShadingMode.Default;
            assetLoaderOptions.AddAssetUnloader = true;
            assetLoaderOptions.TextureCompression = TextureCompression.Default;
            return assetLoaderOptions;
        }
    }
}
