// Stand-in for the Unity engine (UnityEngine): the object model: Object (a destroyed object equals null),
// GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Object
    {
        static int _lastId;
        [NonSerialized] internal int _id = NextId();
        [NonSerialized] internal bool _destroyed;
        [NonSerialized] string _name = "";

        internal Object CloneRaw() => (Object)MemberwiseClone();
        internal static int NextId() => System.Threading.Interlocked.Increment(ref _lastId);
        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => (object)o != null && !o._destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0);
        public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// This stub ignores allowDestroyingAssets, whereas Unity refuses to destroy an asset
        /// unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => Engine.DontDestroyOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Instantiate<Object>(original);

        public static T FindObjectOfType<T>() where T : Object => (T)Engine.Find(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Engine.Find(typeof(T), includeInactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Engine.Find(type, false).ToArray();
    }

    public enum PrimitiveType { Sphere, Cylinder, Cube, Plane }

    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> _components = new List<Component>();
        [NonSerialized] internal bool _active = true, _dontDestroy, _dying;
        [NonSerialized] internal Scene _scene;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _scene = SceneManager.GetActiveScene();
            transform = new Transform();
            Attach(transform);
            Engine.Register(this);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Scene scene => transform.root.gameObject is var r && r._dontDestroy ? SceneManager.DontDestroyScene : r._scene;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_dying && (transform._parent is null || transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value || _destroyed) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Engine.Activate(this, !was);
        }

        internal void Attach(Component c)
        {
            c._go = this;
            _components.Add(c);
            if (c is MonoBehaviour m) Engine.AddBehaviour(m);
        }

        // A Transform type given here replaces the plain Transform (as a RectTransform does in Unity).
        internal void ReplaceTransform(Transform t)
        {
            var old = transform;
            t.Take(old);
            _components[_components.IndexOf(old)] = t;
            t._go = this;
            transform = t;
            old._destroyed = true;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (!type.IsInstanceOfType(transform)) ReplaceTransform((Transform)Activator.CreateInstance(type, true));
                return transform;
            }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy && c is Behaviour b) Engine.Wake(b);
            return c;
        }

        IEnumerable<Component> Own(Type type) => _components.Where(c => !c._destroyed && type.IsInstanceOfType(c));

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform._children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (var t = transform; t is object; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public Component GetComponent(Type type) => Own(type).FirstOrDefault();
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => Own(typeof(T)).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)Tree(includeInactive).SelectMany(g => g.Own(typeof(T))).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Own(typeof(T))).Cast<T>().ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)Ancestors(includeInactive).SelectMany(g => g.Own(typeof(T))).FirstOrDefault();

        // A name with '/' is a path from a root object (leading '/') or from any object.
        public static GameObject Find(string name)
        {
            var parts = name.Split(new[] { '/' }, 2);
            if (name.StartsWith("/")) parts = name.Substring(1).Split(new[] { '/' }, 2);
            foreach (var g in Engine.Objects)
            {
                if (!g.activeInHierarchy || g.name != parts[0] || name.StartsWith("/") && g.transform._parent is object) continue;
                var t = parts.Length > 1 ? g.transform.Find(parts[1]) : g.transform;
                if (t is object && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            // Here a cylinder gets a BoxCollider and a plane gets no collider, whereas Unity gives
            // a cylinder a CapsuleCollider and a plane a MeshCollider.
            if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else if (type != PrimitiveType.Plane) g.AddComponent<BoxCollider>();
            return g;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }
        public string tag { get => _go.tag; set => _go.tag = value; }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _go.GetComponents(results);
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        bool _enabled = true;
        [NonSerialized] internal bool _awake;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_awake && _go.activeInHierarchy && !_destroyed) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && _awake && !_destroyed && _go.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _started;
        [NonSerialized] internal int _order;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName)
        {
            var c = StartCoroutine((IEnumerator)Engine.Method(GetType(), methodName, 0).Invoke(this, null));
            if (c != null) c.MethodName = methodName;
            return c;
        }

        public void StopCoroutine(string methodName) => Engine.StopCoroutines(c => c.Owner == this && c.MethodName == methodName);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutines(c => c == routine);
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutines(c => c.Owner == this && c.Routine == routine);
        public void StopAllCoroutines() => Engine.StopCoroutines(c => c.Owner == this);
        public void Invoke(string methodName, float time) => Engine.Invoke(this, methodName, time);
        public void CancelInvoke() => Engine.CancelInvoke(this);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Send(o, "Awake");
            Engine.Send(o, "OnEnable");
            return o;
        }
    }

    // Instantiate: a deep copy of the original's hierarchy, with new component instances of the same types whose
    // serialized fields (public or [SerializeField]; every field of a stand-in) are copied, and references into the
    // copied hierarchy pointing at the copies. The clones wake (Awake, OnEnable) once all is copied.
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src is null)
            {
                var copy = original.CloneRaw();
                copy._id = Object.NextId();
                copy.name = original.name + "(Clone)";
                CopyFields(original, copy, map, 0);
                if (copy is ScriptableObject) { Engine.Send(copy, "Awake"); Engine.Send(copy, "OnEnable"); }
                return copy;
            }
            var root = CloneTree(src, map);
            foreach (var p in map.ToList()) if (p.Key is Component) CopyFields(p.Key, p.Value, map, 0);
            root.name = src.name + "(Clone)";
            root._active = false;
            var t = root.transform;
            if (pose is var (position, rotation)) { t.SetParent(parent, false); t.SetPositionAndRotation(position, rotation); }
            else if (parent is object && !worldPositionStays) t.SetParent(parent, false);
            else { t.SetPositionAndRotation(src.transform.position, src.transform.rotation); t.SetParent(parent, true); }
            root.SetActive(src._active);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { tag = src.tag, layer = src.layer, _active = src._active };
            if (src.transform.GetType() != typeof(Transform)) g.ReplaceTransform((Transform)Activator.CreateInstance(src.transform.GetType(), true));
            map[src] = g;
            map[src.transform] = g.transform;
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(n);
                map[c] = n;
            }
            foreach (var child in src.transform._children)
            {
                var ct = CloneTree(child.gameObject, map).transform;
                ct._parent = g.transform;
                g.transform._children.Add(ct);
            }
            return g;
        }

        static FieldInfo[] Fields(Type type)
        {
            lock (_fields)
            {
                if (_fields.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => !x.IsNotSerialized && !x.IsInitOnly && (x.IsPublic || x.IsDefined(typeof(SerializeField)) || x.DeclaringType.Assembly == typeof(Object).Assembly)));
                return _fields[type] = list.ToArray();
            }
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in Fields(from.GetType()))
                if (Clone(f.GetValue(from), map, depth, f.DeclaringType.Assembly == typeof(Object).Assembly, out var v)) f.SetValue(to, v);
        }

        // False: the value is not serialized (a delegate, or a plain class of the project's that Unity would not copy).
        static bool Clone(object v, Dictionary<Object, Object> map, int depth, bool standIn, out object result)
        {
            result = v;
            switch (v)
            {
                case null: case string _: case ValueType _: return true;
                case Object o: result = map.TryGetValue(o, out var m) ? m : o; return true;
                case Delegate _: return false;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) if (Clone(a.GetValue(i), map, depth, standIn, out var e)) arr.SetValue(e, i);
                    result = arr;
                    return true;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) list.Add(Clone(x, map, depth, standIn, out var e) ? e : null);
                    result = list;
                    return true;
                case IDictionary d when standIn:
                    result = Activator.CreateInstance(v.GetType(), d);
                    return true;
            }
            var type = v.GetType();
            if (depth < 10 && type.IsSerializable && !(type.Namespace ?? "").StartsWith("System"))
            {
                result = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(v, result, map, depth + 1);
                return true;
            }
            return standIn;
        }
    }
}
