// Stand-in for TriLib (TriLib, TriLib.AssimpInterop): reads only glTF (.gltf/.glb), through the shared SharpGLTF
// loader; the loaded model gets the options' Scale and RotationAngles and is handed to onAssetLoaded on the next frame.
// Other formats (FBX, OBJ, ...) and unreadable files fail: the error goes to onError on the next frame, or is thrown
// from the call when no onError is given. No metadata is reported.
using System;
using System.IO;
using TriLib.AssimpInterop;
using UnityEngine;
using UnityEngine.StandIn;

namespace TriLib.AssimpInterop
{
    public enum AssimpMetadataType { }
}

namespace TriLib
{
    public enum MaterialTransparencyMode { Default }
    public enum MaterialShadingMode { Default }
    public enum TextureCompression { Default }

    public class AssetLoaderOptions
    {
        public bool DontLoadMetadata, DontLoadAnimations, DontGenerateAvatar, DontApplyAnimations, AutoPlayAnimations, UseLegacyAnimations;
        public bool DontLoadBlendShapes, DontLoadCameras, DontLoadLights, DontLoadSkinning, UseOriginalPositionRotationAndScale;
        public bool ScanForAlphaMaterials, AddAssetUnloader;
        public MaterialTransparencyMode MaterialTransparencyMode;
        public MaterialShadingMode MaterialShadingMode;
        public TextureCompression TextureCompression;
        public float Scale = 1f;
        public Vector3 RotationAngles;

        public static AssetLoaderOptions CreateInstance() => new AssetLoaderOptions();
    }

    public class AssetLoaderAsync : IDisposable
    {
        public event Action<AssimpMetadataType, uint, string, object> OnMetadataProcessed;

        public void LoadFromFileWithTextures(string filename, AssetLoaderOptions options, GameObject wrapperGameObject,
            Action<GameObject> onAssetLoaded, Action<Exception> onError = null, Action<float> onProgress = null)
        {
            GameObject model;
            try
            {
                var ext = Path.GetExtension(filename).ToLowerInvariant();
                if (ext != ".gltf" && ext != ".glb") throw new NotSupportedException("TriLib stand-in reads only glTF: " + filename);
                model = GltfLoader.Load(filename);
            }
            catch (Exception e)
            {
                if (onError == null) throw;
                Engine.Post(() => onError(e));
                return;
            }
            if (options != null)
            {
                model.transform.localScale = Vector3.one * options.Scale;
                model.transform.localEulerAngles = options.RotationAngles;
            }
            if (wrapperGameObject) model.transform.SetParent(wrapperGameObject.transform, false);
            Engine.Post(() =>
            {
                onProgress?.Invoke(1f);
                onAssetLoaded?.Invoke(model);
            });
        }

        public void Dispose() { }
    }
}
