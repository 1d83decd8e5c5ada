// Test helper: the host's part, as example/ plays it. The plug-in is loaded once per test process
// (its settings and Harmony's patches are process-wide); each test gets a new world.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using FenneFen;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenneFen.Tests;

internal static class Host
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "fennefen-tests-" + Environment.ProcessId);
    public static string ConfigPath => Path.Combine(BepInEx.Paths.ConfigPath, FenneFenMod.PluginGUID + ".cfg");

    public static FenneFenMod Plugin => (FenneFenMod)Chainloader.PluginInfos[FenneFenMod.PluginGUID].Instance;

    public static void LoadPlugins()
    {
        if (!Chainloader.PluginInfos.ContainsKey(FenneFenMod.PluginGUID))
            Chainloader.Load(Root, typeof(Jotunn.Main), typeof(FenneFenMod));
    }

    /// <summary>Loads the plug-ins (once) and starts a new world.</summary>
    public static void StartGame()
    {
        LoadPlugins();
        GameWorld.Stop();
        GameWorld.Start();
    }

    /// <summary>
    /// Sets a setting for the rest of a test; disposing puts the old value back. The file is saved
    /// each time, so the settings file watcher never reads an older value back over it.
    /// </summary>
    public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        entry.Value = value;
        entry.ConfigFile.Save();
        return new Restore(() => { entry.Value = old; entry.ConfigFile.Save(); });
    }

    /// <summary>Places a registered piece in the world, as the build does, and lets it start.</summary>
    public static GameObject Place(string prefabName, Vector3 position)
    {
        GameObject placed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), position, Quaternion.identity);
        EngineLoop.Frame();
        return placed;
    }

    private sealed class Restore : IDisposable
    {
        private Action m_undo;
        public Restore(Action undo) { m_undo = undo; }
        public void Dispose() { m_undo?.Invoke(); m_undo = null; }
    }
}
