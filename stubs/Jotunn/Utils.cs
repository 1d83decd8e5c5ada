// Small working replacement for the Jotunn modding library: utils (AssetUtils, NetworkCompatibility attribute and its enums).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Jotunn.Utils;

public static class AssetUtils
{
    /// <summary>
    /// Loads the asset bundle embedded in <paramref name="resourceAssembly"/> as the manifest resource
    /// named <paramref name="bundleName"/> (or ending with it). Missing or unreadable: logs an error, returns null.
    /// </summary>
    public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
    {
        if (string.IsNullOrEmpty(bundleName) || resourceAssembly == null)
        {
            Logger.LogError("LoadAssetBundleFromResources needs a bundle name and an assembly.");
            return null;
        }
        string[] names = resourceAssembly.GetManifestResourceNames();
        string resource = names.FirstOrDefault(n => n == bundleName) ?? names.FirstOrDefault(n => n.EndsWith(bundleName, StringComparison.Ordinal));
        if (resource == null)
        {
            Logger.LogError("No embedded resource " + bundleName + " in " + resourceAssembly.GetName().Name);
            return null;
        }
        try
        {
            using Stream stream = resourceAssembly.GetManifestResourceStream(resource);
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            return AssetBundle.LoadFromMemory(bytes.ToArray());
        }
        catch (Exception e)
        {
            Logger.LogError("Could not load asset bundle " + resource + ": " + e.Message);
            return null;
        }
    }
}

/// <summary>Who must have the mod installed in a multiplayer game.</summary>
public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

/// <summary>Which part of the version numbers must match between client and server.</summary>
public enum VersionStrictness { None, Major, Minor, Patch }

/// <summary>Declares a plug-in's multiplayer compatibility (read by the server's version check).</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class NetworkCompatibilityAttribute : Attribute
{
    public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness)
    {
        Level = level;
        Strictness = strictness;
    }

    public CompatibilityLevel Level { get; }
    public VersionStrictness Strictness { get; }
}
