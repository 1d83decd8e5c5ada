// Stand-in for the BepInEx mod loader (BepInEx): plug-in base class and attributes of a plain loader, not the real one.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx;

/// <summary>Names a plug-in: its unique GUID, display name and version.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

/// <summary>Says that a plug-in needs another plug-in (by GUID) loaded before it.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public class BepInDependency : Attribute
{
    public BepInDependency(string DependencyGUID)
    {
        this.DependencyGUID = DependencyGUID;
    }

    public string DependencyGUID { get; }
}

/// <summary>What the loader knows about one loaded plug-in.</summary>
public class PluginInfo
{
    internal PluginInfo(BepInPlugin metadata)
    {
        Metadata = metadata;
    }

    public BepInPlugin Metadata { get; }
    public BaseUnityPlugin Instance { get; internal set; }
}

/// <summary>
/// Base of every plug-in. Its settings file, BepInEx/config/&lt;GUID&gt;.cfg, is opened (and
/// written if missing) when the component is created, before Awake runs.
/// </summary>
public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false);
        if (metadata == null)
        {
            throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no [BepInPlugin] attribute.");
        }
        if (Paths.ConfigPath == null)
        {
            throw new InvalidOperationException("Paths.ConfigPath is not set: the loader (Paths.SetRoot) sets it before plug-ins are created.");
        }
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
    }

    public ConfigFile Config { get; }
}
