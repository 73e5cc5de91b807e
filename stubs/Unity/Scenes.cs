// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes as named, empty containers of root
// objects. The program starts in one scene ("Main", build index 0); loading a scene makes an empty one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene : IEquatable<Scene>
    {
        internal int handle;
        SceneManager.Data Info { get { int h = handle; return SceneManager.Find(d => d.Handle == h); } }
        public int buildIndex => Info?.BuildIndex ?? -1;
        public bool IsValid() => Info != null;

        public GameObject[] GetRootGameObjects()
        {
            var self = this;
            return Engine.Objects.Where(g => g.transform._parent is null && g.scene == self).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        internal class Data
        {
            public int Handle, BuildIndex;
            public string Name, Path;
        }

        static readonly List<Data> _scenes = new List<Data>();
        static Data _active;
        static int _lastHandle;
        internal static readonly Scene DontDestroyScene = new Scene { handle = -1 };

        static List<Data> Scenes
        {
            get
            {
                if (_active == null) _active = Add("Main", 0);
                return _scenes;
            }
        }

        static Data Add(string name, int buildIndex)
        {
            var d = new Data { Handle = ++_lastHandle, Name = name, Path = "Assets/Scenes/" + name + ".unity", BuildIndex = buildIndex };
            _scenes.Add(d);
            return d;
        }

        static Scene Of(Data d) => new Scene { handle = d?.Handle ?? 0 };
        internal static Data Find(Predicate<Data> p) => _scenes.Find(p);

        internal static void Reset()
        {
            _scenes.Clear();
            _active = null;
        }

        public static int sceneCount => Scenes.Count;
        public static Scene GetActiveScene() => Scenes.Count > 0 ? Of(_active) : default;
        public static Scene GetSceneAt(int index) => Of(Scenes[index]);
        public static Scene GetSceneByName(string name) => Of(Scenes.Find(d => d.Name == name));
        public static Scene GetSceneByPath(string path) => Of(Scenes.Find(d => d.Path == path));
        public static Scene GetSceneByBuildIndex(int buildIndex) => Of(Scenes.Find(d => d.BuildIndex == buildIndex));

        public static bool SetActiveScene(Scene scene)
        {
            var d = Scenes.Find(x => x.Handle == scene.handle);
            if (d != null) _active = d;
            return d != null;
        }

        /// <summary>
        /// Unlike Unity, which takes the scene from the build settings and finishes loading on the
        /// next frame, a load here runs at once and makes an empty scene named "Scene" followed by
        /// the index.
        /// </summary>
        public static void LoadScene(int buildIndex, LoadSceneMode mode) => Load("Scene" + buildIndex, buildIndex, mode);
        // A scene is named by its name or its path; either way it takes the file name as its name.
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Load(System.IO.Path.GetFileNameWithoutExtension(sceneName), -1, mode);

        /// <summary>
        /// The async loads run as a posted step, but like the others they make an empty scene
        /// rather than reading one.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            Engine.Post(() => { Load(sceneName, -1, mode); op.Complete(); });
            return op;
        }

        public static AsyncOperation LoadSceneAsync(int buildIndex, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            Engine.Post(() => { Load("Scene" + buildIndex, buildIndex, mode); op.Complete(); });
            return op;
        }

        // Unloading a scene destroys its root objects; an unknown name unloads nothing.
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var d = _scenes.Find(x => x.Name == sceneName);
            if (d != null) return UnloadSceneAsync(Of(d));
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        // Destroys the scene's root objects and drops the scene on the next frame.
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            Engine.Post(() =>
            {
                foreach (var g in Engine.Objects.Where(g => g.transform._parent is null && g.scene == scene).ToList()) Engine.DestroyNow(g);
                _scenes.RemoveAll(x => x.Handle == scene.handle);
                op.Complete();
            });
            return op;
        }

        // A single load destroys the objects of the loaded scenes (not those kept with DontDestroyOnLoad).
        static void Load(string name, int buildIndex, LoadSceneMode mode)
        {
            var d = Add(name, buildIndex);
            if (mode == LoadSceneMode.Additive) return;
            foreach (var g in Engine.Objects.Where(g => g.transform._parent is null && g.scene != DontDestroyScene).ToList()) Engine.DestroyNow(g);
            _scenes.RemoveAll(x => x != d);
            _active = d;
        }
    }
}
