/*
 * Imports glTF files into a new GameObject and exports a GameObject to a binary glTF file, both
 * through the GLTFast library. LoadModelAsync loads the file with a GltfImport that spreads its
 * work across frames through the required defer agent. It instantiates the default scene under a
 * fresh root, then frees the importer's internal buffers through reflection on GltfImportBase.
 * When the model has materials variants, a glFastImporterCleanup component keeps the importer so
 * it can be disposed later. Import and export share one CollectingLogger, which is flushed in each
 * method's finally block when console logging is enabled.
 */
using System;
using System.Collections.Generic;
using GLTFast;
using GLTFast.Addons;
using GLTFast.Export;
using GLTFast.Logging;
using GLTFast.Loading;
using GLTFast.Materials;
using System.Reflection;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelvoTo.ModelImportExport
{
    /// <summary>
    /// LoadModelAsync reads this component with GetComponent, so the attribute ensures the lookup
    /// finds one.
    /// </summary>
    [RequireComponent(typeof(TimeBudgetPerFrameDeferAgent))]
    public class GLTFastImportExport : AbstractModelImportExport
    {
        [SerializeField] private bool _disableGameobjectOnImport = false;
        [SerializeField] private bool _logToConsole = true;
        [SerializeField] ShaderVariantCollection _litVariantCollection;
        [SerializeField] Shader _litShader;
        [SerializeField] Shader _unlitShader;

        /// <summary>
        /// One material generator instance is reused by every import this component runs.
        /// </summary>
        private readonly URPMaterialGenerator _urpMaterialGenerator = new();
        /// <summary>
        /// The exporter writes to this logger. LoadModelAsync reads its items to build the failure
        /// message.
        /// </summary>
        private readonly CollectingLogger _logger = new();
        
        private void Start()
        {
            Debug.Log($"[{nameof(GLTFastImportExport)}] Lit shader: {_litShader.name} Shader Feature Variants: {_litVariantCollection.variantCount}");
            Debug.Log($"[{nameof(GLTFastImportExport)}] Unlit shader: {_unlitShader.name}");
        }

        public override async Task<(bool success, GameObject importedGameObject, Exception lastException)> LoadModelAsync(
            string inputPath,
            ProgressDelegate onProgress,
            bool prioritizeFrameRate,
            CancellationToken cancellationToken)
        {
            // The root is created before the try block so that both failure paths can destroy it.
            var importedModelTransform = new GameObject("GLTFast Imported Model").transform;
            var importedGameObject = importedModelTransform.gameObject;
            try
            {
                var deferAgent = gameObject.GetComponent<TimeBudgetPerFrameDeferAgent>();
                // Sets the per-frame time budget: 0.2 when frame rate has priority, otherwise 5.
                deferAgent.SetFrameBudget(prioritizeFrameRate ? 0.2f : 5f);
                // With console logging off, the importer and instantiator get a null logger.
                ConsoleLogger logger = _logToConsole ? new ConsoleLogger() : null;
                var importer = new GltfImport(deferAgent: deferAgent, materialGenerator: _urpMaterialGenerator, logger: logger);
                // Load a glTF file by URL
                var importSettings = new ImportSettings
                {
                    GenerateMipMaps = true,
                    AnisotropicFilterLevel = 3,
                    NodeNameMethod = NameImportMethod.Original,
                    TexturesReadable = false,
                };

                // The returned success flag is not checked here. A failed load shows up later as a
                // false result from InstantiateSceneAsync or as an exception.
                await importer.Load(inputPath, importSettings, cancellationToken);

                // The root is disabled before instantiation, so the meshes added under it appear
                // inactive.
                if(_disableGameobjectOnImport)
                {
                    importedGameObject.SetActive(false);
                }

                // Instantiating in separate GameObject to allow for proper destruction
                var instantiationSettings = new InstantiationSettings()
                {
                    Mask = ComponentType.Mesh | ComponentType.Animation | ComponentType.Camera, // limit instantiation to meshes, animation and cameras
                };
                var instantiator = new GameObjectInstantiator(
                    importer,
                    importedModelTransform,
                    logger: logger,
                    settings: instantiationSettings
                );
                // GetValueOrDefault falls back to scene 0 when the file declares no default scene.
                var loaded = await importer.InstantiateSceneAsync(instantiator, importer.DefaultSceneIndex.GetValueOrDefault(), cancellationToken);
                if (loaded)
                {
                    // Variants switch materials at runtime and need the importer's data. The
                    // cleanup component keeps a reference to the importer so that it can be
                    // disposed later.
                    var materialsVariantsControl = instantiator.SceneInstance.MaterialsVariantsControl;
                    if (materialsVariantsControl != null)
                    {
                        var materialsVariantsComponent = importedGameObject.AddComponent<MaterialsVariantsComponent>();
                        materialsVariantsComponent.Control = materialsVariantsControl;
                        var cleanup = importedGameObject.AddComponent<glFastImporterCleanup>();
                        cleanup.Importer = importer;
                    }
                }

                // This runs whether or not instantiation succeeded, so the importer's large
                // buffers are released in both cases.
                DisposeImportData(importer);

                if (!loaded)
                {
                    UnityEngine.Object.Destroy(importedGameObject);
                    // The exception message is every item in the shared collecting logger, joined
                    // with newlines.
                    var exception = string.Join('\n', _logger.Items.Select(item => item.ToString()));
                    return (false, null, new Exception(exception));
                }
            
                // Only an Animation component on the root itself is found and played.
                var animation = importedGameObject.GetComponent<Animation>();
                if(animation != null)
                {
                    animation.Play();
                }
                return (true, importedGameObject, null);
            }
            catch (Exception e)
            {
                UnityEngine.Object.Destroy(importedGameObject);
                return (false, null, e);
            }
            finally
            {
                if (_logToConsole)
                {
                    _logger.LogAll();
                }
            }
        }

        /// <summary>
        /// Caches FieldInfo lookups by field name. A name that is not found is cached as null.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> CachedFieldInfos = new();

        /// <summary>
        /// Applies each materials variant in turn, waiting one second between them, then starts
        /// again from index 0. With a count of 3, it applies 0, 1 and 2, then repeats.
        /// </summary>
        private static async void AutoChangeVariant(MaterialsVariantsComponent materialsVariantsComponent)
        {
            while (true)
            {
                int variantIndex = 0;
                while (variantIndex < materialsVariantsComponent.Control.MaterialsVariantsCount)
                {
                    await materialsVariantsComponent.Control.ApplyMaterialsVariantAsync(variantIndex);
                    await Task.Delay(1000);
                    variantIndex++;
                }
            }
        }
        
        /// <summary>
        /// Disposes of dictionary used for importing.
        /// </summary>
        /// <param name="importer">Importer instance</param>
        private static void DisposeImportData(GltfImport importer)
        {
            // The addon instances are disposed one by one, and then the dictionary field is set to
            // null.
            var importInstances = GetFieldValue<Dictionary<Type, ImportAddonInstance>>(importer, "m_ImportInstances");
            if (importInstances != null)
            {
                foreach (var kv in importInstances)
                {
                    kv.Value.Dispose();
                }
                SetFieldValue(importer, "m_ImportInstances", null);
            }

            SetFieldValue(importer, "m_NodeNames", null);
            
            // Entries in the accessor array may be null, so they are checked before each Dispose.
            var accessorData = GetFieldValue<IDisposable[]>(importer, "m_AccessorData");
            if (accessorData != null)
            {
                foreach (var kv in accessorData)
                {
                    kv?.Dispose();
                }
                SetFieldValue(importer, "m_AccessorData", null);
            }

            SetFieldValue(importer, "m_MeshAssignments", null);
        }

        /// <summary>
        /// Looks up non-public instance fields declared on GltfImportBase and stores each result in
        /// the static cache.
        /// </summary>
        private static FieldInfo GetFieldInfo(string fieldName)
        {
            if (CachedFieldInfos.TryGetValue(fieldName, out var cachedValue))
            {
                return cachedValue;
            }
            var value = typeof(GltfImportBase).GetField(fieldName, BindingFlags.NonPublic| BindingFlags.Instance);
            CachedFieldInfos[fieldName] = value;
            return value;

        }
        /// <summary>
        /// Because of the `as` cast, a field value of a different type comes back as null instead
        /// of throwing.
        /// </summary>
        private static T GetFieldValue<T>(GltfImportBase importer, string fieldName) where T : class
        {
            return GetFieldInfo(fieldName).GetValue(importer) as T;
        }

        private static void SetFieldValue(GltfImportBase importer, string fieldName, object value)
        {
            GetFieldInfo(fieldName).SetValue(importer, value);
        }

        
        /// <summary>
        /// Writes one scene named "GLTFast export" that contains only exportObject. Any exception
        /// is caught and reported as false.
        /// </summary>
        public override async Task<bool> ExportModelAsync(
            GameObject exportObject,
            string fullExportFileName,
            ProgressDelegate onProgress,
            CancellationToken cancellationToken,
            AbstractModelImportExport.ExportOptions exportOptions = null)
        {
            try
            {
                // Binary format produces a single file, and an existing file at the target path is
                // overwritten.
                var exportSettings = new ExportSettings()
                {
                    Format = GltfFormat.Binary,
                    FileConflictResolution = FileConflictResolution.Overwrite,
                };
                var exporter = new GameObjectExport(exportSettings, logger: _logger);
                var gameObjects = new[] { exportObject };
                exporter.AddScene(gameObjects, "GLTFast export");
                // The result is the success flag from SaveToFileAndDispose.
                return await exporter.SaveToFileAndDispose(fullExportFileName, cancellationToken);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (_logToConsole)
                {
                    _logger.LogAll();
                }
            }
        }
    }

    /// <summary>
    /// Holds the importer of a model that has materials variants. Other code can call Cleanup to
    /// dispose it.
    /// </summary>
    public class glFastImporterCleanup : MonoBehaviour
    {
        [field: SerializeField] public GltfImport Importer { get; set; }

        /// <summary>
        /// Logs an error and returns when no importer is set. Otherwise it disposes the importer.
        /// </summary>
        public void Cleanup()
        {
            if (Importer == null)
            {
                Debug.LogError("Importer was null!");
                return;
            }

            Debug.Log("Cleaned up variants");
            Importer.Dispose();
        }
    }
}
