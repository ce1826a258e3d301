// Stand-in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and
// ScriptableObject, with the script lifecycle as the engine runs it, Instantiate's deep copy, and the
// host's frame loop (Engine.Step) and level reset (SceneManager.LoadScene).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int nextId;
        [NonSerialized] int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = !a, bGone = !b;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction happens at once here, where Unity's Destroy waits until the end of the
        /// current frame. Code that runs after a Destroy call already sees the object as null.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (o) o.Discard();
        }
        internal virtual void Discard() => destroyed = true;

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.kept = true;
        }

        /// <summary>
        /// The sort mode is ignored. Results come in the order the live objects were added, never
        /// sorted by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, true);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.CompareTag(t);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal override void Discard()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, where Unity refuses with
            // an error and keeps the object.
            if (this is Transform) { owner.Discard(); return; }
            Engine.Disable(this);
            Engine.Call(this, "OnDestroy");
            owner.components.Remove(this);
            base.Discard();
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        [NonSerialized] internal bool awoken, started;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                bool live = awoken && owner.activeInHierarchy;
                if (live && !value) Engine.Call(this, "OnDisable");
                isEnabled = value;
                if (live && value) Engine.Call(this, "OnEnable");
            }
        }
        public bool isActiveAndEnabled => this && isEnabled && owner.activeInHierarchy;
    }

    public class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        // Runs the enumerator to its end at once: nested enumerators run in place, and every other
        // yielded value (a frame, a finished request) continues at once.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unity resumes the routine on later frames, but nothing waits here. The returned
            // Coroutine is an empty marker.
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                if (!stack.Peek().MoveNext()) stack.Pop();
                else if (stack.Peek().Current is IEnumerator inner) stack.Push(inner);
            }
            return new Coroutine();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is called on the new instance, unlike Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;
        internal bool kept;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { owner = this };
            components.Add(transform);
            Engine.Live.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (!transform.parentT || transform.parentT.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active != value) Engine.ChangeActivity(this, () => active = value);
        }
        internal void SetActiveSilently(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g.components).OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parentT)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        // This object and every object under it, depth first; inactive branches are left out unless asked.
        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToList())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal override void Discard()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.Discard();
            foreach (var c in components.ToList()) if (!(c is Transform)) c.Discard();
            transform.parentT?.children.Remove(transform);
            Engine.Live.Remove(this);
            transform.destroyed = true;
            base.Discard();
        }
    }

    /// <summary>The host's side of the engine: the frame loop and the lifecycle calls it makes.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Live = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        /// <summary>One frame of the given seconds: Start, FixedUpdate, Update, animation, audio, LateUpdate.</summary>
        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.realtimeSinceStartup += seconds;
            var all = Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).ToList();
            var scripts = all.OfType<MonoBehaviour>().ToList();
            foreach (var b in scripts.Where(b => b.isActiveAndEnabled && b.awoken && !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            // FixedUpdate runs exactly once per Step with the frame's deltaTime. Unity runs it
            // zero or more times per frame on a fixed timestep.
            Each(scripts, "FixedUpdate");
            Each(scripts, "Update");
            foreach (var a in all.OfType<Animation>()) if (a.isActiveAndEnabled) a.Advance(seconds);
            foreach (var s in all.OfType<AudioSource>()) if (s) s.Advance(seconds);
            Each(scripts, "LateUpdate");
        }

        static void Each(List<MonoBehaviour> scripts, string method)
        {
            foreach (var b in scripts) if (b.isActiveAndEnabled && b.started) Call(b, method);
        }

        internal static void Call(Component c, string method)
        {
            var type = c.GetType();
            if (!methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{type.Name}.{method}: {e.InnerException}"); }
        }

        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (b && b.enabled && b.gameObject.activeInHierarchy) Call(b, "OnEnable");
        }

        internal static void Disable(Component c)
        {
            if (c is Behaviour b && b.awoken && b.enabled && b.gameObject.activeInHierarchy) Call(b, "OnDisable");
        }

        // Runs a change to a tree's activity, then wakes what became active and disables what went inactive.
        internal static void ChangeActivity(GameObject root, Action change)
        {
            var before = root.Tree().ToDictionary(g => g, g => g.activeInHierarchy);
            change();
            foreach (var g in before.Keys.Where(g => before[g] && !g.activeInHierarchy))
                foreach (var c in g.components.OfType<Behaviour>().ToList())
                    if (c.awoken && c.enabled) Call(c, "OnDisable");
            foreach (var g in before.Keys.Where(g => !before[g] && g.activeInHierarchy))
                foreach (var c in g.components.ToList()) Wake(c);
        }
    }

    /// <summary>Instantiate: a deep copy of an object tree, references inside the tree pointing at the copies.</summary>
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static T Clone<T>(T original, Transform parent, bool keepLocal) where T : Object
        {
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                return (T)(Object)copy;
            }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(source, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform))
                {
                    CopyFields(c, pair.Value, map);
                    if (c is Animation a) ((Animation)pair.Value).CopyStates(a);
                }
            root.name = source.name + "(Clone)";
            if (parent) root.transform.SetParent(parent, false);
            if (!keepLocal)
            {
                root.transform.position = source.transform.position;
                root.transform.rotation = source.transform.rotation;
            }
            foreach (var g in root.Tree(false))
                foreach (var c in g.components.ToList()) Engine.Wake(c);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            copy.SetActiveSilently(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            var t = copy.transform;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            foreach (var c in source.components.Where(c => !(c is Transform)))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.owner = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children)
            {
                var cg = CopyTree(child.gameObject, map);
                cg.transform.parentT = t;
                t.children.Add(cg.transform);
            }
            return copy;
        }

        // Engine types copy every field; a script copies only what the engine serializes: public
        // fields and [SerializeField] ones, never readonly, static or [NonSerialized] ones.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            var engine = typeof(Object).Assembly;
            for (var type = from.GetType(); type != typeof(Object) && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(Fields))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (type.Assembly != engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (type.Assembly != engine && !Serializable(f.FieldType)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        static bool Serializable(Type t) =>
            !typeof(Delegate).IsAssignableFrom(t) && !(t.IsGenericType && t.GetGenericTypeDefinition() != typeof(List<>)) && !t.IsInterface;

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                // Events are replaced by empty ones, so a clone loses the persistent listeners
                // that Unity would copy.
                case Events.UnityEvent _: return new Events.UnityEvent();
                case Array a:
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var l = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) l.Add(Remap(item, map));
                    return l;
                // Other reference values, such as instances of plain serializable classes, are
                // shared with the original here, where Unity gives the clone its own copy.
                default: return value;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>A fresh level: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene(string name)
        {
            // The scene name is ignored and nothing is loaded. Unlike Unity, the old objects are
            // also destroyed at once rather than on the next frame.
            foreach (var g in Engine.Live.Where(g => !g.transform.parentT && !g.kept).ToList()) Object.Destroy(g);
        }
    }
}
