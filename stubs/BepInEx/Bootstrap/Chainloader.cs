// Stand-in for the BepInEx mod loader (BepInEx.Bootstrap): a plain loader's start-up, not the real one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap;

/// <summary>Starts the loader and creates the plug-ins, each as a component on one manager object.</summary>
public static class Chainloader
{
    /// <summary>Loaded plug-ins by GUID.</summary>
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    /// <summary>The scene object "BepInEx_Manager" that carries every plug-in component.</summary>
    public static GameObject ManagerObject { get; private set; }

    /// <summary>
    /// Sets the loader's folders under <paramref name="gameRoot"/>, creates the manager object (once),
    /// then loads the plug-in types in the order given, so dependencies must come first. A plug-in
    /// whose dependencies are not loaded is skipped with an error line.
    /// </summary>
    public static void Load(string gameRoot, params Type[] pluginTypes)
    {
        Paths.SetRoot(gameRoot);
        if (ManagerObject == null)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
        }

        foreach (Type type in pluginTypes ?? Array.Empty<Type>())
        {
            LoadPlugin(type);
        }
    }

    private static void LoadPlugin(Type type)
    {
        BepInPlugin metadata = type?.GetCustomAttribute<BepInPlugin>(false);
        if (metadata == null)
        {
            LoaderLog.Error("Skipping type " + type?.FullName + ": it has no [BepInPlugin] attribute.");
            return;
        }

        string label = "[" + metadata.Name + " " + metadata.Version + "]";
        if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract)
        {
            LoaderLog.Error("Skipping " + label + ": " + type.FullName + " is not a concrete BaseUnityPlugin.");
            return;
        }
        if (string.IsNullOrEmpty(metadata.GUID) || PluginInfos.ContainsKey(metadata.GUID))
        {
            LoaderLog.Error("Skipping " + label + ": its GUID \"" + metadata.GUID + "\" is empty or already loaded.");
            return;
        }

        string[] missing = type.GetCustomAttributes<BepInDependency>(false)
            .Select(d => d.DependencyGUID)
            .Where(guid => !PluginInfos.ContainsKey(guid))
            .ToArray();
        if (missing.Length > 0)
        {
            LoaderLog.Error("Could not load " + label + " because it has missing dependencies: " + string.Join(", ", missing));
            return;
        }

        var info = new PluginInfo(metadata);
        PluginInfos[metadata.GUID] = info;
        try
        {
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
        }
        catch (Exception e)
        {
            PluginInfos.Remove(metadata.GUID);
            LoaderLog.Error("Error loading " + label + ": " + e);
        }
    }
}
