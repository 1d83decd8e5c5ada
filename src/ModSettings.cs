using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CyvaNix.ModSettings;

/// <summary>
/// Reloads a ConfigFile when its file changes on disk. The file's last-write time and length are
/// polled every intervalMs of game time from ModSettings' per-frame tick, so the reload and
/// OnConfigFileReloaded run on the main thread. The file is only read, never written back.
/// </summary>
public class ConfigFileWatcher
{
    internal static readonly List<ConfigFileWatcher> Watchers = new();

    private readonly ConfigFile _configFile;
    private readonly float _interval;
    private float _nextCheck = float.NegativeInfinity;
    private (DateTime, long)? _lastSeen;

    public ConfigFileWatcher(ConfigFile configFile, long intervalMs)
    {
        _configFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
        _interval = Math.Max(0L, intervalMs) / 1000f;
        Watchers.Add(this);
    }

    public event Action OnConfigFileReloaded;

    internal void Tick(float now)
    {
        if (now < _nextCheck) { return; }
        _nextCheck = now + _interval;

        (DateTime, long) stamp = Stamp();
        // The first check only takes the stamp, so writes made during start-up are not reloaded.
        if (_lastSeen == null || _lastSeen.Value == stamp || stamp.Item2 < 0)
        {
            _lastSeen = stamp;
            return;
        }
        _lastSeen = stamp;
        try
        {
            _configFile.Reload();
        }
        catch (IOException)
        {
            // Still being written by another program: forget the stamp so the next check retries.
            _lastSeen = (DateTime.MinValue, -1L);
            return;
        }
        OnConfigFileReloaded?.Invoke();
    }

    // A missing file has length -1; it is not reloaded until it is back.
    private (DateTime, long) Stamp()
    {
        var file = new FileInfo(_configFile.ConfigFilePath);
        return file.Exists ? (file.LastWriteTimeUtc, file.Length) : (DateTime.MinValue, -1L);
    }
}

/// <summary>The helper's start: hooks the watchers' per-frame tick onto the plug-in.</summary>
public static class ModSettings
{
    private static ModSettingsTicker _ticker;

    public static void Init(BaseUnityPlugin plugin)
    {
        if (_ticker == null)
        {
            _ticker = plugin.gameObject.AddComponent<ModSettingsTicker>();
        }
    }
}

internal class ModSettingsTicker : MonoBehaviour
{
    private void Update()
    {
        // By index: a reload handler may create another watcher.
        for (int i = 0; i < ConfigFileWatcher.Watchers.Count; i++)
        {
            ConfigFileWatcher.Watchers[i].Tick(Time.time);
        }
    }
}
