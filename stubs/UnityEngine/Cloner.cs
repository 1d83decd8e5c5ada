// Stand-in for the game engine's Instantiate: clones a prefab's hierarchy with its components'
// public fields; references inside the hierarchy point at the clone. A plain engine, not the real one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

internal static class Cloner
{
    internal static GameObject CloneGameObject(GameObject original, Vector3? position, Quaternion? rotation, Transform parent)
    {
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        GameObject clone = CreateShell(original, map);
        clone.m_name = original.m_name + "(Clone)";
        foreach (var pair in new List<KeyValuePair<object, object>>(map))
            if (pair.Key is Component src && pair.Value is Component dst)
                CopyFields(src, dst, map);
        if (parent != null) clone.transform.SetParent(parent, false);
        // Without a position, the clone is set to the original's world position even under a
        // parent, whereas Unity's Instantiate(original, parent) keeps the original's position as
        // the local one.
        clone.transform.position = position ?? original.transform.position;
        clone.transform.rotation = rotation ?? original.transform.rotation;
        if (parent == null || parent.gameObject.m_inScene)
        {
            EngineLoop.AddToScene(clone);
            EngineLoop.AwakeHierarchy(clone);
        }
        return clone;
    }

    private static GameObject CreateShell(GameObject original, Dictionary<object, object> map)
    {
        var clone = new GameObject(original.m_name, false) { layer = original.layer };
        clone.m_active = original.m_active;
        map[original] = clone;
        map[original.transform] = clone.transform;
        clone.transform.localPosition = original.transform.localPosition;
        clone.transform.localRotation = original.transform.localRotation;
        clone.transform.localScale = original.transform.localScale;
        foreach (Component c in original.m_components)
            if (c is not Transform) map[c] = clone.AddComponentInternal(c.GetType(), false);
        foreach (Transform child in original.transform.m_children)
        {
            GameObject childClone = CreateShell(child.gameObject, map);
            childClone.transform.m_parent = clone.transform;
            clone.transform.m_children.Add(childClone.transform);
        }
        return clone;
    }

    internal static Object CloneAsset(Object original)
    {
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var copy = (Object)Activator.CreateInstance(original.GetType(), true);
        map[original] = copy;
        CopyFields(original, copy, map);
        copy.m_name = original.m_name + "(Clone)";
        return copy;
    }

    internal static IEnumerable<FieldInfo> SerializedFields(Type type)
    {
        // Only public, writable fields without NonSerialized are copied; Unity's Instantiate also
        // copies private fields marked SerializeField.
        foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute))) yield return f;
    }

    private static void CopyFields(object src, object dst, Dictionary<object, object> map)
    {
        foreach (FieldInfo f in SerializedFields(src.GetType()))
            if (TryClone(f.GetValue(src), map, out object value)) f.SetValue(dst, value);
        if (src is Behaviour b) ((Behaviour)dst).m_enabled = b.m_enabled;
    }

    private static bool TryClone(object value, Dictionary<object, object> map, out object result)
    {
        result = value;
        if (value == null || value is string || value.GetType().IsValueType) return true;
        if (value is Object o)
        {
            result = map.TryGetValue(o, out object mapped) ? mapped : o;
            return true;
        }
        if (value is Delegate || value is IDictionary) return false;
        if (map.TryGetValue(value, out object done)) { result = done; return true; }
        Type type = value.GetType();
        if (value is Array array)
        {
            Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
            map[value] = copy;
            for (int i = 0; i < array.Length; i++)
                if (TryClone(array.GetValue(i), map, out object item)) copy.SetValue(item, i);
            result = copy;
            return true;
        }
        if (value is IList list && type.IsGenericType)
        {
            var copy = (IList)Activator.CreateInstance(type);
            map[value] = copy;
            foreach (object element in list)
                if (TryClone(element, map, out object item)) copy.Add(item);
            result = copy;
            return true;
        }
        // Any class with a parameterless constructor is deep-copied here, while Unity copies a
        // plain class field only if the class is marked Serializable.
        if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
            return false;
        object plain = Activator.CreateInstance(type, true);
        map[value] = plain;
        CopyFields(value, plain, map);
        result = plain;
        return true;
    }
}
