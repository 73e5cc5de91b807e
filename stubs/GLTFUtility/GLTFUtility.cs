// Stand-in for GLTFUtility (Siccity.GLTFUtility): ImportGLTFAsync/ImportGLBAsync read the file through the shared
// SharpGLTF loader and call back on the next frame with the model (null when it could not be read), no clips and a
// zero animation-memory estimate.
using System;
using UnityEngine;
using UnityEngine.StandIn;

namespace Siccity.GLTFUtility
{
    public delegate Texture2D CustomTextureImporterDelegate(byte[] bytes, string name, bool linear);

    public enum InterpolationMode { ImportFromFile }

    public class ImportSettings
    {
        public bool materials = true;
        public bool useLegacyClips;
        public bool keepCpuCopiesTextures;
        public bool importHidden;
        public InterpolationMode interpolationMode;
        public CustomTextureImporterDelegate customTextureImporter;
        public Material defaultMaterial;
    }

    public static class Importer
    {
        public static void ImportGLTFAsync(string filepath, ImportSettings importSettings, Action<GameObject, AnimationClip[], long> onFinished) =>
            Import(filepath, importSettings, onFinished);

        public static void ImportGLBAsync(string filepath, ImportSettings importSettings, Action<GameObject, AnimationClip[], long> onFinished) =>
            Import(filepath, importSettings, onFinished);

        static void Import(string filepath, ImportSettings settings, Action<GameObject, AnimationClip[], long> onFinished)
        {
            Engine.Post(() =>
            {
                GameObject model = null;
                try { model = GltfLoader.Load(filepath, settings?.defaultMaterial); }
                catch (Exception e) { Debug.LogException(e); }
                onFinished?.Invoke(model, new AnimationClip[0], 0);
            });
        }
    }
}
