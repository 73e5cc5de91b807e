// Stand-in for the Unity engine (UnityEngine): engine services: Debug (to the console), PlayerPrefs (JSON under
// persistentDataPath), Application, SystemInfo (this machine), Screen, Resources (what the host registered),
// TextAsset and JsonUtility (handed on to Newtonsoft.Json, fields as Unity serializes them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum LogType { Error, Warning, Log, Exception, Assert }

    public static partial class Debug
    {
        public static bool isDebugBuild => false;
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogAssertion(object message) => Write(LogType.Assert, message);
        public static void LogAssertionFormat(string format, params object[] args) => Write(LogType.Assert, string.Format(format, args));
        public static void LogException(Exception e) => Write(LogType.Exception, e.GetType().FullName + ": " + e.Message, e.StackTrace);
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0) { }

        static void Write(LogType type, object message, string stackTrace = "")
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else Console.Error.WriteLine(type + ": " + text + (stackTrace == "" ? "" : "\n" + stackTrace));
            if (Thread.CurrentThread == Engine.MainThread) Application.Log(text, stackTrace, type);
        }
    }

    public static partial class PlayerPrefs
    {
        static Dictionary<string, object> _prefs;
        static string FilePath => Path.Combine(Engine.PersistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Prefs
        {
            get
            {
                if (_prefs != null) return _prefs;
                _prefs = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (var p in JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)))
                        _prefs[p.Key] = p.Value is long l ? (int)l : p.Value;
                return _prefs;
            }
        }

        internal static void Unload() => _prefs = null;
        internal static void Clear() => _prefs = new Dictionary<string, object>();
        public static int GetInt(string key, int defaultValue = 0) => Prefs.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Prefs[key] = value;
        public static void SetString(string key, string value) => Prefs[key] = value;

        public static void Save()
        {
            if (Engine.PersistentDataPath == "") return;
            Directory.CreateDirectory(Engine.PersistentDataPath);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Prefs));
        }
    }

    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer, VisionOS }
    public enum NetworkReachability { NotReachable, ReachableViaLocalAreaNetwork }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action<string> deepLinkActivated;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Events.UnityAction onBeforeRender;
        public static string dataPath => Engine.DataPath;
        public static string persistentDataPath => Engine.PersistentDataPath;
        public static string streamingAssetsPath => Engine.StreamingAssetsPath;
        public static string temporaryCachePath => Engine.TemporaryCachePath;
        public static RuntimePlatform platform => Engine.Platform;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// The product name and version are fixed here, unlike Unity, which takes them from the
        /// player settings.
        /// </summary>
        public static string productName => "Synergy";
        public static string version => "1.0.0";
        public static string absoluteURL { get; internal set; } = "";
        public static int targetFrameRate { get; set; } = -1;

        public static NetworkReachability internetReachability =>
            System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;

        /// <summary>Asks the wantsToQuit handlers; unless one refuses, sends OnApplicationQuit, raises quitting,
        /// saves PlayerPrefs and sets Engine.QuitRequested (the host then stops).</summary>
        public static void Quit()
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            Engine.SendAll("OnApplicationQuit");
            quitting?.Invoke();
            PlayerPrefs.Save();
            Engine.QuitRequested = true;
        }

        internal static void Log(string text, string stackTrace, LogType type) => logMessageReceived?.Invoke(text, stackTrace, type);
        internal static void BeforeRender() => onBeforeRender?.Invoke();

        internal static void OpenDeepLink(string url)
        {
            absoluteURL = url;
            deepLinkActivated?.Invoke(url);
        }
    }

    public static partial class SystemInfo
    {
        static string Read(string path) { try { return File.ReadAllText(path).Trim(); } catch { return ""; } }

        /// <summary>The machine's memory in MB.</summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        static readonly string _machineModel = Read("/sys/devices/virtual/dmi/id/product_name") is var m && m != "" ? m : Environment.MachineName;
        public static string deviceModel => Engine.DeviceModel ?? _machineModel;

        public static string deviceUniqueIdentifier { get; } = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
            Read("/etc/machine-id") is var id && id != "" ? id : Environment.MachineName))).ToLowerInvariant();

        /// <summary>No graphics device: nothing is drawn.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static bool supportsImageEffects => true;
        /// <summary>
        /// Every render texture format is reported as supported, unlike Unity, which asks the
        /// graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static bool SupportsBlendingOnRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public static partial class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080, unlike Unity, which gives the current window or
        /// display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public partial class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static partial class Resources
    {
        static IEnumerable<T> Match<T>(IEnumerable<Object> assets) =>
            assets.Select(a => a is T t ? t : a is GameObject g && typeof(Component).IsAssignableFrom(typeof(T)) ? g.GetComponent<T>() : default)
                .Where(a => a != null);

        public static T Load<T>(string path) where T : Object =>
            Engine.Resources.TryGetValue(path, out var a) ? Match<T>(new[] { a }).FirstOrDefault() : null;

        public static T[] LoadAll<T>(string path) where T : Object =>
            Match<T>(Engine.Resources.Where(p => path == "" || p.Key == path || p.Key.StartsWith(path.TrimEnd('/') + "/")).Select(p => p.Value)).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object =>
            Load<T>(path) ?? (T)Activator.CreateInstance(typeof(T), true);

        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.Find(typeof(T), true).Concat(Match<T>(Engine.Resources.Values)).OfType<T>().Distinct().ToArray();

        /// <summary>
        /// This completes at once and frees nothing, unlike Unity, which unloads unreferenced
        /// assets over later frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static void UnloadAsset(Object asset) { }
    }

    public static partial class JsonUtility
    {
        // Unity serializes public fields and [SerializeField] private ones, never properties.
        sealed class UnityFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var fields = new List<MemberInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField)))));
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ContractResolver = new UnityFields() };
        public static string ToJson(object obj, bool prettyPrint = false) => obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        /// <summary>
        /// Newtonsoft.Json also accepts what Unity's JsonUtility refuses, such as dictionaries and
        /// a top-level array, so JSON that loads here may fail in Unity.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }
}
