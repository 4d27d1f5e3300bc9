// Stand-in for the Unity engine's object model: object lifetime (== null once destroyed),
// GameObjects and their components with the engine's messages, activation, Instantiate copying a
// hierarchy, transforms, time, randomness and the frame loop (Loop, stand-in only).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private int id = ++lastId;
        internal bool destroyed;
        private string objectName = "";
        // every object made, so Resources can find the loaded ones; pruned as they go
        private static readonly List<WeakReference<Object>> made = new List<WeakReference<Object>>();

        public Object()
        {
            lock (made)
            {
                if (made.Count > 4096 && made.Count % 4096 == 0) made.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed);
                made.Add(new WeakReference<Object>(this));
            }
        }

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o is null && destroyed);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object o) { if (o) Loop.Doomed.Add(o); }
        public static void DestroyImmediate(Object o) { if (o) o.Kill(); }
        internal virtual void Kill() => destroyed = true;

        internal static IEnumerable<T> Loaded<T>() where T : Object
        {
            lock (made)
                return made.Select(w => w.TryGetTarget(out var o) ? o : null).OfType<T>().Where(o => o).ToList();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Make(original, null, false, t => { t.position = position; t.rotation = rotation; });
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Make(original, parent, worldPositionStays, null);
        private static T Make<T>(T original, Transform parent, bool worldPositionStays, Action<Transform> place) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // a material copies its properties; other assets copy their fields
                var copy = original is Material m ? (T)(Object)new Material(m) : (T)Clone.Shallow(original);
                // Apart from a material, the copy comes from a memberwise clone, so it shares
                // arrays, lists and other referenced objects with the original. Unity instead
                // gives the copy its own serialized data.
                copy.id = ++lastId;
                copy.name = original.name + "(Clone)";
                lock (made) made.Add(new WeakReference<Object>(copy));
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject top = Clone.Tree(source, map);
            top.name = source.name + "(Clone)";
            Clone.Fields(map);
            top.transform.Attach(parent, worldPositionStays);
            place?.Invoke(top.transform);
            top.Activate();
            return (T)map[original];
        }

        /// <summary>Shallow copy with a fresh identity, for engine types that copy themselves.</summary>
        internal Object Fresh()
        {
            var o = (Object)MemberwiseClone();
            o.id = ++lastId;
            o.destroyed = false;
            lock (made) made.Add(new WeakReference<Object>(o));
            return o;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Loop.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
    }

    public static class Resources
    {
        /// <summary>The loaded assets of a type, such as materials.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Loaded<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object. It sends no Awake or OnEnable, which Unity's CreateInstance
        /// does, and it needs a parameterless constructor that Unity does not require.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool self = true;
        public int layer;
        /// <summary>
        /// Any string can be set, unlike Unity, where setting a tag that is not defined in the
        /// project throws.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Transform t = rect ? new RectTransform() : new Transform();
            t.go = this;
            tf = t;
            this.components.Add(t);
            Loop.Live.Add(this);
            foreach (Type c in components)
                if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }
        internal GameObject(bool bare) { if (!bare) throw new ArgumentException(); Loop.Live.Add(this); }

        /// <summary>
        /// Matches the whole name only. Unity also treats a name containing '/' as a path through
        /// the hierarchy, which this does not.
        /// </summary>
        public static GameObject Find(string name) => Loop.Live.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        internal Transform tf;
        public Transform transform => tf;
        public GameObject gameObject => this;
        public bool activeSelf => self;
        public bool activeInHierarchy => self && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (self == value || destroyed) return;
            bool before = activeInHierarchy;
            self = value;
            if (activeInHierarchy != before) { if (before) Deactivate(); else Activate(); }
        }

        /// <summary>Awake and OnEnable down the hierarchy, where it is active.</summary>
        internal void Activate()
        {
            if (!activeInHierarchy || destroyed) return;
            foreach (Component c in components.ToList())
            {
                if (c.destroyed) continue;
                if (!c.awoken) { c.awoken = true; Loop.Send(c, "Awake"); }
                if (c is Behaviour b && b.enabledRaw && !b.enableSent) { b.enableSent = true; Loop.Send(c, "OnEnable"); }
            }
            foreach (Transform child in transform.children.ToList()) child.gameObject.Activate();
        }

        internal void Deactivate()
        {
            foreach (Component c in components.ToList())
                if (c is Behaviour b && b.enableSent) { b.enableSent = false; Loop.Send(c, "OnDisable"); }
            foreach (Transform child in transform.children.ToList())
                if (child.gameObject.self) child.gameObject.Deactivate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                c.awoken = true;
                Loop.Send(c, "Awake");
                if (c is Behaviour b && b.enabledRaw && !c.destroyed) { b.enableSent = true; Loop.Send(c, "OnEnable"); }
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, typeof(T), includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject g, Type type, bool inactive, List<T> found)
        {
            if (!inactive && !g.activeInHierarchy) return;
            foreach (Component c in g.components) if (!c.destroyed && type.IsInstanceOfType(c)) found.Add((T)(object)c);
            foreach (Transform child in g.transform.children) Collect(child.gameObject, type, inactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; t is not null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if (c) return c;
            }
            return null;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            if (activeInHierarchy) Deactivate();
            Transform t = transform;
            foreach (Transform child in t.children.ToList()) child.gameObject.Kill();
            t.parentRaw?.children.Remove(t);
            // the transform goes last, so the object still stands in its place while its scripts see it off
            foreach (Component c in components.Where(c => c is not Transform).ToList()) c.Dispose();
            t.Dispose();
            Loop.Live.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set => go.name = value; }
        public string tag => go.tag;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => go.GetComponentInParent(type, includeInactive);

        internal override void Kill()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform component and logs an error instead.
            if (this is Transform) { go.Kill(); return; }
            if (this is Behaviour b && b.enableSent) { b.enableSent = false; Loop.Send(this, "OnDisable"); }
            Dispose();
        }
        internal void Dispose()
        {
            if (destroyed) return;
            if (awoken) Loop.Send(this, "OnDestroy");
            destroyed = true;
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledRaw = true, enableSent;
        public bool enabled
        {
            get => enabledRaw;
            set
            {
                if (enabledRaw == value) return;
                enabledRaw = value;
                if (!awoken || go == null || !go.activeInHierarchy) return;
                if (value && !enableSent) { enableSent = true; Loop.Send(this, "OnEnable"); }
                else if (!value && enableSent) { enableSent = false; Loop.Send(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => enabledRaw && go != null && go.activeInHierarchy;
    }

    /// <summary>
    /// Empty here: none of Unity's MonoBehaviour members such as StartCoroutine or Invoke exist. A
    /// script can act only through the message methods that Loop.Send calls.
    /// </summary>
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRaw;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentRaw; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentRaw is not null) t = t.parentRaw; return t; } }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetAsFirstSibling() { if (parentRaw is null) return; parentRaw.children.Remove(this); parentRaw.children.Insert(0, this); }

        /// <summary>The local offset from the parent's origin; a RectTransform works it out from its anchors.</summary>
        internal virtual Vector3 Offset => localPosition;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(Offset, localRotation, localScale);
                return parentRaw is null ? m : parentRaw.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentRaw is null ? Offset : parentRaw.localToWorldMatrix.MultiplyPoint3x4(Offset);
            set => localPosition += (parentRaw is null ? value : parentRaw.worldToLocalMatrix.MultiplyPoint3x4(value)) - Offset;
        }
        public Quaternion rotation
        {
            get => parentRaw is null ? localRotation : parentRaw.rotation * localRotation;
            set => localRotation = parentRaw is null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
        }
        public Vector3 lossyScale => parentRaw is null ? localScale : Vector3.Scale(parentRaw.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void LookAt(Vector3 target) { if ((target - position).sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(target - position); }

        public bool IsChildOf(Transform t)
        {
            for (Transform p = this; p is not null; p = p.parentRaw) if (ReferenceEquals(p, t)) return true;
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool before = go.activeInHierarchy;
            Attach(p, worldPositionStays);
            bool after = go.activeInHierarchy;
            if (before && !after) go.Deactivate();
            else if (!before && after) go.Activate();
        }

        internal void Attach(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            parentRaw?.children.Remove(this);
            parentRaw = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// These are public fields that anything may write, and only Loop.Step moves them forward.
        /// In Unity they are read-only and the engine advances them.
        /// </summary>
        public static float time;
        public static float deltaTime = 1f / 30f;
        public static int frameCount;
        /// <summary>
        /// Always equals time here, since there are no scenes to load. Unity counts it from the
        /// last scene load.
        /// </summary>
        public static float timeSinceLevelLoad => time;
    }

    public static class Random
    {
        /// <summary>
        /// A fixed seed gives the same sequence on every run, unlike Unity, which seeds its
        /// generator differently at each start.
        /// </summary>
        private static readonly System.Random rng = new System.Random(7);
        /// <summary>
        /// NextDouble never returns 1, so the range here is [0, 1), whereas Unity's Random.value
        /// can return both 0 and 1.
        /// </summary>
        public static float value { get { lock (rng) return (float)rng.NextDouble(); } }
    }

    /// <summary>Stand-in only: the frame loop that the engine runs. The example and the tests step it.</summary>
    public static class Loop
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal static readonly HashSet<Object> Doomed = new HashSet<Object>();
        /// <summary>Run at the end of each frame, after the destroyed objects go.</summary>
        public static event Action EndOfFrame;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Sends only Start, Update and LateUpdate. There is no FixedUpdate step and no coroutine
        /// step, both of which Unity's frame has.
        /// </summary>
        public static void Step(float dt = 1f / 30f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            List<Behaviour> running = Running();
            foreach (Behaviour b in running)
                if (!b.started && b.isActiveAndEnabled && !b.destroyed) { b.started = true; Send(b, "Start"); }
            foreach (Behaviour b in running)
                if (b.started && b.isActiveAndEnabled && !b.destroyed) Send(b, "Update");
            foreach (Behaviour b in Running())
                if (b.started && b.isActiveAndEnabled && !b.destroyed) Send(b, "LateUpdate");
            // what a destroyed object's OnDestroy destroys goes in the same frame
            while (Doomed.Count > 0)
            {
                List<Object> now = Doomed.ToList();
                Doomed.Clear();
                foreach (Object o in now) o.Kill();
            }
            EndOfFrame?.Invoke();
        }

        /// <summary>Runs the game for this many seconds at 30 frames a second.</summary>
        public static void Run(float seconds)
        {
            for (int i = 0, n = Mathf.Max(1, Mathf.RoundToInt(seconds * 30f)); i < n; i++) Step();
        }

        private static List<Behaviour> Running() =>
            Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().Cast<Behaviour>().ToList();

        internal static void Send(Component c, string message)
        {
            if (c is not MonoBehaviour) return;
            Type type = c.GetType();
            MethodInfo m;
            lock (messages)
                if (!messages.TryGetValue((type, message), out m))
                {
                    for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[(type, message)] = m;
                }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{e.InnerException} (in {type.Name}.{message})"); }
        }
    }

    /// <summary>Instantiate's copying: the tree, then every component's fields with references into the tree pointed at the copies.</summary>
    internal static class Clone
    {
        private static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();

        internal static object Shallow(object o) => o is Object u ? u.Fresh() : memberwise.Invoke(o, null);

        internal static GameObject Tree(GameObject src, Dictionary<object, object> map)
        {
            var copy = new GameObject(true) { name = src.name, layer = src.layer, tag = src.tag, self = src.self };
            map[src] = copy;
            foreach (Component c in src.components)
            {
                if (c.destroyed) continue;
                Component n;
                if (c is MonoBehaviour)
                {
                    n = (Component)Activator.CreateInstance(c.GetType(), true);
                    ((Behaviour)n).enabledRaw = ((Behaviour)c).enabledRaw;
                }
                else
                {
                    n = (Component)c.Fresh();
                    n.awoken = n.started = false;
                    if (n is Behaviour b) b.enableSent = false;
                    if (n is Transform t) { t.parentRaw = null; t.children = new List<Transform>(); copy.tf = t; }
                }
                n.go = copy;
                copy.components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in src.transform.children)
            {
                if (child.destroyed) continue;
                Transform ct = Tree(child.gameObject, map).transform;
                ct.parentRaw = copy.transform;
                copy.transform.children.Add(ct);
            }
            return copy;
        }

        internal static void Fields(Dictionary<object, object> map)
        {
            foreach (var (from, to) in map.ToList())
            {
                if (from is not Component c || c is Transform) continue;
                bool script = c is MonoBehaviour;
                for (Type t = c.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // a script copies what the engine would save of it: its public fields
                        if (script && (!f.IsPublic || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)))) continue;
                        // A private field marked [SerializeField] is skipped here, unlike Unity,
                        // which copies it into the clone along with the public fields.
                        f.SetValue(to, Remap(f.GetValue(from), map));
                    }
            }
        }

        private static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (Plain(t)) return v;
            if (map.TryGetValue(v, out object seen)) return seen;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                map[v] = c;
                if (!Plain(t.GetElementType())) for (int i = 0; i < a.Length; i++) c.SetValue(Remap(a.GetValue(i), map), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var c = (IList)Activator.CreateInstance(t);
                map[v] = c;
                foreach (object e in (IList)v) c.Add(Remap(e, map));
                return c;
            }
            // plain data of the game's own, such as an item's shared data, is copied, not shared
            if (t.Assembly != typeof(object).Assembly && (t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false)))
            {
                object c = memberwise.Invoke(v, null);
                if (!t.IsValueType) map[v] = c;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(c, Remap(f.GetValue(v), map));
                return c;
            }
            // Any other reference, a Dictionary for one, stays shared between a script and its
            // copy. Unity does not serialize such a field and leaves the copy with what its own
            // initializer set.
            return v;
        }

        private static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Delegate).IsAssignableFrom(t)) return true;
            lock (plain)
            {
                if (plain.TryGetValue(t, out bool p)) return p;
                plain[t] = true;
                p = t.IsValueType && t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => Plain(f.FieldType));
                plain[t] = p;
                return p;
            }
        }
    }
}
