/*
 * Loads glTF files into the scene and exports GameObjects as GLB, using the UnityGLTF importer and
 * exporter behind the AbstractModelImportExport base. Loading points a file loader at the input
 * file's folder and sets up a scene importer from this component's fields. It parents the result
 * under this component's transform, scales it and empties the cached mesh primitives before
 * returning a result tuple. Exporting first removes MeshFilters without a mesh from the hierarchy,
 * then builds a GLTFSceneExporter whose progress and texture callbacks forward to the caller. The
 * importer factory is created on first load and reused afterwards.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using UnityGLTF;
using UnityGLTF.Cache;

namespace BelvoTo.ModelImportExport
{
    public class KhronosGLTFImportExport : AbstractModelImportExport
    {
        /// <summary>
        /// Uniform factor written to the loaded root's localScale, e.g. 2 gives a localScale of (2,
        /// 2, 2) and 1 leaves the size unchanged.
        /// </summary>
        [SerializeField]
        private float _importScale = 1f;
        /// <summary>
        /// Copied into importer.IsMultithreaded on every load.
        /// </summary>
        [SerializeField, Tooltip("Disable multithreading if you encounter white textures after loading multiple models at the same time")]
        private bool _allowMultithreaded = true;
        /// <summary>
        /// Only the shader's name reaches the importer, as CustomShaderName; null keeps the
        /// importer's default shader.
        /// </summary>
        public Shader OverrideShader;
        public float ImportScale { get => _importScale; set => _importScale = value; }
        public bool KeepCpuCopiesMesh;
        public bool KeepCpuCopiesTextures;
        public bool CompressImportTexture;
        public bool GenerateMipMaps;

        public GLTFSceneExporter.ExportCustomTextureTypeDelegate CustomTextureConverter;
        public ExportCustomTextureTypeDelegateAsync CustomTextureConverterAsync;
        public ProgressDelegate ProgressCallback;

        /// <summary>
        /// When true, the model is loaded without being shown and its root is left inactive, so the
        /// caller must activate it.
        /// </summary>
        [SerializeField]
        private bool _disableGameobjectOnImport = false;

        /// <summary>
        /// Null until the first LoadModelAsync call, which creates it and keeps it for later loads.
        /// </summary>
        private ImporterFactory factory;

        public override async Task<(bool,GameObject,Exception)>  LoadModelAsync(string inputPath, ProgressDelegate onProgress,
            bool prioritizeFrameRate, CancellationToken cancellationToken)
        {
            var importOptions = new ImportOptions();

            // Relative resources such as buffers and textures resolve against this directory,
            // while the importer receives only the file name.
            importOptions.DataLoader = new UnityGLTF.Loader.FileLoader(Path.GetDirectoryName(inputPath));
            

            if (factory==null)
            {
                factory = ScriptableObject.CreateInstance<DefaultImporterFactory>();

            }
            var importer = factory.CreateSceneImporter(
                Path.GetFileName(inputPath),
                importOptions
            );
            importer.SceneParent = gameObject.transform;
            importer.Collider = GLTFSceneImporter.ColliderType.None;
            importer.MaximumLod = 300;
            importer.Timeout = 8;
            importer.CompressTexturesOnCreation =  CompressImportTexture;
            importer.IsMultithreaded = _allowMultithreaded;
            importer.KeepCPUCopyOfMesh = KeepCpuCopiesMesh;
            importer.KeepCPUCopyOfTexture = KeepCpuCopiesTextures;
            importer.GenerateMipMapsForTextures = GenerateMipMaps;
            if (OverrideShader!=null)
            {
                importer.CustomShaderName = OverrideShader.name;
            }

            try
            {
                // The second argument asks the importer to show the objects only when
                // _disableGameobjectOnImport is false.
                await importer.LoadSceneAsync(-1, !_disableGameobjectOnImport, cancellationToken: cancellationToken);
                
                if (_disableGameobjectOnImport)
                {
                    // Deactivates the root explicitly after loading so it stays hidden even once
                    // the import has finished.
                    importer.CreatedObject.SetActive(false);
                }

                var go = importer.CreatedObject;
                go.transform.localScale = Vector3.one * _importScale;
                // The loop below dereferences this without a check, so if the component is missing
                // the exception is caught and reported as a failed load.
                var instantiatedGltfObject = go.GetComponent<InstantiatedGLTFObject>();
                var animation = go.GetComponent<Animation>();
                if (animation!=null)
                {
                    animation.Play();
                }
            
                // Empties each cached mesh's primitive list on the instantiated object once the
                // meshes have been built.
                foreach (MeshCacheData meshCacheData in instantiatedGltfObject.CachedData.MeshCache)
                {
                    meshCacheData.Primitives.Clear();
                }
                
                return (true, go, null);
            }
            catch (Exception e)
            {
                Debug.LogError("Khronos importer encountered an exception " + e);
                // Failures are reported through the tuple, not rethrown, so callers must check the
                // first item.
                return (false, null, e);
            }
            finally
            {
                // Runs on both the success and failure paths, and the returned GameObject stays in
                // the scene after disposal.
                importer.Dispose();   
            }
        }

        
        
        
        /// <summary>
        /// Exports a model
        /// </summary>
        /// <param name="exportObject">GameObject to be exported</param>
        /// <param name="fullExportFileName">Full file path of the exported file</param>
        /// <param name="onProgress">Export progress delegate, if available</param>
        /// <param name="cancellationToken"></param>
        /// <param name="exportOptions"></param>
        /// <returns></returns>
        public override async Task<bool> ExportModelAsync(GameObject exportObject, string fullExportFileName, ProgressDelegate onProgress,  CancellationToken cancellationToken, ExportOptions exportOptions = null)
        {
            // Setting up also deletes empty MeshFilters from the live object, so exporting changes
            // the source hierarchy.
            var exporter = SetupExporter(exportObject, exportOptions, onProgress);

            try
            {
                // The object's name becomes the GLB scene name, and any exception is logged and
                // turned into a false result.
                await exporter.SaveGLBToFullPathAsync(exportObject.name, fullExportFileName);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            
            return false;
        }

        private GLTFSceneExporter SetupExporter(GameObject exportObject,
            ExportOptions exportOptions,
            ProgressDelegate progressDelegate)
        {
            
            // Converts this module's options to UnityGLTF's, and a null exportOptions leaves no
            // custom texture exporter.
            var unityExportOptions = new UnityGLTF.ExportOptions
            {
                CustomTextureExporterAsync = exportOptions?.CustomTextureExport != null
                    ? (tex) =>
                    {
                        return exportOptions.CustomTextureExport?.Invoke(tex);
                    }
                    : null,
                ExportInactivePrimitives = false,
            
                AsyncCoroutineHelper = gameObject.TryGetComponent(out AsyncCoroutineHelper existingHelper) ? existingHelper : gameObject.AddComponent<AsyncCoroutineHelper>(),
                OnProgress = (string s, float v) =>
                {
                    // Wrapping the delegate lets a null progressDelegate be passed safely.
                    progressDelegate?.Invoke(s,v);
                },
            };

            // Must run before the exporter is built so that the exporter only ever sees the
            // cleaned hierarchy.
            PreprocessScanForExportRecursive(exportObject.transform);
            var exporter = new GLTFSceneExporter(new []{exportObject.transform}, unityExportOptions);
            return exporter;
        }
        
        private void PreprocessScanForExportRecursive(Transform scanparent)
        {
            MeshFilter mf = scanparent.GetComponent<MeshFilter>();
            if (mf!=null)
            {
                if (mf.sharedMesh == null)
                {
                    Debug.Log("Correcting null meshfilter on glb export");
                    // DestroyImmediate removes the component at once, whereas Destroy would wait
                    // until the frame ends, after the exporter has already read the hierarchy.
                    UnityEngine.Object.DestroyImmediate(mf);
                }
                
            }
            // Enumerating a Transform yields its direct children, and the recursion reaches every
            // depth below them.
            foreach (Transform subtransform in scanparent)
            {
                PreprocessScanForExportRecursive(subtransform);          
            }
        }
        
        
    }
    
}
