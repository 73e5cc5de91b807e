// Stand-in for glTFast (GLTFast and its Materials, Logging, Loading, Export, Addons namespaces): GltfImport reads the
// file through the shared SharpGLTF loader (a failure is logged to its logger and Load answers false) and instantiates a
// scene under the instantiator's parent; GameObjectExport writes the added scene as glTF through SharpGLTF. No material
// variants; the defer agent keeps its budget and defers nothing.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GLTFast.Addons;
using GLTFast.Loading;
using GLTFast.Logging;
using GLTFast.Materials;
using SharpGLTF.Schema2;
using UnityEngine;
using UnityEngine.StandIn;

namespace GLTFast.Logging
{
    public interface ICodeLogger
    {
        void Error(string message);
    }

    public class LogItem
    {
        public LogItem(string message) { Message = message; }
        public string Message { get; }
        public override string ToString() => Message;
    }

    public class ConsoleLogger : ICodeLogger
    {
        public void Error(string message) => Debug.LogError(message);
    }

    public class CollectingLogger : ICodeLogger
    {
        readonly List<LogItem> _items = new List<LogItem>();
        public IEnumerable<LogItem> Items => _items;
        public void Error(string message) => _items.Add(new LogItem(message));

        public void LogAll()
        {
            foreach (var item in _items) Debug.LogError(item.Message);
            _items.Clear();
        }
    }
}

namespace GLTFast.Materials
{
    public class URPMaterialGenerator { }
}

namespace GLTFast.Loading
{
    public class TimeBudgetPerFrameDeferAgent : MonoBehaviour
    {
        public float FrameBudget { get; private set; } = 0.5f;
        public void SetFrameBudget(float newFrameBudget) => FrameBudget = newFrameBudget;
    }
}

namespace GLTFast.Addons
{
    public abstract class ImportAddonInstance : IDisposable
    {
        public abstract void Dispose();
    }
}

namespace GLTFast
{
    public enum NameImportMethod { Original }

    [Flags]
    public enum ComponentType { None = 0, Mesh = 1, Animation = 2, Camera = 4, All = ~0 }

    public class ImportSettings
    {
        public bool GenerateMipMaps;
        public int AnisotropicFilterLevel = 1;
        public NameImportMethod NodeNameMethod;
        public bool TexturesReadable;
    }

    public class InstantiationSettings
    {
        public ComponentType Mask = ComponentType.All;
    }

    public abstract class GltfImportBase : IDisposable
    {
        // The loaded data; callers release these fields by name through reflection after instantiation.
        Dictionary<Type, ImportAddonInstance> m_ImportInstances = new Dictionary<Type, ImportAddonInstance>();
        string[] m_NodeNames;
        IDisposable[] m_AccessorData;
        List<UnityEngine.Mesh> m_MeshAssignments;

        protected readonly ICodeLogger Logger;
        protected GltfImportBase(ICodeLogger logger) { Logger = logger; }

        protected ModelRoot Model { get; private set; }
        public int? DefaultSceneIndex => Model?.DefaultScene?.LogicalIndex;

        /// <summary>
        /// Reads at once through GltfLoader.Read, so the task is already complete; importSettings
        /// is ignored, and the url must be a local file path, where glTFast also loads http URLs
        /// and works asynchronously.
        /// </summary>
        public Task<bool> Load(string url, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                Model = GltfLoader.Read(url);
                m_NodeNames = new string[Model.LogicalNodes.Count];
                foreach (var node in Model.LogicalNodes) m_NodeNames[node.LogicalIndex] = node.Name;
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                Logger?.Error(e.Message);
                return Task.FromResult(false);
            }
        }

        public Task<bool> InstantiateSceneAsync(GameObjectInstantiator instantiator, int sceneIndex, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Model == null || sceneIndex < 0 || sceneIndex >= Model.LogicalScenes.Count) return Task.FromResult(false);
            // Only the Mesh bit of the mask is read: cameras and animation are never created
            // whatever the mask, and materials come from GltfLoader's plain Standard-shader
            // defaults rather than a material generator.
            m_MeshAssignments = GltfLoader.Instantiate(Model, sceneIndex, instantiator.Parent, null, (instantiator.Settings.Mask & ComponentType.Mesh) != 0);
            instantiator.SceneInstance = new GameObjectSceneInstance();
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            Model = null;
            if (m_ImportInstances != null) foreach (var i in m_ImportInstances.Values) i.Dispose();
            m_ImportInstances = null;
            m_NodeNames = null;
            m_AccessorData = null;
            m_MeshAssignments = null;
        }
    }

    public class GltfImport : GltfImportBase
    {
        /// <summary>
        /// deferAgent and materialGenerator are dropped; only the logger reaches the base class.
        /// </summary>
        public GltfImport(TimeBudgetPerFrameDeferAgent deferAgent = null, URPMaterialGenerator materialGenerator = null, ICodeLogger logger = null)
            : base(logger) { }
    }

    public class MaterialsVariantsControl
    {
        public int MaterialsVariantsCount => 0;
        public Task ApplyMaterialsVariantAsync(int variantIndex) => Task.CompletedTask;
    }

    public class GameObjectSceneInstance
    {
        public MaterialsVariantsControl MaterialsVariantsControl { get; }
    }

    public class GameObjectInstantiator
    {
        /// <summary>
        /// gltf and logger are ignored; only parent and settings are kept.
        /// </summary>
        public GameObjectInstantiator(GltfImportBase gltf, Transform parent, ICodeLogger logger = null, InstantiationSettings settings = null)
        {
            Parent = parent;
            Settings = settings ?? new InstantiationSettings();
        }

        internal Transform Parent { get; }
        internal InstantiationSettings Settings { get; }
        public GameObjectSceneInstance SceneInstance { get; internal set; }
    }

    public class MaterialsVariantsComponent : MonoBehaviour
    {
        public MaterialsVariantsControl Control { get; set; }
    }
}

namespace GLTFast.Export
{
    public enum GltfFormat { Json, Binary }
    public enum FileConflictResolution { Abort, Overwrite }

    public class ExportSettings
    {
        public GltfFormat Format;
        public FileConflictResolution FileConflictResolution;
    }

    public class GameObjectExport
    {
        readonly ExportSettings _settings;
        readonly ICodeLogger _logger;
        readonly List<(GameObject[] objects, string name)> _scenes = new List<(GameObject[], string)>();

        public GameObjectExport(ExportSettings exportSettings = null, ICodeLogger logger = null)
        {
            _settings = exportSettings ?? new ExportSettings();
            _logger = logger;
        }

        public bool AddScene(GameObject[] gameObjects, string name = null)
        {
            _scenes.Add((gameObjects, name));
            return true;
        }

        public Task<bool> SaveToFileAndDispose(string path, CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (System.IO.File.Exists(path) && _settings.FileConflictResolution != FileConflictResolution.Overwrite)
                    throw new System.IO.IOException("File exists: " + path);
                // Only the first added scene is written, where glTFast exports each added scene;
                // with none added, an empty scene is saved.
                var scene = _scenes.Count > 0 ? _scenes[0] : (new GameObject[0], null);
                GltfLoader.Save(scene.objects, path, scene.name, _settings.Format == GltfFormat.Binary);
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                _logger?.Error(e.Message);
                return Task.FromResult(false);
            }
            finally
            {
                _scenes.Clear();
            }
        }
    }
}
