// Stands in for the Unity engine (UnityEngine, UnityEngine.Audio, UnityEngine.Rendering) as far as the
// plug-in, its self test and the other stand-ins use it. Real where the plug-in works through it: the object
// model (hierarchy, components, Instantiate, Destroy), the math, frames and coroutines
// (Application.RunFrame), simple physics over colliders, meshes that keep their geometry,
// materials that keep their properties and audio clips that keep their samples. Nothing is
// rendered or heard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32 }

    public enum FindObjectsSortMode { None }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>
    /// A destroyed object compares equal to null (==, !=, implicit bool); Equals and GetHashCode stay
    /// reference-based.
    /// </summary>
    public class Object
    {
        [NonSerialized] internal bool _destroyed;
        [NonSerialized] private string _name = "";

        /// <summary>
        /// Reading or setting the name still works after the object is destroyed here, while Unity
        /// throws a MissingReferenceException for a destroyed object.
        /// </summary>
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        /// <summary>
        /// Unity's Equals follows the same rule as ==, so there a destroyed object also equals
        /// null; here only the same reference is equal.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroys at the end of the frame in which t seconds have passed (the next frame when called between frames).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!(obj is null)) Frames.PendingDestroy.Add((obj, Time._time + Math.Max(0f, t)));
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            // The allowDestroyingAssets flag is ignored here. In Unity it has to be true before an
            // asset may be destroyed.
            if (!(obj is null)) obj.DestroyNow();
        }

        internal virtual void DestroyNow() => _destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, position, rotation);

        /// <summary>Under parent, at the original's local placement.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, default, default);

        /// <summary>
        /// A GameObject (or a component's GameObject; nothing else is copied here) is copied with
        /// its whole hierarchy; each component is made with its constructor, then its serialized
        /// fields are copied, with references into the copied hierarchy pointed at the copies.
        /// Awake runs on the copy when it is active in the hierarchy.
        /// </summary>
        private static Object Clone(Object original, Transform parent, bool place, Vector3 pos, Quaternion rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = src.CopyShell(map);
            foreach (var kv in map)
                if (kv.Key is Component c && !(c is Transform)) CopyFields(c, (Component)kv.Value, map);
            root.name = src.name + "(Clone)";
            Transform t = root.transform;
            if (!(parent is null)) t.SetParentRaw(parent);
            if (place) t.SetPositionAndRotation(pos, rot);
            else if (parent is null) t.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            root.AwakeTree();
            return map[original];
        }

        /// <summary>
        /// Unity's rule: public fields not [NonSerialized], non-public ones with [SerializeField];
        /// the stand-in's own engine components copy all their fields not marked [NonSerialized].
        /// </summary>
        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = src.GetType(); t != typeof(Object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly && (t.Namespace ?? "").StartsWith("UnityEngine", StringComparison.Ordinal);
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) continue;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object c) ? c : o;
            if (v is Array a && a.Rank == 1)
            {
                Array n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Remap(a.GetValue(i), map), i);
                return n;
            }
            Type type = v?.GetType();
            if (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)v;
                var n = (IList)Activator.CreateInstance(type, list.Count);
                foreach (object x in list) n.Add(Remap(x, map));
                return n;
            }
            // Any other reference, such as an instance of a [Serializable] class, ends up shared
            // by the original and the copy. Unity's serializer gives the copy its own instance of
            // such a field.
            return v;
        }

        /// <summary>Components (or GameObjects) of the objects active in the hierarchy.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.Live)
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go._components) if (c is T tc) found.Add(tc);
            }
            return found.ToArray();
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject not yet destroyed is in Live, the registry the frames, physics and
    /// FindObjectsByType work on; they only see objects active in the hierarchy.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();

        [NonSerialized] internal readonly List<Component> _components = new List<Component>();
        private readonly Transform _transform;
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
            Live.Add(this);
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        public bool activeInHierarchy =>
            _activeSelf && !_destroyed && (_transform.parent is null || _transform.parent.gameObject.activeInHierarchy);

        /// <summary>Activating runs Awake on the components that have not had it.</summary>
        public void SetActive(bool value)
        {
            // Only Awake follows here. Unity also sends OnEnable to each enabled behaviour when
            // the object becomes active in the hierarchy, and OnDisable when it stops being
            // active. This stub sends neither.
            _activeSelf = value;
            AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Constructs the component; Awake runs at once when the object is active in the hierarchy.</summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return _transform;
            Component c;
            try { c = (Component)Activator.CreateInstance(componentType, true); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            Attach(c);
            // Unity calls OnEnable on an enabled behaviour straight after its Awake. This stub
            // stops at Awake.
            if (activeInHierarchy && c is MonoBehaviour mb) Frames.Awake(mb);
            return c;
        }

        internal void Attach(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in _components) if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in _transform._children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in _components) if (c is T t) found.Add(t);
            foreach (Transform child in _transform._children) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; !(t is null); t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Awake on every component of this subtree that is active in the hierarchy and has not had it.</summary>
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in _components.ToArray())
                if (c is MonoBehaviour mb && !mb._awoken && !mb._destroyed) Frames.Awake(mb);
            foreach (Transform child in _transform._children.ToArray()) child.gameObject.AwakeTree();
        }

        /// <summary>An unparented copy of this subtree: names, layers, local placement and freshly constructed components.</summary>
        internal GameObject CopyShell(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, hideFlags = hideFlags, _activeSelf = _activeSelf };
            map[this] = copy;
            map[_transform] = copy._transform;
            copy._transform.localPosition = _transform.localPosition;
            copy._transform.localRotation = _transform.localRotation;
            copy._transform.localScale = _transform.localScale;
            foreach (Component c in _components)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(n);
                map[c] = n;
            }
            foreach (Transform child in _transform._children)
                child.gameObject.CopyShell(map)._transform.SetParentRaw(copy._transform);
            return copy;
        }

        /// <summary>OnDestroy on the components that had Awake, then the children; then it leaves its parent and the registry.</summary>
        internal override void DestroyNow()
        {
            if (_destroyed) return;
            // No OnDisable is sent before OnDestroy here. Unity first sends OnDisable to each
            // enabled behaviour of an active object it destroys.
            foreach (Component c in _components.ToArray())
                if (c is MonoBehaviour mb && mb._awoken && !mb._destroyed) Frames.Send(mb, "OnDestroy");
            foreach (Transform child in _transform._children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in _components) c._destroyed = true;
            _destroyed = true;
            _transform.SetParentRaw(null);
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is MonoBehaviour mb && mb._awoken) Frames.Send(mb, "OnDestroy");
            // Here a Transform is removed like any other component. Unity refuses to destroy a
            // Transform and logs an error telling the caller to destroy the GameObject instead.
            _gameObject?._components.Remove(this);
            _destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>
        /// Only the flag changes here. In Unity, changing enabled on a behaviour whose object is
        /// active in the hierarchy also sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get => _enabled; set => _enabled = value; }
    }

    /// <summary>Awake, Start, Update and OnDestroy are found by name, whatever their access.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awoken;
        [NonSerialized] internal bool _started;

        /// <summary>Runs the routine to its first yield now; Application.RunFrame steps it on.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Frames.Start(routine, this);
        }
    }
}

namespace UnityEngine
{
    /// <summary>Local position, rotation and scale under an optional parent; world values are composed through the parents.</summary>
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] private Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal Transform() { }

        public Transform parent => _parent;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!(t._parent is null)) t = t._parent;
                return t;
            }
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        /// <summary>Moving under an active parent runs Awake on what had not had it.</summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            for (Transform a = p; !(a is null); a = a._parent)
                if (ReferenceEquals(a, this)) throw new InvalidOperationException("A transform cannot be parented to itself or its child.");
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                SetPositionAndRotation(pos, rot);
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            gameObject.AwakeTree();
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        internal void SetParentRaw(Transform p)
        {
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
        }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent is null ? m : _parent.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }

        /// <summary>The product of the local scales up the hierarchy (rotated, skewed scales are not resolved).</summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = _localScale;
                for (Transform p = _parent; !(p is null); p = p._parent) s = Vector3.Scale(s, p._localScale);
                return s;
            }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }
}

namespace UnityEngine
{
    public enum LogType { Error, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        private static bool _quit;

        public static bool runInBackground { get; set; }

        /// <summary>Ends the run: no frame runs after it.</summary>
        public static void Quit() => _quit = true;

        /// <summary>
        /// Stand-in: one frame of deltaTime seconds (none once Quit was called). Advances Time;
        /// Start (once, before its first Update), then Update on every enabled behaviour active in
        /// the hierarchy; steps the coroutines, then those waiting for the end of the frame; then
        /// performs the Destroy calls whose time has come. Returns whether the frame ran.
        /// </summary>
        public static bool RunFrame(float deltaTime)
        {
            if (!_quit) Frames.Run(deltaTime);
            return !_quit;
        }

        internal static void Log(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Time
    {
        /// <summary>The one simulated clock behind time and realtimeSinceStartup.</summary>
        internal static double _time;

        public static float time => (float)_time;
        public static float deltaTime { get; private set; }
        /// <summary>
        /// This value moves only when Application.RunFrame advances the clock. In Unity it is real
        /// elapsed time since startup, which keeps running between frames and is independent of
        /// Time.time.
        /// </summary>
        public static float realtimeSinceStartup => (float)_time;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            _time += dt;
        }
    }

    /// <summary>Writes to the console and raises Application.logMessageReceived.</summary>
    public static class Debug
    {
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", "");
        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");

        private static void Write(LogType type, string condition, string stackTrace)
        {
            Console.Error.WriteLine("[Unity " + type + "] " + condition + (type == LogType.Exception ? "\n" + stackTrace : ""));
            Application.Log(condition, stackTrace, type);
        }
    }

    /// <summary>Seeded with 0 at start, so runs repeat.</summary>
    public static class Random
    {
        private static readonly System.Random _rng = new System.Random(0);

        /// <summary>
        /// NextDouble is always below 1, so maxInclusive itself is never returned. Unity's float
        /// Range can return either end. Example: Range(2, 4) gives values from 2 up to, but not
        /// including, 4.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);
    }

    public sealed class WaitForEndOfFrame { }

    /// <summary>Stepped as a nested routine: the caller resumes once keepWaiting is false.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    /// <summary>Counts from the first check (the yield) until Time.realtimeSinceStartup has moved on by waitTime.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double _until = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0) _until = Time._time + waitTime;
                if (Time._time < _until - 1e-6) return true;
                _until = -1;
                return false;
            }
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
        internal MonoBehaviour Owner;
        internal bool Done;
        internal Coroutine Child;
        internal int ResumeFrame;
        internal int EndFrame = -1;

        internal Coroutine() { }
    }

    /// <summary>The frame loop, the coroutine scheduler, the pending destroys and the message calls.</summary>
    internal static class Frames
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Coroutine> Running = new List<Coroutine>();
        internal static readonly List<(Object obj, double due)> PendingDestroy = new List<(Object, double)>();
        private static bool _inFrame, _inEndOfFrame;

        internal static void Awake(MonoBehaviour mb)
        {
            mb._awoken = true;
            Send(mb, "Awake");
        }

        /// <summary>Calls the named parameterless method (the most derived one); exceptions are logged, as Unity does.</summary>
        internal static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, AnyInstance, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                if (m.Invoke(mb, null) is IEnumerator routine) Start(routine, mb);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Run(float dt)
        {
            Time.Advance(dt);
            _inFrame = true;
            try
            {
                var behaviours = new List<MonoBehaviour>();
                foreach (GameObject go in GameObject.Live.ToArray())
                    if (go.activeInHierarchy)
                        foreach (Component c in go._components) if (c is MonoBehaviour mb) behaviours.Add(mb);
                foreach (MonoBehaviour mb in behaviours)
                    if (Alive(mb) && !mb._started) { mb._started = true; Send(mb, "Start"); }
                foreach (MonoBehaviour mb in behaviours) if (Alive(mb) && mb._started) Send(mb, "Update");
                StepCoroutines(false);
                _inEndOfFrame = true;
                StepCoroutines(true);
                List<(Object obj, double due)> due = PendingDestroy.FindAll(p => p.due <= Time._time + 1e-6);
                PendingDestroy.RemoveAll(p => p.due <= Time._time + 1e-6);
                // Destroys run here after the end-of-frame coroutines have stepped. In Unity,
                // delayed destruction happens after the Update loop but before rendering, and so
                // before WaitForEndOfFrame resumes. A coroutine resuming at the end of the frame
                // in which its target is due therefore still sees the target alive here.
                foreach ((Object obj, double _) in due) obj.DestroyNow();
            }
            finally
            {
                _inFrame = _inEndOfFrame = false;
            }
        }

        private static bool Alive(MonoBehaviour mb) => !mb._destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        internal static Coroutine Start(IEnumerator routine, MonoBehaviour owner)
        {
            var c = new Coroutine { Routine = routine, Owner = owner };
            Step(c);
            if (!c.Done) Running.Add(c);
            return c;
        }

        /// <summary>One step of the routine, then what it yielded decides when the next comes.</summary>
        private static void Step(Coroutine c)
        {
            object current;
            try
            {
                if (!c.Routine.MoveNext()) { c.Done = true; return; }
                current = c.Routine.Current;
            }
            catch (Exception e)
            {
                c.Done = true;
                Debug.LogException(e);
                return;
            }
            c.Child = null;
            c.EndFrame = -1;
            c.ResumeFrame = Time.frameCount + 1;
            switch (current)
            {
                case WaitForEndOfFrame _:
                    c.EndFrame = _inFrame && !_inEndOfFrame ? Time.frameCount : Time.frameCount + 1;
                    break;
                case Coroutine nested:
                    if (!nested.Done) c.Child = nested;
                    break;
                case IEnumerator nested:
                    Coroutine child = Start(nested, c.Owner);
                    if (!child.Done) c.Child = child;
                    break;
            }
        }

        private static bool Ready(Coroutine c, bool endOfFrame)
        {
            if (endOfFrame) return c.EndFrame >= 0 && c.EndFrame <= Time.frameCount;
            if (c.EndFrame >= 0) return false;
            if (c.Child != null) return c.Child.Done;
            return Time.frameCount >= c.ResumeFrame;
        }

        /// <summary>Repeats while something moved, so a caller resumes in the frame its nested routine ends.</summary>
        private static void StepCoroutines(bool endOfFrame)
        {
            for (bool moved = true; moved;)
            {
                moved = false;
                foreach (Coroutine c in Running.ToArray())
                {
                    if (c.Done) continue;
                    if (c.Owner._destroyed || !c.Owner.gameObject.activeInHierarchy) { c.Done = true; continue; }
                    if (!Ready(c, endOfFrame)) continue;
                    Step(c);
                    moved = true;
                }
                Running.RemoveAll(c => c.Done);
            }
        }
    }
}

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 up => new Vector2(0f, 1f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public float sqrMagnitude => x * x + y * y;
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public override bool Equals(object other) => other is Vector2 v && x.Equals(v.x) && y.Equals(v.y);
        public override int GetHashCode() => (x, y).GetHashCode();
    }

    [Serializable]
    public struct Vector3 : IFormattable
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float this[int index]
        {
            get => index == 0 ? x : index == 1 ? y : index == 2 ? z : throw new IndexOutOfRangeException("Invalid Vector3 index!");
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else if (index == 2) z = value;
                else throw new IndexOutOfRangeException("Invalid Vector3 index!");
            }
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized => Normalize(this);

        public static Vector3 Normalize(Vector3 v)
        {
            float m = v.magnitude;
            return m > 1e-5f ? v / m : zero;
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>Approximate, as in Unity: the difference is shorter than 1e-5.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);

        /// <summary>"(x, y, z)", each with the format ("F2" by default), invariant unless a provider is given.</summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format)) format = "F2";
            formatProvider = formatProvider ?? CultureInfo.InvariantCulture.NumberFormat;
            return "(" + x.ToString(format, formatProvider) + ", " + y.ToString(format, formatProvider) + ", " + z.ToString(format, formatProvider) + ")";
        }
    }
}

namespace UnityEngine
{
    [Serializable]
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float tx = 2f * (q.y * v.z - q.z * v.y), ty = 2f * (q.z * v.x - q.x * v.z), tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(v.x + q.w * tx + q.y * tz - q.z * ty, v.y + q.w * ty + q.z * tx - q.x * tz, v.z + q.w * tz + q.x * ty - q.y * tx);
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float half = angle * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        /// <summary>Degrees, applied as Unity does: about Z, then X, then Y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n > 0f ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : q;
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized, b = toDirection.normalized;
            float d = Vector3.Dot(a, b);
            if (d > 0.999999f) return identity;
            if (d < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            return new Quaternion(c.x, c.y, c.z, 1f + d).normalized;
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        /// <summary>Turns +Z onto forward with +Y as near upwards as it goes; forward along upwards turns the shortest way.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f == Vector3.zero) return identity;
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, f);
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        /// <summary>The rotation whose matrix has the columns r, u, f.</summary>
        internal static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float t = r.x + u.y + f.z, s;
            if (t > 0f)
            {
                s = (float)Math.Sqrt(t + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            s = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
        }

        public Quaternion normalized
        {
            get
            {
                float m = (float)Math.Sqrt(Dot(this, this));
                return m < Mathf.Epsilon ? identity : new Quaternion(x / m, y / m, z / m, w / m);
            }
        }
    }

    /// <summary>Column-major as in Unity: m{row}{column}, index = row + column * 4.</summary>
    [Serializable]
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public float this[int row, int column] { get => this[row + column * 4]; set => this[row + column * 4] = value; }

        public float this[int index]
        {
            get => index switch
            {
                0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
                8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33,
                _ => throw new IndexOutOfRangeException("Invalid matrix index!"),
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 zero => default;
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Matrix4x4
            {
                m00 = (1f - 2f * (y * y + z * z)) * s.x, m10 = 2f * (x * y + z * w) * s.x, m20 = 2f * (x * z - y * w) * s.x,
                m01 = 2f * (x * y - z * w) * s.y, m11 = (1f - 2f * (x * x + z * z)) * s.y, m21 = 2f * (y * z + x * w) * s.y,
                m02 = 2f * (x * z + y * w) * s.z, m12 = 2f * (y * z - x * w) * s.z, m22 = (1f - 2f * (x * x + y * y)) * s.z,
                m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1f,
            };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);

        public Matrix4x4 transpose
        {
            get
            {
                var r = new Matrix4x4();
                for (int i = 0; i < 16; i++) r[i / 4, i % 4] = this[i % 4, i / 4];
                return r;
            }
        }

        public float determinant => (float)Invert(out _);

        /// <summary>The zero matrix when singular, as in Unity.</summary>
        public Matrix4x4 inverse { get { Invert(out Matrix4x4 r); return r; } }

        /// <summary>Gauss-Jordan elimination with partial pivoting in double; returns the determinant.</summary>
        private double Invert(out Matrix4x4 result)
        {
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, i + 4] = 1.0; }
            double det = 1.0;
            result = zero;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i, c]) > Math.Abs(a[p, c])) p = i;
                if (Math.Abs(a[p, c]) < 1e-30) return 0.0;
                if (p != c) { det = -det; for (int j = 0; j < 8; j++) (a[p, j], a[c, j]) = (a[c, j], a[p, j]); }
                double pivot = a[c, c];
                det *= pivot;
                for (int j = 0; j < 8; j++) a[c, j] /= pivot;
                for (int i = 0; i < 4; i++)
                {
                    if (i == c || a[i, c] == 0.0) continue;
                    double f = a[i, c];
                    for (int j = 0; j < 8; j++) a[i, j] -= f * a[c, j];
                }
            }
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) result[i, j] = (float)a[i, j + 4];
            return det;
        }

        /// <summary>Approximate, as in Unity: each column within 1e-5.</summary>
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b)
        {
            for (int c = 0; c < 4; c++)
            {
                float d = 0f;
                for (int r = 0; r < 4; r++) { float e = a[r, c] - b[r, c]; d += e * e; }
                if (d >= 9.99999944E-11f) return false;
            }
            return true;
        }

        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !(a == b);

        public override bool Equals(object other)
        {
            if (!(other is Matrix4x4 m)) return false;
            for (int i = 0; i < 16; i++) if (!this[i].Equals(m[i])) return false;
            return true;
        }

        public override int GetHashCode() => (m00, m11, m22, m03, m13, m23).GetHashCode();
    }
}

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 57.29578f;
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        /// <summary>Halves go to the even neighbour, as in Unity.</summary>
        public static float Round(float f) => (float)Math.Round(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    /// <summary>An axis-aligned box; Contains is inclusive; ClosestPoint of an inside point is the point.</summary>
    [Serializable]
    public struct Bounds
    {
        private Vector3 m_Center, m_Extents;

        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

        public Vector3 center => m_Center;
        public Vector3 size => m_Extents * 2f;
        public Vector3 extents => m_Extents;
        public Vector3 min => m_Center - m_Extents;
        public Vector3 max => m_Center + m_Extents;

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        public bool Contains(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
        }

        public Vector3 ClosestPoint(Vector3 point) => Vector3.Min(Vector3.Max(point, min), max);

        /// <summary>The world box around a box given in the space of the matrix.</summary>
        internal static Bounds Transformed(Matrix4x4 m, Vector3 center, Vector3 size)
        {
            Vector3 e = size * 0.5f;
            var we = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(m.MultiplyPoint3x4(center), we * 2f);
        }

        public override string ToString() => "Center: " + m_Center + ", Extents: " + m_Extents;
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    /// <summary>Nothing reads a pixel here: textures take them and drop them.</summary>
    [Serializable]
    public struct Color32
    {
        public Color32(byte r, byte g, byte b, byte a) { }
    }

    /// <summary>Nothing reads a rectangle here: sprites and pixel reads only take one.</summary>
    [Serializable]
    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
    }

    [Serializable]
    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }
}

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    /// <summary>A fixed list of layer names (the game's names the code uses, after Unity's built-in ones).</summary>
    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "piece", "terrain", "static_solid", "piece_nonsolid", "Default_small",
        };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>World bounds and closest points follow the transform at once (no physics step).</summary>
    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        /// <summary>
        /// Sphere, capsule and mesh colliders keep this zero-size box at the object's position
        /// here, both in overlap tests and raycasts. In Unity they report the world box around
        /// their actual shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        /// <summary>The nearest point of a box given in local space.</summary>
        internal Vector3 LocalBoxClosest(Vector3 center, Vector3 size, Vector3 point)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 local = m.inverse.MultiplyPoint3x4(point);
            return m.MultiplyPoint3x4(new Bounds(center, size).ClosestPoint(local));
        }

        /// <summary>Where a unit ray enters the box, with the face's normal; a ray starting inside does not hit.</summary>
        internal static bool Slab(Vector3 o, Vector3 d, Bounds b, out float distance, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            Vector3 lo = b.min, hi = b.max;
            distance = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t0 = (lo[i] - o[i]) / d[i], t1 = (hi[i] - o[i]) / d[i];
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > near) { near = t0; axis = i; }
                far = Math.Min(far, t1);
            }
            if (axis < 0 || near > far || near < 0f) return false;
            distance = near;
            normal[axis] = d[axis] > 0f ? -1f : 1f;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Bounds.Transformed(transform.localToWorldMatrix, center, size);
        public override Vector3 ClosestPoint(Vector3 position) => LocalBoxClosest(center, size, position);
    }

    /// <summary>The plug-in only tells these kinds apart; none is made here.</summary>
    public class SphereCollider : Collider { }

    public class CapsuleCollider : Collider { }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 linearVelocity { get; set; }
    }

    /// <summary>Queries over the colliders of live objects (active in the hierarchy); there is no simulation.</summary>
    public static class Physics
    {
        public const int AllLayers = -1;

        public static void SyncTransforms() { }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = Colliders(layerMask, queryTriggerInteraction);
            found.RemoveAll(c => (c.ClosestPoint(position) - position).sqrMagnitude > radius * radius);
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        /// <summary>The nearest hit against the colliders' world bounds.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            float best = maxDistance;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                // Each collider is tested against its axis-aligned world bounds, so a rotated box
                // is hit on the larger box around it. Unity's raycast tests the collider's own
                // shape.
                if (!Collider.Slab(origin, dir, c.bounds, out float d, out Vector3 n) || d > best) continue;
                best = d;
                hitInfo = new RaycastHit { point = origin + dir * d, normal = n, collider = c };
            }
            return hitInfo.collider != null;
        }

        private static List<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q != QueryTriggerInteraction.Ignore;
            var found = new List<Collider>();
            foreach (GameObject go in GameObject.Live)
            {
                if ((layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (Component c in go._components)
                    if (c is Collider col && (triggers || !col.isTrigger)) found.Add(col);
            }
            return found;
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Keeps its vertices and their bounds, recalculated when triangles are set and on
    /// RecalculateBounds; normals, UVs and triangles are taken and dropped, as nothing is drawn.
    /// </summary>
    public sealed class Mesh : Object
    {
        private List<Vector3> _vertices = new List<Vector3>();
        private List<Vector3> _normals = new List<Vector3>();
        private List<Vector2> _uv = new List<Vector2>();
        private List<int> _triangles = new List<int>();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public Vector3[] vertices => _vertices.ToArray();
        public Vector3[] normals => _normals.ToArray();
        public Vector2[] uv => _uv.ToArray();
        public int[] triangles => _triangles.ToArray();

        public void SetVertices(List<Vector3> inVertices) => _vertices = new List<Vector3>(inVertices);
        public void SetNormals(List<Vector3> inNormals) => _normals = new List<Vector3>(inNormals);
        /// <summary>
        /// The channel is ignored: every channel overwrites the one list that uv returns. In Unity
        /// only channel 0 feeds uv, and the other channels are kept apart.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => _uv = new List<Vector2>(uvs);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            _triangles = new List<int>(triangles);
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear(bool keepVertexLayout = true)
        {
            _vertices = new List<Vector3>();
            _normals = new List<Vector3>();
            _uv = new List<Vector2>();
            _triangles = new List<int>();
            bounds = default;
        }

        public void MarkDynamic() { }
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (_vertices.Count == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _materials = new Material[0];

        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials => (Material[])_materials.Clone();
    }

    public class MeshRenderer : Renderer { }

    /// <summary>The property ids of Shader.PropertyToID are stable for the run; a material starts with its shader's properties.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly string[] BuiltIn = { "Standard", "Custom/Piece" };

        internal readonly Dictionary<int, object> Defaults = new Dictionary<int, object>();

        private Shader() { }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        /// <summary>The built-in names the code asks for; null for any other.</summary>
        public static Shader Find(string name)
        {
            if (Found.TryGetValue(name ?? "", out Shader s)) return s;
            if (Array.IndexOf(BuiltIn, name) < 0) return null;
            s = new Shader { name = name };
            s.Defaults[PropertyToID("_Color")] = Color.white;
            s.Defaults[PropertyToID("_MainTex")] = null;
            foreach (var kv in new[] { ("_Glossiness", 0.5f), ("_Metallic", 0f), ("_BumpScale", 1f), ("_Cutoff", 0.5f), ("_Mode", 0f), ("_SrcBlend", 1f), ("_DstBlend", 0f) })
                s.Defaults[PropertyToID(kv.Item1)] = kv.Item2;
            return Found[name] = s;
        }
    }
}

namespace UnityEngine
{
    /// <summary>Properties by id, starting from the shader's; HasProperty is true for those and for any set since.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        private readonly List<string> _keywords = new List<string>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            if (shader != null) foreach (var kv in shader.Defaults) _props[kv.Key] = kv.Value;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            hideFlags = source.hideFlags;
            CopyPropertiesFromMaterial(source);
            _keywords.AddRange(source._keywords);
            _renderQueue = source._renderQueue;
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>The shader's queue (2000, geometry, for the shaders here) until set.</summary>
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : 2000; set => _renderQueue = value; }

        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set { _keywords.Clear(); if (value != null) _keywords.AddRange(value); }
        }

        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        public bool HasProperty(int nameID) => _props.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _props.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => _props[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => _props.TryGetValue(nameID, out object v) && v is Color c ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => _props[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => _props.TryGetValue(nameID, out object v) ? v as Texture : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => _props[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        /// <summary>Nothing reads a texture's scale here.</summary>
        public void SetTextureScale(int nameID, Vector2 value) { }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat._props) _props[kv.Key] = kv.Value;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Bilinear = 1 }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>Keeps its size; its pixels are taken and dropped, as nothing is drawn or read back.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixels32(Color32[] colors) { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// No file is written and nothing is captured. In Unity the call saves a PNG of the
        /// rendered frame under the given name at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename) { }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first enabled camera on a live object.</summary>
        public static Camera main
        {
            get
            {
                // Any enabled camera counts here, in the order of the Live registry. Unity's main
                // only returns an enabled camera whose object is tagged MainCamera, and gives null
                // when there is none.
                foreach (GameObject go in GameObject.Live)
                    if (go.activeInHierarchy)
                        foreach (Component c in go._components) if (c is Camera cam && cam.enabled) return cam;
                return null;
            }
        }
    }

    /// <summary>Keeps its samples (channels interleaved).</summary>
    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        /// <summary>Writes from offsetSamples on; data past the clip's end is dropped.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            // Data that runs past the end is dropped here. Unity wraps the remaining samples
            // around and writes them from the start of the clip.
            int start = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - start);
            if (start < 0 || n < 0) return false;
            Array.Copy(data, 0, _data, start, n);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - start);
            if (start < 0 || n < 0) return false;
            Array.Copy(_data, start, data, 0, n);
            return true;
        }
    }

    public enum AudioRolloffMode { Linear = 1 }

    /// <summary>No device: Play records when it played, and isPlaying holds for the clip's length.</summary>
    public class AudioSource : Behaviour
    {
        [NonSerialized] private double _playedAt = double.NaN;

        public AudioClip clip { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Without a clip nothing plays.</summary>
        public bool isPlaying => !double.IsNaN(_playedAt) && clip != null && Time._time - _playedAt < clip.length;

        /// <summary>
        /// Disabling the source or deactivating its object does not end playback here; isPlaying
        /// still follows the clip's length. In Unity either one stops the sound.
        /// </summary>
        public void Play() => _playedAt = Time._time;
    }
}

namespace UnityEngine.Audio
{
    /// <summary>Stand-in: the game builds one with new AudioMixer(name) and AddGroup.</summary>
    public class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();

        internal AudioMixer(string name) { this.name = name; }

        /// <summary>Stand-in: a group under parent (at the top when null); its path is "Parent/Name".</summary>
        internal AudioMixerGroup AddGroup(string name, AudioMixerGroup parent = null)
        {
            var g = new AudioMixerGroup(name, parent == null ? name : parent.Path + "/" + name);
            _groups.Add(g);
            return g;
        }

        /// <summary>The groups whose path starts with subPath.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            _groups.FindAll(g => g.Path.StartsWith(subPath ?? "", StringComparison.Ordinal)).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup(string name, string path)
        {
            this.name = name;
            Path = path;
        }

        internal string Path { get; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt32 = 1 }
    public enum BlendMode { One = 1 }
}
