// Stand-in for Unity's object model: Object (instance IDs, "fake null", Destroy, Instantiate, Find), GameObject, Component, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
public enum PrimitiveType { Cube = 3 }

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

public class Object
{
    static int s_nextId;
    internal int _id = ++s_nextId;
    internal string _name = "";
    internal bool _destroyed;

    public string name { get => Name; set => Name = value; }
    internal virtual string Name { get => _name; set => _name = value; }
    public int GetInstanceID() => _id;
    public override int GetHashCode() => _id;
    public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
    public override string ToString() => _destroyed ? "null" : $"{name} ({GetType().FullName})";

    static bool IsNull(Object o) => o is null || o._destroyed;
    public static bool operator ==(Object x, Object y) => IsNull(x) || IsNull(y) ? IsNull(x) && IsNull(y) : ReferenceEquals(x, y);
    public static bool operator !=(Object x, Object y) => !(x == y);
    public static implicit operator bool(Object exists) => !IsNull(exists);

    // Only game objects are destroyed here, at the end of the frame.
    public static void Destroy(GameObject obj) { if (!IsNull(obj)) Engine.QueueDestroy(obj); }

    public static void DontDestroyOnLoad(GameObject go)
    {
        if (IsNull(go)) return;
        if (go.transform._parent is not null) Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
        else SceneManager.MoveToDontDestroyOnLoad(go);
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.FindObjects(typeof(T), sortMode).ConvertAll(o => (T)o).ToArray();
    public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Engine.FindObjects(type, sortMode).ToArray();
    public static T FindFirstObjectByType<T>() where T : Object
    {
        var found = Engine.FindObjects(typeof(T), FindObjectsSortMode.InstanceID);
        return found.Count > 0 ? (T)found[0] : null;
    }

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, position, rotation);
}

public sealed class GameObject : Object
{
    internal readonly List<Component> _components = new();
    internal bool _activeSelf = true;
    internal Scene _scene;
    static Mesh s_cubeMesh;
    static Material s_defaultMaterial;

    public GameObject(string name)
    {
        _name = name;
        _scene = SceneManager.GetActiveScene();
        transform = new Transform();
        Attach(transform);
        Engine.Objects.Add(this);
    }

    public Transform transform { get; }
    public Scene scene => _scene;
    /// <summary>
    /// Any int is accepted here, while Unity rejects layers outside 0 to 31 with a logged error.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is stored as the tag, unlike Unity, which throws when the tag is not defined in
    /// the project's tag list.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && (transform._parent is null || transform._parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        bool was = activeInHierarchy;
        _activeSelf = value;
        if (was != activeInHierarchy) Engine.Propagate(this, !was);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType == typeof(Transform))
        {
            Debug.LogError($"AddComponent asking for invalid type '{componentType}' on '{name}'.");
            return null;
        }
        var c = (Component)Activator.CreateInstance(componentType, true);
        Attach(c);
        if (c is MonoBehaviour mb && activeInHierarchy) Engine.Activate(mb);
        return c;
    }

    internal void Attach(Component c)
    {
        c._go = this;
        _components.Add(c);
        if (c is MonoBehaviour mb) Engine.Behaviours.Add(mb);
    }

    internal void Collect(Type type, bool includeInactive, bool children, bool parents, List<Component> into, bool first)
    {
        if (includeInactive || activeInHierarchy)
            foreach (var c in _components)
                if (type.IsInstanceOfType(c)) { into.Add(c); if (first) return; }
        if (children)
            foreach (var t in transform._children)
            {
                t.gameObject.Collect(type, includeInactive, true, false, into, first);
                if (first && into.Count > 0) return;
            }
        if (parents && transform._parent is not null) transform._parent.gameObject.Collect(type, includeInactive, false, true, into, first);
    }
    Component First(Type type, bool includeInactive, bool children, bool parents)
    {
        var list = new List<Component>();
        Collect(type, includeInactive, children, parents, list, true);
        return list.Count > 0 ? list[0] : null;
    }
    T[] All<T>(bool includeInactive, bool children, bool parents)
    {
        var list = new List<Component>();
        Collect(typeof(T), includeInactive, children, parents, list, false);
        return list.ConvertAll(c => (T)(object)c).ToArray();
    }

    public Component GetComponent(Type type) => First(type, true, false, false);
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T[] GetComponents<T>() => All<T>(true, false, false);
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => First(type, includeInactive, true, false);
    public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => All<T>(includeInactive, true, false);
    public Component GetComponentInParent(Type type) => First(type, false, false, true);
    public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)First(typeof(T), includeInactive, false, true);

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = s_cubeMesh ??= new Mesh { name = type.ToString() };
        go.AddComponent<MeshRenderer>().sharedMaterial = s_defaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };
        go.AddComponent<BoxCollider>(); // only box colliders exist here: every primitive gets the unit box
        return go;
    }

    /// <summary>
    /// Only an exact name match is tried, and it returns the first active object in the order
    /// objects were constructed. Unity's Find also accepts a path with '/' separators to walk down
    /// the hierarchy.
    /// </summary>
    public static GameObject Find(string name) => Engine.Objects.Find(g => g.activeInHierarchy && g.name == name);
}

public class Component : Object
{
    internal GameObject _go;
    public GameObject gameObject => _go;
    public Transform transform => _go.transform;
    internal override string Name { get => _go?.name; set => _go.name = value; }

    public Component GetComponent(Type type) => _go.GetComponent(type);
    public T GetComponent<T>() => _go.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
    public T[] GetComponents<T>() => _go.GetComponents<T>();
    public Component GetComponentInChildren(Type t, bool includeInactive = false) => _go.GetComponentInChildren(t, includeInactive);
    public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
    public Component GetComponentInParent(Type t) => _go.GetComponentInParent(t);
    public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
}

// No scriptable object here has Awake or OnEnable, so none is sent.
public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

// Object.Instantiate: clones a hierarchy and copies the fields Unity serializes, remapping references inside it.
internal static class Cloner
{
    internal static GameObject Clone(GameObject source, Vector3 position, Quaternion rotation)
    {
        if (!source) throw new ArgumentException("The Object you want to instantiate is null.");
        var map = new Dictionary<Object, Object>();
        var root = CopyTree(source, map);
        foreach (var pair in map)
            if (pair.Key is Component from && from is not Transform) CopyFields(from, pair.Value, map, 0);
        root._name = source._name + "(Clone)";
        root.transform.SetPositionAndRotation(position, rotation);
        if (root.activeInHierarchy) Engine.Propagate(root, true);
        return root;
    }

    static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
    {
        var go = new GameObject(src._name) { layer = src.layer, tag = src.tag, _activeSelf = src._activeSelf };
        map[src] = go;
        map[src.transform] = go.transform;
        go.transform._localPosition = src.transform._localPosition;
        go.transform._localRotation = src.transform._localRotation;
        go.transform._localScale = src.transform._localScale;
        foreach (var c in src._components)
            if (c is not Transform)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
        foreach (var child in src.transform._children)
        {
            var t = CopyTree(child.gameObject, map).transform;
            t._parent = go.transform;
            go.transform._children.Add(t);
        }
        return go;
    }

    // Own (stand-in) components copy all their state; others copy what Unity's serializer keeps.
    static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
    {
        for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
        {
            bool own = t.Assembly == typeof(Object).Assembly;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsNotSerialized || f.IsInitOnly) continue;
                if (!own && (!(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || f.IsDefined(typeof(CompilerGeneratedAttribute), false) || !Serializable(f.FieldType))) continue;
                f.SetValue(to, Copy(f.GetValue(from), map, own, depth));
            }
        }
    }

    static bool Serializable(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
        if (t.Assembly == typeof(Object).Assembly) return t.IsValueType;
        return t.IsSerializable && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && t.Namespace?.StartsWith("System") != true;
    }

    static object Copy(object value, Dictionary<Object, Object> map, bool shallow, int depth)
    {
        switch (value)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
            case string: return value;
        }
        if (shallow) return value;
        var type = value.GetType();
        if (value is Array array)
        {
            var result = Array.CreateInstance(type.GetElementType(), array.Length);
            for (int i = 0; i < array.Length; i++) result.SetValue(Copy(array.GetValue(i), map, false, depth), i);
            return result;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(type);
            foreach (var item in (IList)value) list.Add(Copy(item, map, false, depth));
            return list;
        }
        if (type.IsPrimitive || type.IsEnum || type.Assembly == typeof(Object).Assembly) return value;
        if (depth >= 10) return null;
        var copy = type.IsValueType ? value : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(type, true) : FormatterServices.GetUninitializedObject(type);
        CopyFields(value, copy, map, depth + 1);
        return copy;
    }
}
