// Engine stand-in: UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject,
// with the lifecycle messages (Awake, OnEnable, OnDisable, OnDestroy) and Instantiate's copy of a hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId = 1;
        [NonSerialized] internal int instanceId = nextId++;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;
        /// <summary>
        /// Gives only the bare name, unlike Unity, whose ToString appends the type in parentheses,
        /// such as "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;

        public static void Destroy(Object obj, float t = 0) { if (obj != null) Engine.Destroy(obj, t); }
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub and any object is destroyed. In Unity,
        /// destroying an asset without that flag set to true logs an error and leaves the asset
        /// alone.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { if (obj != null) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            // The stub marks the root of whatever hierarchy the object sits in. Unity instead
            // warns and does nothing when the GameObject is not a root, so a child passed here is
            // kept in this stub but not in Unity.
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var clone = (T)Cloner.Instantiate(original, parent, false, (position, rotation));
            return clone;
        }

        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object => Engine.FindAll<T>(includeInactive);
        /// <summary>
        /// The sort mode is ignored, so results come back in whatever order Engine.FindAll returns
        /// them. Unity sorts by instance ID when FindObjectsSortMode.InstanceID is given.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Engine.FindAll<T>(false);
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool dontDestroyOnLoad;
        bool active = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types) : this(name, false, types) { }
        internal GameObject(string name, bool rect, params Type[] types)
        {
            this.name = name;
            var t = rect || types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.go = this;
            components.Add(t);
            Engine.Register(this);
            foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Engine.HierarchyActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(UI.Graphic).IsAssignableFrom(type) && !(transform is RectTransform)) ToRectTransform();
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            Engine.ComponentAdded(c);
            return c;
        }

        /// <summary>A Graphic needs a RectTransform: the engine swaps the plain Transform for one in place.</summary>
        void ToRectTransform()
        {
            var t = transform;
            var rt = new RectTransform { go = this };
            components[0] = rt;
            if (t.parentTransform is Transform p) { p.children[p.children.IndexOf(t)] = rt; rt.parentTransform = p; }
            foreach (var c in t.children) { c.parentTransform = rt; rt.children.Add(c); }
            (rt.localPosition, rt.localRotation, rt.localScale) = (t.localPos, t.localRot, t.localScl);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => transform.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => transform.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            go.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : new Vector3(1, type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? 2 : 1, 1)) };
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }

        /// <summary>
        /// Matches the whole string against each active object's name only. Unity also treats a
        /// name containing '/' as a hierarchy path such as "Parent/Child", which this stub never
        /// resolves.
        /// </summary>
        public static GameObject Find(string name) => Engine.FindAll<Transform>(false).FirstOrDefault(t => t.name == name)?.gameObject;
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go.name; set => go.name = value; }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        internal virtual void OnEngineActivate() { }

        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                results.AddRange(t.gameObject.GetComponents<T>());
                foreach (var child in t.children.ToArray()) Walk(child);
            }
            Walk(transform);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                Engine.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => isEnabled && go != null && go.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started, onEnableCalled;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Send(so, "Awake");
            Engine.Send(so, "OnEnable");
            return so;
        }
    }

    // Instantiate: copies what the engine's serializer would (engine state, public and [SerializeField] fields),
    // with references inside the copied hierarchy pointing at the copies.
    static class Cloner
    {
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose = null)
        {
            if (original is GameObject || original is Component)
            {
                var srcGo = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                Engine.Suspend();
                GameObject copy;
                try
                {
                    copy = CopyTree(srcGo, map);
                    copy.name = srcGo.name + "(Clone)";
                    foreach (var pair in map.ToArray())
                        if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
                    if (pose is (Vector3 p, Quaternion r))
                    {
                        copy.transform.SetParent(parent, false);
                        copy.transform.SetPositionAndRotation(p, r);
                    }
                    else
                    {
                        if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
                        else { copy.transform.localPosition = srcGo.transform.position; copy.transform.localRotation = srcGo.transform.rotation; }
                    }
                }
                finally { Engine.Resume(); }
                return map[original];
            }
            var clone = original is Material mat ? new Material(mat) : (Object)Activator.CreateInstance(original.GetType(), true);
            if (!(original is Material)) CopyFields(original, clone, new Dictionary<Object, Object>(), true);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform);
            map[src] = go;
            map[src.transform] = go.transform;
            go.layer = src.layer;
            go.tag = src.tag;
            go.SetActive(src.activeSelf);
            foreach (var c in src.components.Skip(1))
                if (!c.destroyed)
                {
                    var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    nc.go = go;
                    go.components.Add(nc);
                    Engine.ComponentAdded(nc);
                    map[c] = nc;
                }
            foreach (var child in src.transform.children.ToArray())
                CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        static readonly Assembly engineAssembly = typeof(Object).Assembly;

        static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map, bool all = false)
        {
            for (var type = src.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && type.Assembly == engineAssembly) continue;
                    bool engineField = type.Assembly == engineAssembly;
                    if (!all && !engineField && !(f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(SerializeReference)))) continue;
                    if (!all && !engineField && !Serializable(f.FieldType)) continue;
                    // Every auto-property backing field outside the engine assembly is skipped,
                    // even one marked with [field: SerializeField]. Unity serializes such backing
                    // fields, so their values survive Instantiate there but are reset to defaults
                    // on the clone here.
                    if (f.Name.Contains("k__BackingField") && !engineField) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsGenericType || typeof(Delegate).IsAssignableFrom(t) || t == typeof(object) || t.IsInterface) return false;
            return t.IsValueType && t.Assembly == engineAssembly || t.IsSerializable;
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string: return value;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) nl.Add(CopyValue(item, map));
                    return nl;
            }
            var type = value.GetType();
            if (type.IsValueType || !type.IsSerializable || typeof(Delegate).IsAssignableFrom(type)) return value;
            var copy = Activator.CreateInstance(type, true);
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(copy, CopyValue(f.GetValue(value), map));
            return copy;
        }
    }
}
