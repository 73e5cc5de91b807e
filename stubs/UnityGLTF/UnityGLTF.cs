// Stand-in for UnityGLTF (UnityGLTF, UnityGLTF.Cache, UnityGLTF.Loader): GLTFSceneImporter reads the file through the
// shared SharpGLTF loader and builds it under SceneParent with an InstantiatedGLTFObject on the root (a failure throws);
// GLTFSceneExporter writes a binary glTF through SharpGLTF. Textures are neither loaded nor exported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;
using UnityGLTF.Cache;
using UnityGLTF.Loader;

namespace UnityGLTF.Loader
{
    public class FileLoader
    {
        public FileLoader(string rootDirectoryPath) { RootDirectoryPath = rootDirectoryPath; }
        public string RootDirectoryPath { get; }
    }
}

namespace UnityGLTF.Cache
{
    public class MeshCacheData
    {
        public List<Mesh> Primitives { get; } = new List<Mesh>();
    }

    public class RefCountedCacheData
    {
        public List<MeshCacheData> MeshCache { get; } = new List<MeshCacheData>();
    }
}

namespace UnityGLTF
{
    public delegate Task<Texture2D> ExportCustomTextureTypeDelegateAsync(Texture texture);

    public class ImportOptions
    {
        public FileLoader DataLoader { get; set; }
    }

    public abstract class ImporterFactory : ScriptableObject
    {
        public abstract GLTFSceneImporter CreateSceneImporter(string gltfFileName, ImportOptions options);
    }

    public class DefaultImporterFactory : ImporterFactory
    {
        public override GLTFSceneImporter CreateSceneImporter(string gltfFileName, ImportOptions options) => new GLTFSceneImporter(gltfFileName, options);
    }

    public class InstantiatedGLTFObject : MonoBehaviour
    {
        public RefCountedCacheData CachedData { get; set; }
    }

    public class GLTFSceneImporter : IDisposable
    {
        public enum ColliderType { None }

        readonly string _path;

        public GLTFSceneImporter(string gltfFileName, ImportOptions options)
        {
            var root = options?.DataLoader?.RootDirectoryPath;
            _path = string.IsNullOrEmpty(root) ? gltfFileName : Path.Combine(root, gltfFileName);
        }

        public Transform SceneParent { get; set; }
        public ColliderType Collider { get; set; }
        /// <summary>
        /// The loader in this stub never reads these settings (collider type, LOD limit, timeout,
        /// texture and mesh options, shader name), unlike UnityGLTF, which applies them during
        /// import.
        /// </summary>
        public int MaximumLod { get; set; } = 300;
        public int Timeout { get; set; } = 8;
        public bool CompressTexturesOnCreation { get; set; }
        public bool IsMultithreaded { get; set; }
        public bool KeepCPUCopyOfMesh { get; set; }
        public bool KeepCPUCopyOfTexture { get; set; }
        public bool GenerateMipMapsForTextures { get; set; }
        public string CustomShaderName { get; set; }
        public GameObject CreatedObject { get; private set; }

        /// <summary>Builds the scene (-1: the default one); an inactive root when showSceneObj is false. A cancelled token stops it.</summary>
        public Task LoadSceneAsync(int sceneIndex = -1, bool showSceneObj = true, System.Threading.CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var model = GltfLoader.Read(_path);
            var go = new GameObject(Path.GetFileNameWithoutExtension(_path));
            go.SetActive(showSceneObj);
            if (SceneParent) go.transform.SetParent(SceneParent, false);
            var cache = new RefCountedCacheData();
            foreach (var mesh in GltfLoader.Instantiate(model, sceneIndex, go.transform))
            {
                var data = new MeshCacheData();
                data.Primitives.Add(mesh);
                cache.MeshCache.Add(data);
            }
            go.AddComponent<InstantiatedGLTFObject>().CachedData = cache;
            CreatedObject = go;
            // The whole import runs before this call returns, and the token is checked only once
            // at the start; UnityGLTF loads asynchronously and can be cancelled partway through.
            return Task.CompletedTask;
        }

        public void Dispose() { }
    }

    public class AsyncCoroutineHelper : MonoBehaviour { }

    public class ExportOptions
    {
        public ExportCustomTextureTypeDelegateAsync CustomTextureExporterAsync;
        public bool ExportInactivePrimitives = true;
        public AsyncCoroutineHelper AsyncCoroutineHelper;
        public Action<string, float> OnProgress;
    }

    public class GLTFSceneExporter
    {
        public delegate Texture2D ExportCustomTextureTypeDelegate(Texture texture);

        readonly Transform[] _roots;
        readonly ExportOptions _options;

        public GLTFSceneExporter(Transform[] rootTransforms, ExportOptions options)
        {
            _roots = rootTransforms;
            _options = options ?? new ExportOptions();
        }

        public Task SaveGLBToFullPathAsync(string sceneName, string fullPath)
        {
            // The file is fully written before the task is returned, unlike UnityGLTF's
            // asynchronous export.
            GltfLoader.Save(_roots.Select(t => t.gameObject), fullPath, sceneName, true, _options.ExportInactivePrimitives);
            _options.OnProgress?.Invoke(sceneName, 1f);
            return Task.CompletedTask;
        }
    }
}
