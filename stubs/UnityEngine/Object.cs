// Stand-in for the game engine's object model (UnityEngine.Object, GameObject, Component, Transform):
// a plain engine, not the real one. Scene objects get Awake/Start/Update through EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    internal string m_name = "";
    internal bool m_destroyed;

    public string name
    {
        get => this is Component c ? c.m_gameObject?.m_name : m_name;
        set { if (this is Component c) c.m_gameObject.m_name = value; else m_name = value; }
    }

    private static bool IsNull(Object o) => o is null || o.m_destroyed;

    public static bool operator ==(Object a, Object b)
    {
        if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => !IsNull(o);

    public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other is null && m_destroyed;

    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

    public override string ToString() => name + " (" + GetType().Name + ")";

    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, null, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Instantiate(original, position, rotation, null);

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, null, null, parent);

    private static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation, Transform parent) where T : Object
    {
        if (original is GameObject go)
            return (T)(Object)Cloner.CloneGameObject(go, position, rotation, parent);
        if (original is Component comp)
        {
            GameObject clone = Cloner.CloneGameObject(comp.gameObject, position, rotation, parent);
            int index = comp.gameObject.m_components.IndexOf(comp);
            return (T)(Object)clone.m_components[index];
        }
        return (T)Cloner.CloneAsset(original);
    }

    /// <summary>
    /// Destroy acts at once in this stub, unlike Unity, which defers the destruction until after
    /// the current Update loop.
    /// </summary>
    public static void Destroy(Object obj) => DestroyImmediate(obj);

    /// <summary>
    /// allowDestroyingAssets is ignored, and a non-scene object is simply marked destroyed. Unity
    /// refuses to destroy assets through DestroyImmediate unless this flag is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
    {
        if (IsNull(obj)) return;
        if (obj is GameObject go) EngineLoop.DestroyGameObject(go);
        else if (obj is Component c) EngineLoop.DestroyComponent(c);
        else obj.m_destroyed = true;
    }

    /// <summary>Keeps a scene object (its root) alive when a new scene (a new world) loads.</summary>
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go != null) go.transform.root.gameObject.m_keepOnLoad = true;
    }

    /// <summary>
    /// sortMode is ignored, so results come in scene-list order. Unity sorts them by instance ID
    /// when InstanceID is given.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
    {
        if (typeof(GameObject) == typeof(T))
            return EngineLoop.SceneObjects.Where(g => g.activeInHierarchy).Cast<T>().ToArray();
        return EngineLoop.SceneObjects.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.m_components).OfType<T>().ToArray();
    }
}

public enum FindObjectsSortMode { None, InstanceID }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new();
    internal bool m_active = true;
    internal bool m_inScene;
    internal bool m_keepOnLoad;
    public int layer;

    public GameObject(string name) : this(name, true) { }

    internal GameObject(string name, bool inScene)
    {
        m_name = name;
        AddComponentInternal(typeof(Transform));
        if (inScene) EngineLoop.AddToScene(this);
    }

    public Transform transform => (Transform)m_components[0];
    public GameObject gameObject => this;
    public bool activeSelf => m_active;
    public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (m_active == value) return;
        m_active = value;
        if (value && m_inScene && activeInHierarchy) EngineLoop.AwakeHierarchy(this);
    }

    internal Component AddComponentInternal(Type type, bool required = true)
    {
        if (required)
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponentInternal(req.m_Type0);
        var c = (Component)Activator.CreateInstance(type, true);
        c.m_gameObject = this;
        m_components.Add(c);
        return c;
    }

    public Component AddComponent(Type type)
    {
        Component c = AddComponentInternal(type);
        if (m_inScene && activeInHierarchy) EngineLoop.Awaken(c);
        return c;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));

    public T GetComponent<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null && (component is not Object o || o);
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var result = new List<T>();
        Collect(this, includeInactive, result);
        return result.ToArray();
    }

    private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        result.AddRange(go.m_components.Where(c => !c.m_destroyed).OfType<T>());
        foreach (Transform child in go.transform.m_children.ToArray())
            Collect(child.gameObject, includeInactive, result);
    }

    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }
}

public class Component : Object
{
    internal GameObject m_gameObject;

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject.transform;
    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
    public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool m_enabled = true;
    public bool enabled { get => m_enabled; set => m_enabled = value; }
}

public class MonoBehaviour : Behaviour
{
    public void InvokeRepeating(string methodName, float time, float repeatRate) =>
        EngineLoop.AddInvoke(this, methodName, time, repeatRate);

    public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, 0f);

    public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);

    public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);

    public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
}

public class ScriptableObject : Object
{
}

public class Transform : Component, IEnumerable
{
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new();
    private Vector3 m_localPosition;
    private Quaternion m_localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent
    {
        get => m_parent;
        set => SetParent(value, true);
    }

    public Transform root => m_parent == null ? this : m_parent.root;
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];

    public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
    public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }

    public Vector3 position
    {
        // A parent's localScale is not applied here or in InverseTransformPoint. In Unity a
        // parent's scale also scales a child's world position.
        get => m_parent == null ? m_localPosition : m_parent.position + m_parent.rotation * m_localPosition;
        set => m_localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
    }

    public Quaternion rotation
    {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        Vector3 pos = position;
        Quaternion rot = rotation;
        m_parent?.m_children.Remove(this);
        m_parent = newParent;
        newParent?.m_children.Add(this);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
        }
        if (newParent != null && newParent.gameObject.m_inScene && !gameObject.m_inScene)
            EngineLoop.AddToScene(gameObject);
    }

    /// <summary>
    /// Only direct children are matched, and only by their exact name. Unity's Find also accepts a
    /// slash-separated path through deeper descendants.
    /// </summary>
    public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);

    public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

    public bool IsChildOf(Transform other)
    {
        for (Transform t = this; t != null; t = t.m_parent)
            if (t == other) return true;
        return false;
    }

    public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
}
