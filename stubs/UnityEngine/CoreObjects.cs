// Stand-in for Unity's UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject (the engine is not available here): a real object graph with lifecycle messages, cloning and deferred destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's core object types. Each GameObject keeps a component list holding its
    /// Transform, and a destroyed flag makes an object compare equal to null. Instantiate rebuilds
    /// a whole hierarchy and copies fields by reflection, pointing references to originals at their
    /// clones. Registration, activation and destruction are handed to EngineLoop.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed partial class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    // Marks stand-in bookkeeping fields that Instantiate must not copy.
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class EngineStateAttribute : Attribute { }

    public partial class Object
    {
        static int s_NextId;
        [EngineState] int m_InstanceID;
        [EngineState] internal bool m_Destroyed;
        [EngineState] internal bool m_DestroyQueued;
        [EngineState] string m_Name = "";
        [EngineState] HideFlags m_HideFlags;

        public Object() { m_InstanceID = ++s_NextId; }

        public string name
        {
            get => this is Component c && c.m_GameObject is not null ? c.m_GameObject.m_Name : m_Name;
            set { if (this is Component c && c.m_GameObject is not null) c.m_GameObject.m_Name = value ?? ""; else m_Name = value ?? ""; }
        }
        public HideFlags hideFlags { get => m_HideFlags; set => m_HideFlags = value; }
        public int GetInstanceID() => m_InstanceID;

        internal static bool IsDead(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y) { bool xn = IsDead(x), yn = IsDead(y); return xn || yn ? xn && yn : ReferenceEquals(x, y); }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsDead(exists);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsDead(this);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => IsDead(this) ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            EngineLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub, unlike Unity, which refuses to
        /// destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => EngineLoop.DestroyNow(obj);
        // Marks the root to outlive EngineLoop.Reset, which stands in for a scene unload.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?.gameObject;
            if (g != null) g.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object { foreach (Object o in EngineLoop.FindAll(typeof(T), false)) return (T)o; return null; }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { foreach (Object o in EngineLoop.FindAll(typeof(T), includeInactive)) return (T)o; return null; }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { var r = new List<T>(); foreach (Object o in EngineLoop.FindAll(typeof(T), includeInactive)) r.Add((T)o); return r.ToArray(); }
        public static Object FindObjectOfType(Type type) { foreach (Object o in EngineLoop.FindAll(type, false)) return o; return null; }
        public static Object[] FindObjectsOfType(Type type) => new List<Object>(EngineLoop.FindAll(type, false)).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, default, default, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, default, default, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, false, default, default, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation, false);
        public static Object Instantiate(Object original) => Clone(original, null, false, default, default, false);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, default, default, false);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, false, default, default, instantiateInWorldSpace);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation, false);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation, false);

        static Object Clone(Object original, Transform parent, bool hasPose, Vector3 position, Quaternion rotation, bool worldStays)
        {
            if (IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is not GameObject && original is not Component)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.m_InstanceID = ++s_NextId; copy.m_Destroyed = false; copy.m_DestroyQueued = false;
                map[original] = copy;
                for (Type t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.FieldType.IsValueType && f.FieldType != typeof(string) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                            f.SetValue(copy, CopyCollection(f.GetValue(original)));
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            GameObject srcRoot = original as GameObject ?? ((Component)original).gameObject;
            var pairs = new List<(Object src, Object dst)>();
            GameObject root = CloneTree(srcRoot, map, pairs);
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            root.m_Name = srcRoot.m_Name + "(Clone)";
            Transform rt = root.transform, st = srcRoot.transform;
            if (parent is not null) { rt.m_Parent = parent; parent.m_Children.Add(rt); }
            if (hasPose) { rt.position = position; rt.rotation = rotation; }
            else if (parent is not null && worldStays) { rt.position = st.position; rt.rotation = st.rotation; rt.localScale = Transform.Div(st.lossyScale, parent.lossyScale); }
            foreach (var (_, dst) in pairs) EngineLoop.Register(dst);
            if (root.activeInHierarchy) EngineLoop.ActivateTree(root);
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Object, Object)> pairs)
        {
            var go = new GameObject(src.m_Name, src.transform.GetType(), false);
            go.hideFlags = src.hideFlags;
            map[src] = go; pairs.Add((src, go));
            map[src.transform] = go.transform; pairs.Add((src.transform, go.transform));
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = (Component)NewInstance(c.GetType());
                copy.m_GameObject = go; go.m_Components.Add(copy);
                map[c] = copy; pairs.Add((c, copy));
            }
            foreach (Transform child in src.transform.m_Children)
            {
                if (child.m_Destroyed) continue;
                GameObject cc = CloneTree(child.gameObject, map, pairs);
                cc.transform.m_Parent = go.transform; go.transform.m_Children.Add(cc.transform);
            }
            return go;
        }

        internal static object NewInstance(Type t)
        {
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            object o = RuntimeHelpers.GetUninitializedObject(t);
            if (o is Object uo) uo.m_InstanceID = ++s_NextId;
            return o;
        }

        static readonly object Keep = new object();

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(EngineStateAttribute), false)) continue;
                    object v = CloneValue(f.GetValue(src), map);
                    if (!ReferenceEquals(v, Keep)) f.SetValue(dst, v);
                }
        }

        // Unity-like copy: values, strings, Unity objects (remapped into the clone), arrays, lists and [Serializable] classes;
        // anything else (delegates, dictionaries, plain runtime objects) keeps the clone's own freshly constructed value.
        static object CloneValue(object v, Dictionary<object, object> map)
        {
            if (v is null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                var c = (Array)a.Clone(); map[v] = c;
                Type et = t.GetElementType();
                if (!et.IsPrimitive && !et.IsEnum)
                    for (int i = 0; i < a.Length; i++) { object e = CloneValue(a.GetValue(i), map); c.SetValue(ReferenceEquals(e, Keep) ? null : e, i); }
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t); map[v] = l;
                foreach (object e in (IList)v) { object x = CloneValue(e, map); l.Add(ReferenceEquals(x, Keep) ? null : x); }
                return l;
            }
            if (t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal) && !t.IsAbstract)
            {
                object c = NewInstance(t); map[v] = c;
                CopyFields(v, c, map);
                return c;
            }
            return Keep;
        }

        static object CopyCollection(object v)
        {
            if (v is null || v is Object) return v;
            if (v is Array a) return a.Clone();
            Type t = v.GetType();
            if (v is IEnumerable && t.IsGenericType && (t.Namespace ?? "").StartsWith("System.Collections", StringComparison.Ordinal))
            {
                try { return Activator.CreateInstance(t, v); } catch (Exception) { return v; }
            }
            return v;
        }
    }

    public sealed partial class GameObject : Object
    {
        [EngineState] internal bool m_DontDestroyOnLoad;
        [EngineState] internal readonly List<Component> m_Components = new List<Component>();
        [EngineState] internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        int m_Layer;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), true) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, Type transformType, bool register)
        {
            this.name = name;
            m_Transform = (Transform)NewInstance(transformType);
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            if (register) { EngineLoop.Register(this); EngineLoop.Register(m_Transform); }
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get => m_Layer; set { if (value < 0 || value > 31) { Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; } m_Layer = value; } }
        /// <summary>
        /// Any string is stored as the tag in this stub, unlike Unity, which throws for a tag not
        /// defined in the tag manager.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value; }
        /// <summary>
        /// A tag that is not defined just compares false in this stub, unlike Unity, which also
        /// logs an error.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => !m_Destroyed && m_ActiveSelf && (m_Transform.m_Parent is null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) EngineLoop.ActivateTree(this);
            else if (was && !now) EngineLoop.DeactivateTree(this);
        }

        /// <summary>
        /// Only exact names match in this stub, unlike Unity, which also accepts slash-separated
        /// hierarchy paths. A path such as "Arm/Hand" therefore finds nothing here.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (Object o in EngineLoop.FindAll(typeof(GameObject), false))
                if (o.name == name) return (GameObject)o;
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new InvalidOperationException("The object of type 'GameObject' has been destroyed.");
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType)) { Debug.LogError($"AddComponent: '{componentType.Name}' is not a concrete component type."); return null; }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                var nt = (Transform)NewInstance(componentType);
                nt.m_GameObject = this;
                nt.CopyHierarchyFrom(m_Transform);
                int i = m_Components.IndexOf(m_Transform);
                m_Transform.m_Destroyed = true;
                m_Components[i] = nt; m_Transform = nt;
                EngineLoop.Register(nt);
                return nt;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true))
                foreach (Component e in m_Components)
                    if (e.GetType() == componentType) { Debug.LogWarning($"Can't add component '{componentType.Name}' to {name} because such a component is already added to the game object!"); return null; }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) is null) AddComponent(rt);
            var c = (Component)NewInstance(componentType);
            c.m_GameObject = this;
            m_Components.Add(c);
            EngineLoop.Register(c);
            if (activeInHierarchy) EngineLoop.ActivateComponent(c);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && IsDead(o)); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component is not null; }
        public T[] GetComponents<T>() { var r = new List<T>(); Collect(this, r, false, false, true); return r.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); Collect(this, results, false, false, true); }
        public Component[] GetComponents(Type type) { var r = new List<Component>(); foreach (Component c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) r.Add(c); return r.ToArray(); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var r = new List<T>(); Collect(this, r, true, includeInactive, false); return r.Count > 0 ? r[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); Collect(this, r, true, includeInactive, true); return r.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(this, results, true, includeInactive, true); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t is not null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy)
                    foreach (Component c in t.m_GameObject.m_Components) if (c is T r && !c.m_Destroyed) return r;
            return default;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var r = new List<T>();
            for (Transform t = m_Transform; t is not null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy)
                    foreach (Component c in t.m_GameObject.m_Components) if (c is T x && !c.m_Destroyed) r.Add(x);
            return r.ToArray();
        }

        static void Collect<T>(GameObject g, List<T> into, bool children, bool includeInactive, bool all)
        {
            if (children && !includeInactive && !g.activeInHierarchy) return;
            foreach (Component c in g.m_Components)
                if (c is T t && !c.m_Destroyed) { into.Add(t); if (!all) return; }
            if (!children) return;
            foreach (Transform child in g.m_Transform.m_Children)
            {
                if (child.m_Destroyed) continue;
                Collect(child.m_GameObject, into, true, includeInactive, all);
                if (!all && into.Count > 0) return;
            }
        }
    }

    public partial class Component : Object
    {
        [EngineState] internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        // Stand-in hooks (same assembly only): called when the component joins / leaves the live scene.
        internal virtual void OnRegistered() { }
        internal virtual void OnUnregistered() { }
    }

    public partial class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour mb) EngineLoop.EnabledChanged(mb); }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject is not null && m_GameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [EngineState] internal bool m_Awoken, m_EnableCalled, m_Started;
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// The instance is only constructed in this stub, unlike Unity, which also sends Awake and
        /// OnEnable to the new ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) { var so = (ScriptableObject)NewInstance(type); so.name = ""; return so; }
    }
}
