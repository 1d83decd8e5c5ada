// Stand-in for the game engine's AssetBundle: a plain engine, not the real one. Its bundles are the
// stand-in's own readable form, JSON: prefabs by name with named children, components by type name
// with the field values the code reads, and references to children or other assets by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine;

public class AssetBundle : Object
{
    internal static readonly List<Object> LoadedAssets = new();
    private static readonly Dictionary<string, Type> s_types = new();
    private readonly List<Object> m_assets = new();

    public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromMemory(new[] { binary });

    /// <summary>Loads several JSON documents as one bundle, so their references resolve across them.</summary>
    public static AssetBundle LoadFromMemory(IEnumerable<byte[]> documents)
    {
        var bundle = new AssetBundle();
        // A malformed document throws JsonException here, and an unknown type name throws from
        // FindType, whereas Unity's LoadFromMemory logs an error and returns null when it cannot
        // load the data.
        var docs = documents.Select(d => JsonDocument.Parse(d)).ToList();
        var pending = new List<(object target, JsonElement fields, GameObject root)>();
        foreach (JsonDocument doc in docs)
        {
            if (doc.RootElement.TryGetProperty("objects", out JsonElement objects))
                foreach (JsonElement o in objects.EnumerateArray())
                {
                    var asset = (Object)Activator.CreateInstance(FindType(o.GetProperty("type").GetString()), true);
                    asset.name = o.GetProperty("name").GetString();
                    bundle.m_assets.Add(asset);
                    if (o.TryGetProperty("fields", out JsonElement f)) pending.Add((asset, f, null));
                }
            if (doc.RootElement.TryGetProperty("prefabs", out JsonElement prefabs))
                foreach (JsonElement p in prefabs.EnumerateArray())
                {
                    var go = new GameObject(p.GetProperty("name").GetString(), false);
                    bundle.m_assets.Add(go);
                    Build(go, p, go, pending);
                }
        }
        foreach (var (target, fields, root) in pending)
            foreach (JsonProperty field in fields.EnumerateObject())
                bundle.SetMember(target, field.Name, field.Value, root);
        // Loading the same documents again adds a second set of assets, and Resolve then picks the
        // newest one with a given name; Unity refuses to load a bundle whose contents are already
        // loaded and returns null with an error.
        LoadedAssets.AddRange(bundle.m_assets);
        return bundle;
    }

    private static void Build(GameObject go, JsonElement json, GameObject root, List<(object, JsonElement, GameObject)> pending)
    {
        if (json.TryGetProperty("active", out JsonElement active)) go.m_active = active.GetBoolean();
        if (json.TryGetProperty("layer", out JsonElement layer)) go.layer = Math.Max(0, LayerMask.NameToLayer(layer.GetString()));
        if (json.TryGetProperty("position", out JsonElement pos)) go.transform.localPosition = (Vector3)ReadValue(typeof(Vector3), pos);
        if (json.TryGetProperty("components", out JsonElement components))
            foreach (JsonElement c in components.EnumerateArray())
            {
                Component comp = go.AddComponentInternal(FindType(c.GetProperty("type").GetString()));
                if (c.TryGetProperty("fields", out JsonElement f)) pending.Add((comp, f, root));
            }
        if (json.TryGetProperty("children", out JsonElement children))
            foreach (JsonElement c in children.EnumerateArray())
            {
                var child = new GameObject(c.GetProperty("name").GetString(), false);
                child.transform.SetParent(go.transform, false);
                Build(child, c, root, pending);
            }
    }

    private static Type FindType(string name)
    {
        if (s_types.TryGetValue(name, out Type cached)) return cached;
        Type found = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType(name, false) ?? a.GetType("UnityEngine." + name, false) ?? a.GetType("UnityEngine.Audio." + name, false))
            .FirstOrDefault(t => t != null) ?? throw new InvalidOperationException("Unknown type in bundle: " + name);
        return s_types[name] = found;
    }

    private void SetMember(object target, string member, JsonElement value, GameObject root)
    {
        Type type = target.GetType();
        FieldInfo field = type.GetField(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null) { field.SetValue(target, Read(field.FieldType, value, root)); return; }
        PropertyInfo prop = type.GetProperty(member, BindingFlags.Instance | BindingFlags.Public)
            ?? throw new InvalidOperationException($"{type.Name} has no member {member}");
        prop.SetValue(target, Read(prop.PropertyType, value, root));
    }

    private object Read(Type type, JsonElement value, GameObject root)
    {
        if (value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind == JsonValueKind.Object && (value.TryGetProperty("ref", out _) || value.TryGetProperty("child", out _)))
            return Resolve(type, value, root);
        if (value.ValueKind == JsonValueKind.Array && (type.IsArray || typeof(IList).IsAssignableFrom(type)) && type != typeof(string))
        {
            Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
            var items = value.EnumerateArray().Select(v => Read(element, v, root)).ToList();
            if (type.IsArray)
            {
                Array array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            var list = (IList)Activator.CreateInstance(type);
            foreach (object item in items) list.Add(item);
            return list;
        }
        if (value.ValueKind == JsonValueKind.Object)
        {
            object plain = Activator.CreateInstance(type, true);
            foreach (JsonProperty p in value.EnumerateObject()) SetMember(plain, p.Name, p.Value, root);
            return plain;
        }
        return ReadValue(type, value);
    }

    private static object ReadValue(Type type, JsonElement value)
    {
        if (type == typeof(Vector3)) { float[] v = Floats(value); return new Vector3(v[0], v[1], v[2]); }
        if (type == typeof(Quaternion)) { float[] v = Floats(value); return Quaternion.Euler(v[0], v[1], v[2]); }
        if (type == typeof(Color)) { float[] v = Floats(value); return new Color(v[0], v[1], v[2], v.Length > 3 ? v[3] : 1f); }
        if (type.IsEnum) return Enum.Parse(type, value.GetString());
        if (type == typeof(string)) return value.GetString();
        if (type == typeof(bool)) return value.GetBoolean();
        return Convert.ChangeType(value.GetDouble(), type, CultureInfo.InvariantCulture);
    }

    private static float[] Floats(JsonElement value) => value.EnumerateArray().Select(e => e.GetSingle()).ToArray();

    private object Resolve(Type type, JsonElement value, GameObject root)
    {
        string componentType = value.TryGetProperty("type", out JsonElement t) ? t.GetString() : null;
        GameObject go;
        if (value.TryGetProperty("child", out JsonElement child))
        {
            string childName = child.GetString();
            go = childName == "" ? root : FindChild(root.transform, childName)?.gameObject;
            if (go == null) throw new InvalidOperationException($"{root.name} has no child {childName}");
        }
        else
        {
            string refName = value.GetProperty("ref").GetString();
            Object asset = m_assets.FirstOrDefault(a => a.name == refName && (type.IsInstanceOfType(a) || a is GameObject))
                ?? LoadedAssets.LastOrDefault(a => a.name == refName && (type.IsInstanceOfType(a) || a is GameObject));
            if (asset == null) throw new InvalidOperationException("Unknown asset referenced: " + refName);
            if (asset is not GameObject refGo) return asset;
            go = refGo;
        }
        if (componentType == null) return typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : go;
        return go.GetComponent(FindType(componentType));
    }

    private static Transform FindChild(Transform parent, string childName)
    {
        foreach (Transform c in parent.m_children)
        {
            if (c.name == childName) return c;
            Transform deeper = FindChild(c, childName);
            if (deeper != null) return deeper;
        }
        return null;
    }

    public T LoadAsset<T>(string assetName) where T : Object =>
        m_assets.Where(a => a.name == assetName).Select(a => AsType<T>(a)).FirstOrDefault(a => a != null);

    public T[] LoadAllAssets<T>() where T : Object => m_assets.Select(AsType<T>).Where(a => a != null).ToArray();

    private static T AsType<T>(Object asset) where T : Object =>
        asset as T ?? (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent<T>() : null);
}
