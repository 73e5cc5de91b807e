// Stand-in for the Unity engine (UnityEngine): the player loop. Engine is the stand-in's own driver (the
// host and the tests call it); Time is Unity's clock as the loop advances it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>Seconds a frame advances the clock (when RealTime, also the least a frame lasts).</summary>
        public static float FrameTime = 1f / 60;
        /// <summary>When true a frame sleeps so it lasts FrameTime, and the clock follows the wall clock.</summary>
        public static bool RealTime;
        public static bool QuitRequested { get; internal set; }
        public static RuntimePlatform Platform = RuntimePlatform.LinuxPlayer;
        /// <summary>The device the program runs on (SystemInfo.deviceModel); null: this machine.</summary>
        public static string DeviceModel;
        /// <summary>Layer names by number: Unity's built-in layers; a host may name the project's own.</summary>
        public static readonly string[] Layers = new[] { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" }.Concat(new string[26]).ToArray();

        /// <summary>
        /// The fixed step is always 0.02 s, which is Unity's default fixedDeltaTime, but Unity lets
        /// a project change it and this cannot be changed here.
        /// </summary>
        internal const float FixedStep = 0.02f;
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly Dictionary<string, Object> Resources = new Dictionary<string, Object>();
        internal static string DataPath = "", PersistentDataPath = "", StreamingAssetsPath = "", TemporaryCachePath = "";
        internal static string[] CommandLine = new string[0];
        internal static int Phase, FixedSteps;
        internal const int Idle = 0, FixedPhase = 1, UpdatePhase = 2, EndPhase = 3;
        internal static Thread MainThread;

        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> _destroy = new List<(Object, float)>();
        static readonly List<(MonoBehaviour owner, string method, float due)> _invokes = new List<(MonoBehaviour, string, float)>();
        static readonly Dictionary<(Type, string, int), MethodInfo> _methods = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly MainThreadContext _context = new MainThreadContext();
        static double _lastFrame = -1;
        static GameObject _prefabs;

        /// <summary>An inactive holder for prefabs made in code: its children are neither awake nor found,
        /// and Instantiate gives active clones of them (as of a prefab asset).</summary>
        public static Transform Prefabs
        {
            get
            {
                if (!_prefabs) { _prefabs = new GameObject("Prefabs"); _prefabs.SetActive(false); _prefabs._dontDestroy = true; }
                return _prefabs.transform;
            }
        }

        public static void RegisterResource(string path, Object asset) => Resources[path] = asset;
        /// <summary>Opens the program through a deep link: sets Application.absoluteURL and raises deepLinkActivated.</summary>
        public static void OpenDeepLink(string url) => Application.OpenDeepLink(url);
        public static void SetCommandLine(string[] args) => CommandLine = args;

        public static void SetPaths(string dataPath, string persistentDataPath, string streamingAssetsPath, string temporaryCachePath)
        {
            (DataPath, PersistentDataPath, StreamingAssetsPath, TemporaryCachePath) = (dataPath, persistentDataPath, streamingAssetsPath, temporaryCachePath);
            PlayerPrefs.Unload();
        }

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod] static method of the assembly, in type order
        /// (the project's all load AfterSceneLoad).</summary>
        public static void RunRuntimeInitializeMethods(Assembly assembly)
        {
            Install();
            foreach (var m in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)).ToList())
                if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) Run(() => m.Invoke(null, null));
        }

        /// <summary>Runs one frame: fixed steps, Start, Update, coroutines, Invoke, posted continuations,
        /// LateUpdate, end-of-frame coroutines, then the deferred Destroy calls.</summary>
        public static void Frame()
        {
            Install();
            double now = Clock.Elapsed.TotalSeconds;
            // Unless RealTime is set, each frame advances the clock by exactly FrameTime however
            // long it really took, whereas Unity's deltaTime follows the wall clock. In RealTime
            // the step is capped at a third of a second.
            float dt = RealTime && _lastFrame >= 0 ? (float)Math.Min(now - _lastFrame, 1 / 3.0) : FrameTime;
            _lastFrame = now;
            Time.Advance(dt);

            Phase = FixedPhase;
            while (Time.fixedTime + FixedStep <= Time.time)
            {
                Time.fixedTime += FixedStep;
                FixedSteps++;
                Call("FixedUpdate");
                Resume(FixedPhase);
            }
            Phase = UpdatePhase;
            foreach (var b in _behaviours.ToArray())
                if (!b._started && b.isActiveAndEnabled) { b._started = true; Send(b, "Start"); }
            Call("Update");
            Resume(UpdatePhase);
            foreach (var i in _invokes.Where(i => i.due <= Time.time).ToList())
            {
                _invokes.Remove(i);
                if (i.owner) Send(i.owner, i.method);
            }
            _context.RunPosted();
            Call("LateUpdate");
            Application.BeforeRender();
            Phase = EndPhase;
            Resume(EndPhase);
            foreach (var d in _destroy.Where(d => d.due <= Time.time).ToList())
            {
                _destroy.Remove(d);
                DestroyNow(d.obj);
            }
            Phase = Idle;
            if (RealTime)
            {
                int rest = (int)((FrameTime - (Clock.Elapsed.TotalSeconds - now)) * 1000);
                if (rest > 0) Thread.Sleep(rest);
            }
        }

        /// <summary>Sends the application's loss (or regain) of focus: OnApplicationFocus and OnApplicationPause, in Unity's order.</summary>
        public static void SetPaused(bool paused)
        {
            if (paused) SendAll("OnApplicationFocus", false);
            SendAll("OnApplicationPause", paused);
            if (!paused) SendAll("OnApplicationFocus", true);
        }

        public static void RunFrames(int n) { for (int i = 0; i < n; i++) Frame(); }

        public static bool RunUntil(Func<bool> done, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Frame();
            }
            return done();
        }

        /// <summary>Destroys every object (OnDisable, OnDestroy) and clears coroutines, Invoke calls, posted
        /// continuations, PlayerPrefs, registered resources, scenes, platform, launch URL, Time and the clock settings.</summary>
        public static void Reset()
        {
            Install();
            // Objects made while the others go (a singleton asked for in an OnDestroy) go too.
            for (int pass = 0; pass < 3; pass++)
                foreach (var g in Objects.Where(g => g.transform._parent is null && !g._destroyed).ToList()) DestroyNow(g);
            Objects.Clear();
            _behaviours.Clear();
            _coroutines.Clear();
            _destroy.Clear();
            _invokes.Clear();
            _context.Clear();
            Resources.Clear();
            PlayerPrefs.Clear();
            SceneManager.Reset();
            Time.Reset();
            (Platform, DeviceModel) = (RuntimePlatform.LinuxPlayer, null);
            Application.absoluteURL = "";
            (RealTime, FrameTime, QuitRequested) = (false, 1f / 60, false);
            FixedSteps = 0;
            _lastFrame = -1;
        }

        // The calling thread becomes the main thread, with Unity's kind of SynchronizationContext.
        static void Install()
        {
            MainThread = Thread.CurrentThread;
            if (SynchronizationContext.Current != _context) SynchronizationContext.SetSynchronizationContext(_context);
        }

        internal static void Run(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- objects and messages ----

        internal static void Register(GameObject g) => Objects.Add(g);
        internal static void Post(Action a) => _context.Post(_ => a(), null);

        internal static void AddBehaviour(MonoBehaviour b)
        {
            b._order = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            // Behaviours with equal DefaultExecutionOrder run in the order they were added,
            // whereas Unity fixes no order among them.
            int i = _behaviours.FindIndex(x => x._order > b._order);
            _behaviours.Insert(i < 0 ? _behaviours.Count : i, b);
        }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (var g in Objects.ToArray())
            {
                if (g._destroyed || !includeInactive && !g.activeInHierarchy || _prefabs is object && g.transform.root == _prefabs.transform) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                foreach (var c in g._components.ToArray()) if (!c._destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        internal static int RootIndex(Transform t) => Objects.Where(g => g.transform._parent is null).Select(g => g.transform).ToList().IndexOf(t);

        internal static MethodInfo Method(Type type, string name, int args)
        {
            lock (_methods)
            {
                if (_methods.TryGetValue((type, name, args), out var m)) return m;
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args && !x.IsGenericMethodDefinition);
                return _methods[(type, name, args)] = m;
            }
        }

        // Calls a message by name if the object's class (or a base class) declares it; a returned IEnumerator runs as a coroutine.
        internal static void Send(Object o, string message, params object[] args)
        {
            var m = Method(o.GetType(), message, args.Length);
            if (m != null) Run(() => { if (m.Invoke(o, args) is System.Collections.IEnumerator e && o is MonoBehaviour b) StartCoroutine(b, e); });
        }

        static void Call(string message)
        {
            foreach (var b in _behaviours.ToArray())
                if (b._started && b.isActiveAndEnabled) Send(b, message);
        }

        internal static void SendAll(string message, params object[] args)
        {
            foreach (var b in _behaviours.ToArray()) if (b.isActiveAndEnabled) Send(b, message, args);
        }

        internal static void Wake(Behaviour b)
        {
            if (!b._awake)
            {
                Send(b, "Awake");
                b._awake = true;
            }
            if (b.enabled && !b._destroyed && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        // The object's activeInHierarchy has just become `on`: wake or disable its behaviours and those of its active children.
        internal static void Activate(GameObject g, bool on)
        {
            foreach (var c in g._components.ToArray())
            {
                if (g.activeInHierarchy != on) return;
                if (!(c is Behaviour b) || c._destroyed) continue;
                if (on) Wake(b);
                else
                {
                    if (b._awake && b.enabled) Send(b, "OnDisable");
                    if (b is MonoBehaviour m) StopCoroutines(x => x.Owner == m);
                }
            }
            foreach (var t in g.transform._children.ToArray())
                if (t.gameObject._active && g.activeInHierarchy == on) Activate(t.gameObject, on);
        }

        internal static void DontDestroyOnLoad(Object o)
        {
            var g = o as GameObject ?? (o as Component)?.gameObject;
            if (g) g.transform.root.gameObject._dontDestroy = true;
        }

        internal static void Destroy(Object o, float t)
        {
            if (o) _destroy.Add((o, Time.time + t));
        }

        // What an OnDestroy destroys of its own dying hierarchy goes with it.
        internal static void DestroyNow(Object o)
        {
            if (!o || (o as GameObject ?? (o as Component)?.gameObject)?._dying == true) return;
            switch (o)
            {
                case GameObject g:
                    bool was = g.activeInHierarchy;
                    var tree = g.Tree(true).ToList();
                    foreach (var x in tree) x._dying = true;
                    if (was) Activate(g, false);
                    foreach (var c in tree.SelectMany(x => x._components).ToList())
                        if (c is Behaviour b && b._awake) Send(c, "OnDestroy");
                    foreach (var x in tree)
                    {
                        foreach (var c in x._components) Kill(c);
                        x._destroyed = true;
                        Objects.Remove(x);
                    }
                    g.transform._parent?._children.Remove(g.transform);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy the Transform of '" + t.name + "'; destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is Behaviour cb && cb._awake)
                    {
                        if (cb.enabled && cb.gameObject.activeInHierarchy) Send(c, "OnDisable");
                        Send(c, "OnDestroy");
                    }
                    Kill(c);
                    c.gameObject._components.Remove(c);
                    break;
                default:
                    if (o is ScriptableObject) { Send(o, "OnDisable"); Send(o, "OnDestroy"); }
                    o._destroyed = true;
                    break;
            }
        }

        static void Kill(Component c)
        {
            c._destroyed = true;
            if (!(c is MonoBehaviour m)) return;
            _behaviours.Remove(m);
            StopCoroutines(x => x.Owner == m);
            _invokes.RemoveAll(i => i.owner == m);
        }

        // ---- coroutines and Invoke ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            _coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(Func<Coroutine, bool> which)
        {
            foreach (var c in _coroutines) if (which(c)) c.Done = true;
        }

        // Runs the coroutine until it yields something to wait for; a yielded IEnumerator runs nested.
        static void Step(Coroutine c)
        {
            while (!c.Done)
            {
                var top = c.Stack.Peek();
                bool more = false;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.Done = true; }
                if (c.Done) return;
                if (!more)
                {
                    c.Stack.Pop();
                    c.Done = c.Stack.Count == 0;
                    continue;
                }
                var y = top.Current;
                if (y is System.Collections.IEnumerator inner) { c.Stack.Push(inner); continue; }
                (c.Wait, c.Frame, c.Phase, c.Fixed) = (y, Time.frameCount, Phase, FixedSteps);
                c.Until = y is WaitForSeconds w ? Time.time + w.Seconds : y is WaitForSecondsRealtime r ? Time.realtimeSinceStartup + r.waitTime : 0;
                return;
            }
        }

        static bool Ready(Coroutine c, int phase)
        {
            switch (c.Wait)
            {
                case WaitForEndOfFrame _: return phase == EndPhase && (Time.frameCount > c.Frame || c.Phase < EndPhase);
                case WaitForFixedUpdate _: return phase == FixedPhase && FixedSteps > c.Fixed;
            }
            if (phase != UpdatePhase || Time.frameCount <= c.Frame) return false;
            switch (c.Wait)
            {
                case WaitForSeconds _: return Time.time >= c.Until;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartup >= c.Until;
                case Coroutine inner: return inner.Done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        static void Resume(int phase)
        {
            foreach (var c in _coroutines.ToArray())
                if (!c.Done && Ready(c, phase)) Step(c);
            _coroutines.RemoveAll(c => c.Done);
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time) => _invokes.Add((owner, method, Time.time + time));
        internal static void CancelInvoke(MonoBehaviour owner) => _invokes.RemoveAll(i => i.owner == owner);

        // Unity's main-thread SynchronizationContext: what is posted to it runs in the next frame on the main thread.
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override SynchronizationContext CreateCopy() => this;
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == MainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public void RunPosted()
            {
                for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var p); n--) Run(() => p.Item1(p.Item2));
            }

            public void Clear() { while (_queue.TryDequeue(out _)) { } }
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.StandIn;

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1;
        /// <summary>
        /// Unless RealTime is set, this is the loop's unscaled clock and grows by FrameTime per
        /// frame, whereas Unity's realtimeSinceStartup is wall-clock time since startup.
        /// WaitForSecondsRealtime waits on this value as well.
        /// </summary>
        public static float realtimeSinceStartup => Engine.RealTime ? (float)Engine.Clock.Elapsed.TotalSeconds : unscaledTime;
        internal static float fixedTime;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            smoothDeltaTime = frameCount == 1 ? deltaTime : smoothDeltaTime + (deltaTime - smoothDeltaTime) * 0.2f;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = smoothDeltaTime = fixedTime = 0;
            frameCount = 0;
            timeScale = 1;
        }
    }
}
