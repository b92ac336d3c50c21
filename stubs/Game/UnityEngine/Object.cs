// Stand-in for UnityEngine's object model (Object, Component, Behaviour, MonoBehaviour, GameObject) and its frame loop (not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed, m_dying;
        internal string m_objectName = "";

        public string name
        {
            get => this is Component c ? c.gameObject.m_objectName : m_objectName;
            set { if (this is Component c) c.gameObject.m_objectName = value; else m_objectName = value; }
        }
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && m_destroyed);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        static bool Alive(Object o) => !(o is null) && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, null, true, position, rotation);
        public static void Destroy(Object obj) => Engine.Destroy(obj);
        public static void DestroyImmediate(Object obj) => Engine.Kill(obj);
        /// <summary>
        /// Empty here; Unity marks the object to survive a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.s_objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.m_comps.OfType<T>()).ToArray();

        // Instantiate: copies the hierarchy, then the serialized fields (references inside the copy remapped), then wakes it.
        static T Clone<T>(T original, Transform parent, bool place, Vector3 pos, Quaternion rot) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original is Component oc ? oc.gameObject : original as GameObject;
            if (src is null)
            {
                Object o = (Object)original.MemberwiseClone();
                o.m_objectName = original.m_objectName + "(Clone)";
                return (T)o;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(src, map);
            foreach (var kv in map.ToList())
                if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map, 0);
            root.m_objectName = src.m_objectName + "(Clone)";
            Transform t = root.transform;
            if (!(parent is null)) { t.m_parent = parent; parent.m_children.Add(t); }
            if (place) { t.position = pos; t.rotation = rot; }
            else if (parent is null) { t.m_pos = src.transform.position; t.m_rot = src.transform.rotation; }
            Engine.Wake(root);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject s, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s.m_objectName) { layer = s.layer, m_active = s.m_active };
            Transform st = s.transform, t = g.transform;
            map[s] = g;
            map[st] = t;
            t.m_pos = st.m_pos; t.m_rot = st.m_rot; t.m_scale = st.m_scale;
            foreach (Component c in s.m_comps)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(n);
                map[c] = n;
            }
            foreach (Transform ch in st.m_children)
            {
                Transform ct = CopyTree(ch.gameObject, map).transform;
                ct.m_parent = t;
                t.m_children.Add(ct);
            }
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        // Public or [SerializeField] fields of serializable types, on the type and its bases below Component.
        static FieldInfo[] SerialFields(Type t)
        {
            if (s_fields.TryGetValue(t, out var r)) return r;
            var l = new List<FieldInfo>();
            for (Type b = t; b != null && b != typeof(Component) && b != typeof(object); b = b.BaseType)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && IsSerial(f.FieldType, true))
                        l.Add(f);
            return s_fields[t] = l.ToArray();
        }

        static bool IsSerial(Type t, bool allowList)
        {
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowList && t.GetArrayRank() == 1 && IsSerial(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowList && IsSerial(t.GetGenericArguments()[0], false);
            return t.IsClass && !t.IsAbstract && !t.IsGenericType && t.IsDefined(typeof(SerializableAttribute), false)
                && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in SerialFields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type t = v.GetType();
            if (t.IsValueType || v is string || depth > 10) return v;
            if (v is Array a)
            {
                Array n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (v is IList l)
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (object e in l) n.Add(CopyValue(e, map, depth + 1));
                return n;
            }
            object c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, c, map, depth + 1);
            return c;
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go.transform;
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable, as Unity does; the stub never sends those
        /// messages at all.
        /// </summary>
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isActiveAndEnabled => m_Enabled && m_go != null && m_go.activeInHierarchy;
    }

    // Awake, Start, Update and OnDestroy are found by name (private included) and sent by Engine.
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_comps = new List<Component>();
        internal bool m_active = true;
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_objectName = name;
            transform = new Transform();
            Attach(transform);
            Engine.s_objects.Add(this);
        }

        internal void Attach(Component c) { c.m_go = this; m_comps.Add(c); }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.m_parent is null || transform.m_parent.m_go.activeInHierarchy);
        /// <summary>
        /// Deactivating sends nothing, and activating only runs Awake on components not yet awake;
        /// Unity also sends OnEnable and OnDisable here.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            if (value) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Engine.WakeOne(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_comps) if (c is T t) return t;
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l);
            return l.ToArray();
        }
        static void Collect<T>(GameObject g, bool includeInactive, List<T> l)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            l.AddRange(g.m_comps.OfType<T>());
            foreach (Transform ch in g.transform.m_children) Collect(ch.m_go, includeInactive, l);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; !(t is null); t = t.m_parent)
                if (includeInactive || t.m_go.activeInHierarchy)
                    foreach (Component c in t.m_go.m_comps) if (c is T r) return r;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>();
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // The MeshFilter holds no mesh, and a Plane or Quad gets no collider here; in Unity
            // both get a MeshCollider.
            if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) g.AddComponent<CapsuleCollider>();
            return g;
        }
    }

    // The stand-in's own frame loop (glue): Step runs Start, Update and the end-of-frame destroys.
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        static readonly List<Object> s_pending = new List<Object>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        static readonly Dictionary<(Type, string), MethodInfo> s_msgs = new Dictionary<(Type, string), MethodInfo>();

        public static int Frame { get; private set; }

        public static void Press(params KeyCode[] keys) => s_pressed.UnionWith(keys);

        /// <summary>
        /// Only Start and Update are sent each step, with Time.deltaTime taken straight from dt;
        /// Unity's frame also runs FixedUpdate, LateUpdate and coroutines, none of which exist
        /// here.
        /// </summary>
        public static void Step(float dt)
        {
            Frame++;
            Time.deltaTime = dt;
            Time.time += dt;
            s_down.Clear();
            s_down.UnionWith(s_pressed);
            s_pressed.Clear();
            MonoBehaviour[] snap = s_live.ToArray();
            foreach (var mb in snap)
                if (mb && !mb.m_started && mb.isActiveAndEnabled) { mb.m_started = true; Send(mb, "Start"); }
            foreach (var mb in snap)
                if (mb && mb.m_started && mb.isActiveAndEnabled) Send(mb, "Update");
            while (s_pending.Count > 0)
            {
                Object[] l = s_pending.ToArray();
                s_pending.Clear();
                foreach (Object o in l) Kill(o);
            }
            s_live.RemoveAll(m => m.m_destroyed);
            s_objects.RemoveAll(g => g.m_destroyed);
            s_down.Clear();
        }

        internal static void Destroy(Object o)
        {
            if (o && !s_pending.Contains(o)) s_pending.Add(o);
        }

        internal static void Kill(Object o)
        {
            // A Transform passed here is silently ignored, whereas Unity logs an error when asked
            // to destroy one.
            if (!o || o.m_dying || o is Transform) return;
            o.m_dying = true;
            if (o is GameObject g)
            {
                foreach (Component c in g.m_comps.ToArray())
                    if (c is MonoBehaviour mb && mb.m_awoken) Send(mb, "OnDestroy");
                foreach (Transform ch in g.transform.m_children.ToArray()) Kill(ch.m_go);
                g.transform.m_parent?.m_children.Remove(g.transform);
                foreach (Component c in g.m_comps) c.m_destroyed = true;
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.m_awoken) Send(mb, "OnDestroy");
                c.m_go.m_comps.Remove(c);
            }
            o.m_destroyed = true;
        }

        // Awake for every component not yet awake on g and its children, where active in the hierarchy.
        internal static void Wake(GameObject g)
        {
            if (!g || !g.activeInHierarchy) return;
            foreach (Component c in g.m_comps.ToArray())
                if (c is MonoBehaviour mb && c && g.activeInHierarchy) WakeOne(mb);
            foreach (Transform ch in g.transform.m_children.ToArray()) Wake(ch.m_go);
        }

        internal static void WakeOne(MonoBehaviour mb)
        {
            if (mb.m_awoken) return;
            mb.m_awoken = true;
            s_live.Add(mb);
            Send(mb, "Awake");
        }

        static void Send(MonoBehaviour mb, string message)
        {
            Type t = mb.GetType();
            if (!s_msgs.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type b = t; m == null && b != null && b != typeof(MonoBehaviour); b = b.BaseType)
                    m = b.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_msgs[(t, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine($"[Error  : Unity Log] {message} of {t.Name}: {e.InnerException}"); }
        }
    }
}
