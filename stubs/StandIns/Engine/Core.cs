// Stand-in for the Unity engine's object model: objects, game objects, components, transforms, behaviours,
// coroutines, time, input, layers and the frame loop. Nothing is rendered; StandInRuntime runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        static int _nextId;
        [NonSerialized] internal int _id = ++_nextId;
        [NonSerialized] internal bool _destroyed;
        internal string _name = "";

        /// <summary>
        /// This stub still reads and writes the name after the object is destroyed, unlike Unity,
        /// which throws a MissingReferenceException when a destroyed object's name is used.
        /// </summary>
        public string name
        {
            get => this is Component c && !ReferenceEquals(c._go, null) ? c._go._name : _name;
            set
            {
                if (this is Component c && !ReferenceEquals(c._go, null)) c._go._name = value;
                else _name = value;
            }
        }

        internal Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            return copy;
        }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            StandInRuntime.QueueDestroy(obj, t);
        }

        /// <summary>
        /// This stub ignores allowDestroyingAssets and destroys an asset like any other object.
        /// Unity refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (IsNull(obj)) return;
            StandInRuntime.DestroyNow(obj);
        }

        /// <summary>
        /// This stub marks the root of whatever hierarchy the target is in. Unity only honours
        /// DontDestroyOnLoad for root objects (or components on them) and warns and does nothing
        /// for a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._keep = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in StandInRuntime.Scene.ToArray())
            {
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go._components)
                    if (c is T tc && !c._destroyed) found.Add(tc);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal List<Component> _components = new List<Component>();
        [NonSerialized] internal bool _active = true;
        [NonSerialized] internal bool _inScene;
        [NonSerialized] internal bool _keep;
        [NonSerialized] int _layer;

        public GameObject(string name) : this(name, false)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, bool rect)
        {
            _name = name;
            var t = rect ? new RectTransform() : new Transform();
            t._go = this;
            _components.Add(t);
            StandInRuntime.Register(this);
        }

        public Transform transform => (Transform)_components[0];

        public int layer
        {
            get => _layer;
            // This stub stores any integer. Unity accepts only layers 0 to 31 and logs an error
            // for any other value.
            set => _layer = value;
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            StandInRuntime.RefreshTree(this);
        }

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform r) return r;
                return ReplaceTransform();
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c._go = this;
            _components.Add(c);
            StandInRuntime.RefreshComponent(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        RectTransform ReplaceTransform()
        {
            var old = transform;
            var r = new RectTransform { _go = this, _parent = old._parent, _children = old._children };
            r._localPosition = old._localPosition;
            r._localRotation = old._localRotation;
            r._localScale = old._localScale;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = r;
            foreach (var child in r._children) child._parent = r;
            old._destroyed = true;
            _components[0] = r;
            return r;
        }

        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c._destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => _components.Where(c => c is T && !c._destroyed).Cast<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components.ToArray())
                if (c is T t && !c._destroyed) found.Add(t);
            foreach (var child in go.transform._children.ToArray())
                Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// A path with a slash is matched only when its first segment is a root object's name, so
        /// "Root/Arm" works. A leading slash ("/Root/Arm"), which Unity accepts for a path from the
        /// root, finds nothing here.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in StandInRuntime.Scene.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    if (go.transform._parent == null && name.StartsWith(go._name + "/"))
                    {
                        var t = go.transform.Find(name.Substring(go._name.Length + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                }
                else if (go._name == name)
                {
                    return go;
                }
            }
            return null;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _go;

        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        [NonSerialized] internal bool _awoken;
        [NonSerialized] internal bool _started;
        [NonSerialized] internal bool _onEnabled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                StandInRuntime.RefreshComponent(this);
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && _go != null && _go.activeInHierarchy && _go._inScene;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool _done;
        internal int _kind; // 0 next frame, 1 seconds, 2 end of frame, 3 another coroutine
        internal int _frame;
        internal float _resumeAt;
        internal Coroutine _waitFor;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // This stub returns null for a null routine, unlike Unity, which throws a
            // NullReferenceException.
            if (routine == null) return null;
            if (_go == null || !_go.activeInHierarchy || _destroyed)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine { _owner = this };
            co._stack.Push(routine);
            _coroutines.Add(co);
            StandInRuntime.Coroutines.Add(co);
            StandInRuntime.Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine._done = true;
            _coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var co in _coroutines.ToArray()) StopCoroutine(co);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift = 304,
        Mouse0 = 323, Mouse1 = 324,
    }

    public static class Input
    {
        internal static HashSet<KeyCode> _down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => StandInRuntime.LogSink(message?.ToString());
        public static void LogWarning(object message) => StandInRuntime.LogSink("[Warning] " + message);
        public static void LogError(object message) => StandInRuntime.LogSink("[Error] " + message);
        public static void LogException(Exception exception) => StandInRuntime.LogSink("[Exception] " + exception);
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only layer 0 is named until the host calls DefineLayer. Unity also has its built-in
        /// names, such as "UI" at 5 and "Water" at 4, so NameToLayer of those gives -1 here.
        /// </summary>
        internal static readonly Dictionary<int, string> _names = new Dictionary<int, string> { { 0, "Default" } };

        public static int NameToLayer(string layerName)
        {
            foreach (var kv in _names)
                if (kv.Value == layerName) return kv.Key;
            return -1;
        }

        public static string LayerToName(int layer) => _names.TryGetValue(layer, out var n) ? n : "";
    }

    /// <summary>
    /// The stand-in's own controls, outside Unity's surface: the host program runs frames, presses keys,
    /// defines layers and clears the scene through it.
    /// </summary>
    public static class StandInRuntime
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> _pending = new List<(Object, float)>();
        static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        static int _assetDepth;

        public static Action<string> LogSink = Console.WriteLine;

        public static void DefineLayer(int index, string name) => LayerMask._names[index] = name;
        public static void PressKey(KeyCode key) => _pressed.Add(key);
        public static void BeginAssets() => _assetDepth++;
        public static void EndAssets() => _assetDepth--;

        internal static void Register(GameObject go)
        {
            if (_assetDepth > 0) return;
            go._inScene = true;
            Scene.Add(go);
        }

        // Runs one frame of the given length, in Unity's order of events.
        public static void RunFrame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            Input._down = new HashSet<KeyCode>(_pressed);
            _pressed.Clear();

            var behaviours = LiveBehaviours();
            foreach (var b in behaviours)
            {
                if (b._started || !b.isActiveAndEnabled) continue;
                b._started = true;
                var start = Message(b, "Start");
                if (start != null && Invoke(b, start) is IEnumerator routine) b.StartCoroutine(routine);
            }
            foreach (var b in behaviours)
                if (b._started && b.isActiveAndEnabled) Send(b, "Update");

            foreach (var co in Coroutines.ToArray())
            {
                if (co._done) continue;
                bool ready = co._kind == 0 && Time.frameCount > co._frame
                             || co._kind == 1 && Time.time >= co._resumeAt - 1e-5f
                             || co._kind == 3 && (co._waitFor == null || co._waitFor._done);
                if (ready) Step(co);
            }

            foreach (var go in Scene.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                // This stub sends OnAnimatorIK(0) to every active behaviour on the object once per
                // enabled Animator each frame. Unity calls it only for layers with the IK pass
                // turned on and a humanoid avatar, so code here sees it more often.
                foreach (var anim in go._components.OfType<Animator>().ToArray())
                {
                    if (anim._destroyed || !anim.enabled) continue;
                    anim.Tick(dt);
                    foreach (var b in go._components.OfType<MonoBehaviour>().ToArray())
                        if (b.isActiveAndEnabled) Send(b, "OnAnimatorIK", 0);
                }
            }

            foreach (var b in LiveBehaviours())
                if (b._started && b.isActiveAndEnabled) Send(b, "LateUpdate");

            foreach (var co in Coroutines.ToArray())
                if (!co._done && co._kind == 2) Step(co);

            Coroutines.RemoveAll(c => c._done);
            foreach (var p in _pending.ToArray())
            {
                if (p.at > Time.time + 1e-5f) continue;
                _pending.Remove(p);
                DestroyNow(p.obj);
            }
            Input._down.Clear();
        }

        // Destroys every scene object but those kept with DontDestroyOnLoad.
        public static void ResetScene()
        {
            foreach (var go in Scene.ToArray())
                if (!go._destroyed && go.transform._parent == null && !go._keep) DestroyNow(go);
            _pending.Clear();
            _pressed.Clear();
            Coroutines.RemoveAll(c => c._done);
        }

        static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in Scene.ToArray())
                if (!go._destroyed && go.activeInHierarchy)
                    list.AddRange(go._components.OfType<MonoBehaviour>());
            return list;
        }

        static MethodInfo Message(object target, string name)
        {
            var type = target.GetType();
            if (_messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == (name == "OnAnimatorIK" ? 1 : 0));
            _messages[(type, name)] = m;
            return m;
        }

        static object Invoke(Behaviour b, MethodInfo m, params object[] args)
        {
            try
            {
                return m.Invoke(b, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        static void Send(Behaviour b, string name, params object[] args)
        {
            if (b._destroyed) return;
            var m = Message(b, name);
            if (m != null) Invoke(b, m, args);
        }

        // Brings a behaviour's Awake, OnEnable and OnDisable up to date with its object's state.
        internal static void RefreshComponent(Component c)
        {
            if (!(c is MonoBehaviour b) || b._destroyed || b._go == null || !b._go._inScene) return;
            bool active = b._go.activeInHierarchy;
            if (active && !b._awoken)
            {
                b._awoken = true;
                Send(b, "Awake");
                if (b._destroyed) return;
            }
            bool enable = active && b.enabled;
            if (enable && !b._onEnabled)
            {
                b._onEnabled = true;
                Send(b, "OnEnable");
            }
            else if (!enable && b._onEnabled)
            {
                b._onEnabled = false;
                Send(b, "OnDisable");
                if (!active) b.StopAllCoroutines();
            }
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (var c in go._components.ToArray()) RefreshComponent(c);
            foreach (var child in go.transform._children.ToArray()) RefreshTree(child.gameObject);
        }

        internal static void QueueDestroy(Object obj, float t) => _pending.Add((obj, Time.time + t));

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            if (obj is GameObject go)
            {
                // Destroyed first, so that leaving its parent wakes nothing.
                DestroyTree(go);
                go.transform._parent?._children.Remove(go.transform);
                go.transform._parent = null;
            }
            else if (obj is Transform)
            {
                Debug.LogError("Can't destroy Transform component.");
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c._go?._components.Remove(c);
            }
            else
            {
                obj._destroyed = true;
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform._children.ToArray()) DestroyTree(child.gameObject);
            foreach (var c in go._components.ToArray()) DestroyComponent(c);
            go._destroyed = true;
            Scene.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b && !b._destroyed)
            {
                if (b._onEnabled)
                {
                    b._onEnabled = false;
                    Send(b, "OnDisable");
                }
                b.StopAllCoroutines();
                if (b._awoken) Send(b, "OnDestroy");
            }
            c._destroyed = true;
        }

        // Runs a coroutine until its next yield and records what it waits for.
        internal static void Step(Coroutine co)
        {
            if (co._done) return;
            if (co._owner == null || !co._owner._go.activeInHierarchy)
            {
                co._done = true;
                return;
            }
            while (true)
            {
                var top = co._stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co._done = true;
                    return;
                }
                if (co._done) return;
                if (!more)
                {
                    co._stack.Pop();
                    if (co._stack.Count == 0)
                    {
                        co._done = true;
                        co._owner._coroutines.Remove(co);
                        return;
                    }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        co._stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        co._kind = 1;
                        co._resumeAt = Time.time + w._seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co._kind = 2;
                        return;
                    case Coroutine other:
                        co._kind = 3;
                        co._waitFor = other;
                        return;
                    default:
                        co._kind = 0;
                        co._frame = Time.frameCount;
                        return;
                }
            }
        }
    }
}
