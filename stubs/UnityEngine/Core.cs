// Stand-in for the engine's object model (engine): objects, game objects, components, transforms, time and the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        static readonly List<Object> live = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> pending = new List<KeyValuePair<Object, float>>();
        int id;
        string objectName = "";
        internal bool destroyed;

        public Object() { Register(); }
        void Register() { id = ++nextId; live.Add(this); }
        internal static IEnumerable<Object> Live { get { return live; } }

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return objectName; }
        internal virtual void SetName(string value) { objectName = value; }
        public int GetInstanceID() { return id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !(o is null) && !o.destroyed; }
        public override bool Equals(object o) { return o is Object other ? this == other : o is null && destroyed; }
        public override int GetHashCode() { return id; }

        public static void Destroy(Object o) { Destroy(o, 0f); }
        public static void Destroy(Object o, float t)
        {
            if (o is null || o.destroyed) return;
            pending.Add(new KeyValuePair<Object, float>(o, Time.unscaledTime + Mathf.Max(0f, t)));
        }
        /// <summary>Carries out the destroys that are due; the frame loop calls it at the end of a frame.</summary>
        internal static void DestroyDue()
        {
            var due = pending.Where(p => p.Value <= Time.unscaledTime).ToList();
            pending.RemoveAll(p => p.Value <= Time.unscaledTime);
            foreach (var p in due) DestroyNow(p.Key);
        }
        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject g) { g.DestroyTree(); return; }
            var c = o as Component;
            // Destroying a Transform is silently ignored here; Unity also refuses it, but logs an
            // error.
            if (c is Transform) return;
            if (c != null)
            {
                if (c.running) { c.running = false; c.Call("OnDisable"); }
                if (c.awoken) c.Call("OnDestroy");
                c.go.components.Remove(c);
            }
            o.Release();
        }
        internal void Release() { destroyed = true; live.Remove(this); OnDestroyed(); }
        internal virtual void OnDestroyed() { }
        /// <summary>
        /// This does nothing here, since there are no scenes to load; Unity moves the object into
        /// its DontDestroyOnLoad scene so it outlives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Clone(original, parent, worldPositionStays);
        }
        static Object Clone(Object original, Transform parent, bool stays)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Object copy;
            if (original is GameObject || original is Component)
            {
                var source = original is GameObject og ? og : ((Component)original).gameObject;
                var root = CopyTree(source, map);
                root.name = source.name + "(Clone)";
                if (parent == null) { root.transform.position = source.transform.position; root.transform.rotation = source.transform.rotation; }
                else if (stays) { var t = source.transform; root.transform.SetParent(parent, false); root.transform.position = t.position; root.transform.rotation = t.rotation; }
                else root.transform.SetParent(parent, false);
                foreach (var pair in map.ToList())
                    if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
                root.SyncTree();
                copy = (Object)map[original];
            }
            else
            {
                var type = original.GetType();
                copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? (Object)Activator.CreateInstance(type, true) : (Object)RuntimeHelpers.GetUninitializedObject(type);
                if (copy.id == 0) copy.Register();
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
            }
            return copy;
        }
        static GameObject CopyTree(GameObject s, Dictionary<object, object> map)
        {
            var g = new GameObject(s.name) { layer = s.layer };
            g.activeSelfValue = s.activeSelf;
            map[s] = g; map[s.transform] = g.transform;
            g.transform.localPosition = s.transform.localPosition; g.transform.localRotation = s.transform.localRotation; g.transform.localScale = s.transform.localScale;
            foreach (var c in s.components.Skip(1))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = g; g.components.Add(n); map[c] = n;
            }
            foreach (var child in s.transform.children)
            {
                var cg = CopyTree(child.gameObject, map);
                cg.transform.parentTransform = g.transform; g.transform.children.Add(cg.transform);
            }
            return g;
        }
        static readonly Type[] engineState = { typeof(Object), typeof(Component), typeof(GameObject), typeof(Transform) };
        /// <summary>
        /// Every instance field is copied, private and non-serialized ones included, while Unity's
        /// Instantiate copies only serialized fields and leaves the rest as the new object's
        /// constructor set them. A field Unity would not serialize, such as a Dictionary, ends up
        /// shared by original and copy here.
        /// </summary>
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && !engineState.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
        }
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (v is Array a)
            {
                var n = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map), i);
                return n;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (var item in (System.Collections.IEnumerable)v) list.Add(CopyValue(item, map));
                return list;
            }
            if (type.IsValueType || type == typeof(string) || !type.IsSerializable || (type.Namespace ?? "").StartsWith("System")) return v;
            if (map.TryGetValue(v, out var done)) return done;
            var copy = RuntimeHelpers.GetUninitializedObject(type);
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, running;
        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        internal override string GetName() { return go == null ? base.GetName() : go.name; }
        internal override void SetName(string value) { if (go == null) base.SetName(value); else go.name = value; }
        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return go.components.OfType<T>().ToArray(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>()
        {
            // The walk includes inactive parents, whereas Unity's GetComponentInParent without
            // includeInactive skips inactive game objects.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        /// <summary>Calls an engine message (Awake, Update, ...) declared anywhere in the class chain.</summary>
        internal void Call(string message)
        {
            var key = new KeyValuePair<Type, string>(GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null || !(this is MonoBehaviour)) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.Write("[Error  : Unity Log] " + e.InnerException); }
        }
        /// <summary>Awake once the object is first active, then OnEnable/OnDisable as active-and-enabled changes.</summary>
        internal void SyncState()
        {
            if (destroyed || go == null || go.dying) return;
            bool active = go.activeInHierarchy;
            if (active && !awoken) { awoken = true; Call("Awake"); if (destroyed) return; }
            bool run = active && (!(this is Behaviour b) || b.enabled);
            if (run == running) return;
            running = run;
            Call(run ? "OnEnable" : "OnDisable");
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled { get { return enabledValue; } set { if (enabledValue == value) return; enabledValue = value; if (go != null) SyncState(); } }
    }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true, dying;
        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { go = this });
        }
        public Transform transform { get { return (Transform)components[0]; } }
        public int layer { get; set; }
        public bool activeSelf { get { return activeSelfValue; } }
        public bool activeInHierarchy { get { return activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            SyncTree();
        }
        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (var child in transform.children.ToList()) foreach (var g in child.gameObject.Tree()) yield return g;
        }
        internal void SyncTree() { foreach (var g in Tree().ToList()) foreach (var c in g.components.ToList()) c.SyncState(); }
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.go = this; components.Add(c);
            c.SyncState();
            return c;
        }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        }
        internal void DestroyTree()
        {
            var tree = Tree().ToList();
            foreach (var g in tree) g.dying = true;
            foreach (var c in tree.SelectMany(g => g.components).ToList()) if (c.running) { c.running = false; c.Call("OnDisable"); }
            foreach (var c in tree.SelectMany(g => g.components).ToList()) if (c.awoken) c.Call("OnDestroy");
            var parent = transform.parent;
            if (parent != null) parent.children.Remove(transform);
            transform.parentTransform = null;
            foreach (var g in tree) { foreach (var c in g.components) c.Release(); g.Release(); }
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        public Transform parent { get { return parentTransform; } }
        public Vector3 localPosition { get { return localPositionValue; } set { localPositionValue = value; } }
        public Quaternion localRotation { get { return localRotationValue; } set { localRotationValue = value; } }
        public Vector3 localScale { get { return localScaleValue; } set { localScaleValue = value; } }
        public Vector3 position
        {
            get { return parent == null ? localPositionValue : parent.TransformPoint(localPositionValue); }
            set { localPositionValue = parent == null ? value : parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parent == null ? localRotationValue : parent.rotation * localRotationValue; }
            set { localRotationValue = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }
        public Vector3 lossyScale { get { return parent == null ? localScaleValue : Vector3.Scale(parent.lossyScale, localScaleValue); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        internal Matrix4x4 localToWorld
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parent == null ? local : Matrix4x4.Multiply(parent.localToWorld, local);
            }
        }
        internal Matrix4x4 worldToLocal { get { return localToWorld.inverse; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            var r = localRotationValue * Vector3.Scale(localScaleValue, p) + localPositionValue;
            return parent == null ? r : parent.TransformPoint(r);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parent != null) p = parent.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(localRotationValue) * (p - localPositionValue), localScaleValue);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var r = localRotationValue * Vector3.Scale(localScaleValue, v);
            return parent == null ? r : parent.TransformVector(r);
        }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            if (parent != null) parent.children.Remove(this);
            parentTransform = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                localScaleValue = p == null ? ws : Divide(ws, p.lossyScale);
            }
            if (wasActive != gameObject.activeInHierarchy) gameObject.SyncTree();
        }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        /// <summary>
        /// deltaTime always equals the unscaled step here, because there is no time scale such as
        /// Unity's Time.timeScale.
        /// </summary>
        internal static void Advance(float dt) { frameCount++; deltaTime = unscaledDeltaTime = dt; unscaledTime += dt; }
    }

    /// <summary>The stand-in's frame loop; the host calls it once a frame.</summary>
    public static class Engine
    {
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            // Only Update and LateUpdate are sent each frame. Unlike Unity, no Start or
            // FixedUpdate is ever called.
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var c in Object.Live.OfType<MonoBehaviour>().ToList())
                    if (c.running && !c.destroyed) c.Call(message);
            Object.DestroyDue();
        }
    }

    public static class Debug
    {
        internal static readonly List<string> Lines = new List<string>();
        internal static void Write(string line) { lock (Lines) Lines.Add(line); Console.WriteLine(line); }
        public static void Log(object message) { Write("[Info   : Unity Log] " + message); }
        public static void LogWarning(object message) { Write("[Warning: Unity Log] " + message); }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This takes the first enabled camera on an active object, whatever its tag, whereas
        /// Unity's Camera.main takes the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get { return Object.Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy); } }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // T's static constructor runs first, which Unity's FindObjectsOfTypeAll does not do.
            RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
            return Object.Live.OfType<T>().ToArray();
        }
    }
}
