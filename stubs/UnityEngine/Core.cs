// Stand-in for the Unity engine (UnityEngine.dll), the host the plug-in runs in: a plain
// scene of GameObjects with components and active flags, Awake on AddComponent, Start
// before the first Update, a frame loop the host drives through Time.Advance, coroutines,
// Instantiate as a deep copy, Destroy with destroyed objects equal to null, SendMessage by
// reflection. Only what the plug-in and the other stand-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        static int nextId;
        readonly int id = ++nextId;
        string objectName = "";
        internal bool destroyed, awoken, started;

        public Object() { All.Add(this); }

        public string name
        {
            get => this is Component c && !(c.gameObject is null) ? c.gameObject.name : objectName;
            set { if (this is Component c && !(c.gameObject is null)) c.gameObject.name = value; else objectName = value; }
        }

        public int GetInstanceID() => id;
        /// <summary>
        /// Returns the bare name. Unity's Object.ToString appends the type in parentheses, as "Name
        /// (UnityEngine.GameObject)", so printed objects read differently here.
        /// </summary>
        public override string ToString() => name;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        static readonly List<Object> pending = new List<Object>();
        public static void Destroy(Object o) { if (o) pending.Add(o); }
        internal static void DestroyPending()
        {
            var list = pending.ToList();
            pending.Clear();
            foreach (var o in list) DestroyImmediate(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyImmediate(child.gameObject);
                foreach (var c in go.components.ToList()) if (!(c is Transform)) DestroyImmediate(c);
                go.transform.SetParent(null, true);
                go.transform.Gone();
            }
            else if (o is Component c)
            {
                // Destroying a Transform removes its whole GameObject here. Unity refuses to
                // destroy a Transform component and logs an error instead.
                if (c is Transform) { DestroyImmediate(c.gameObject); return; }
                if (c.awoken) Loop.Call(c, "OnDestroy");
                c.gameObject.components.Remove(c);
                if (c is Behaviour b) Loop.Behaviours.Remove(b);
                if (c is Collider col) Physics.Colliders.Remove(col);
            }
            o.Gone();
        }
        internal void Gone() { destroyed = true; All.Remove(this); }

        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null);

        // A deep copy of the whole hierarchy; references inside it point at the copies.
        static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original is GameObject || original is Component)
            {
                var source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
                var map = new Dictionary<Object, Object>();
                var root = CopyTree(source, map);
                root.name = source.name + "(Clone)";
                foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)).ToList())
                    Serial.CopyFields(pair.Key, pair.Value, map);
                root.transform.SetParent(parent, false);
                if (position.HasValue) root.transform.SetPositionAndRotation(position.Value, rotation.Value);
                if (root.activeInHierarchy) Loop.AwakeTree(root);
                return (T)map[original];
            }
            var o = (Object)Activator.CreateInstance(original.GetType(), true);
            Serial.CopyFields(original, o, new Dictionary<Object, Object>());
            o.name = original.name + "(Clone)";
            return (T)o;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.activeSelfField = source.activeSelf;
            map[source] = copy;
            var st = source.transform;
            map[st] = copy.transform;
            copy.transform.localPosition = st.localPosition;
            copy.transform.localRotation = st.localRotation;
            copy.transform.localScale = st.localScale;
            foreach (var c in source.components)
                if (!(c is Transform)) map[c] = copy.AddComponentSilently(c.GetType());
            foreach (var child in st.children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    // Unity's serialisation rule, used by Instantiate: engine types copy their state,
    // script fields copy when public or [SerializeField]; lists, arrays and [Serializable]
    // classes are copied deeply, references into the copied hierarchy are remapped.
    static class Serial
    {
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    bool engine = f.DeclaringType.Assembly == typeof(Object).Assembly;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(to, Copy(f.GetValue(from), map, depth, f.GetValue(to)));
                }
        }

        static object Copy(object v, Dictionary<Object, Object> map, int depth, object fresh)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsValueType || v is string || depth > 8) return v;
            if (v is Array a)
            {
                var n = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map, depth + 1, null), i);
                return n;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(type);
                foreach (var e in (IList)v) n.Add(Copy(e, map, depth + 1, null));
                return n;
            }
            // A field of a non-serializable type, or of a generic type other than List, keeps the
            // copy's own initial value here. When that value is null, the field shares the
            // original's instance. Unity does not serialise such fields, so its clone keeps only
            // the field initializer's value.
            if (!type.IsSerializable || type.IsGenericType) return fresh ?? v;
            var copy = Activator.CreateInstance(type, true);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Creates the object without calling Awake or OnEnable. Unity's
        /// ScriptableObject.CreateInstance calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            activeSelfField = value;
            if (activeInHierarchy) Loop.AwakeTree(this);
        }

        internal Component AddComponentSilently(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b) Loop.Behaviours.Add(b);
            if (c is Collider col) Physics.Colliders.Add(col);
            return c;
        }

        public Component AddComponent(Type type)
        {
            var c = AddComponentSilently(type);
            if (activeInHierarchy) Loop.Awake(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        /// <summary>
        /// The options are ignored. With RequireReceiver, Unity logs an error when no component has
        /// the method; here nothing happens.
        /// </summary>
        public void SendMessage(string methodName, SendMessageOptions options) => Send(methodName, new object[0]);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => Send(methodName, new[] { value });
        void Send(string methodName, object[] args)
        {
            foreach (var mb in components.OfType<MonoBehaviour>().ToList())
            {
                var m = Loop.Find(mb.GetType(), methodName, args.Length);
                if (m != null) m.Invoke(mb, args);
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Plane and Quad get a CapsuleCollider here, where Unity gives them a MeshCollider. No
            // MeshFilter is added either, though Unity's primitives carry one.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => gameObject.components.FirstOrDefault(c => c.GetType().Name == type);
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> found)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children) Collect(child, inactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; !(t is null); t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        bool enabledField = true;
        public bool enabled { get => enabledField; set => enabledField = value; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The first step runs even when the GameObject is inactive; the coroutine is dropped
            // only at the next frame. Unity refuses to start a coroutine on an inactive GameObject
            // and logs an error.
            var c = new Coroutine { owner = this, routine = routine };
            if (Loop.Step(c)) Loop.Coroutines.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) => Loop.Coroutines.Remove(routine);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;

        // The host's frame: Start for new behaviours, Update, coroutines, LateUpdate,
        // then the objects Destroy was asked for.
        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            Loop.Frame();
        }
    }

    static class Loop
    {
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int args)
        {
            if (methods.TryGetValue((type, name, args), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args);
            return methods[(type, name, args)] = m;
        }

        internal static void Call(Component c, string name, params object[] args)
        {
            var m = Find(c.GetType(), name, args.Length);
            if (m == null) return;
            try { m.Invoke(c, args); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{c.GetType().Name}.{name}: {e.InnerException}"); }
        }

        internal static void Awake(Component c)
        {
            if (c.awoken || !(c is MonoBehaviour)) return;
            c.awoken = true;
            Call(c, "Awake");
        }

        internal static void AwakeTree(GameObject go)
        {
            foreach (var c in go.components.ToList()) Awake(c);
            foreach (var child in go.transform.children.ToList())
                if (child.gameObject.activeSelf) AwakeTree(child.gameObject);
        }

        static bool Runs(Behaviour b) => b && b.enabled && b.gameObject.activeInHierarchy && b is MonoBehaviour;

        /// <summary>
        /// No FixedUpdate is called and no physics step is taken. Unity's frame calls FixedUpdate
        /// at its fixed timestep before Update.
        /// </summary>
        internal static void Frame()
        {
            foreach (var b in Behaviours.ToList())
                if (Runs(b) && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in Behaviours.ToList()) if (Runs(b) && b.started) Call(b, "Update");
            foreach (var c in Coroutines.ToList())
            {
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { Coroutines.Remove(c); continue; }
                if (Time.time >= c.resumeAt && Coroutines.Contains(c) && !Step(c)) Coroutines.Remove(c);
            }
            foreach (var b in Behaviours.ToList()) if (Runs(b) && b.started) Call(b, "LateUpdate");
            AudioSource.Mix(Time.deltaTime);
            Object.DestroyPending();
        }

        // Runs a coroutine to its next yield; false once it has finished.
        internal static bool Step(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext()) return false;
            }
            catch (Exception e) { Console.Error.WriteLine("Coroutine: " + e); return false; }
            // Any yield other than WaitForSeconds, including a yielded Coroutine, resumes on the
            // next frame. Unity waits for a yielded Coroutine to finish before resuming.
            c.resumeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
            return true;
        }
    }
}
