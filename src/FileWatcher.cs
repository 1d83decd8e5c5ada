using System;
using System.Collections.Generic;
using System.IO;

namespace FenneFen;

/// <summary>
/// Generic file watcher helper
/// </summary>
internal class FileWatcher
{
    //Can't use FileSystemWatcher for single files. So we attach to directory and define filter
    private static readonly List<FileSystemWatcher> Watchers = new();

    /// <summary>
    /// FileSystemWatcher takes a directory plus a name pattern, so the path is split into those two
    /// parts. Each call adds a watcher that is kept alive in Watchers and never removed.
    /// </summary>
    public static void WatchFileChanges(string path, Action onChanged, bool includeSubdirectories = false)
    {
        FileSystemWatcher watcher = new FileSystemWatcher();

        string fileFilter = Path.GetFileName(path);
        string directory = Path.GetDirectoryName(path);

        watcher.Path = directory;
        watcher.Filter = fileFilter;

        watcher.IncludeSubdirectories = includeSubdirectories;

        // Create, delete and rename all trigger a reload, as well as writes. One save can raise
        // several events.
        watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
        watcher.Changed += (_, _) => RaiseChanged(onChanged);
        watcher.Deleted += (_, _) => RaiseChanged(onChanged);
        watcher.Created += (_, _) => RaiseChanged(onChanged);
        watcher.Renamed += (_, _) => RaiseChanged(onChanged);

        watcher.EnableRaisingEvents = true;

        Watchers.Add(watcher);
    }

    /// <summary>
    /// Checks that path exists before watching "*.*" under it. A failure is only logged.
    /// </summary>
    public static void WatchTranslationChanges(string path, Action onChanged)
    {
        if (Directory.Exists(path))
        {
            try
            {
                WatchFileChanges(Path.Combine(path, "*.*"), onChanged, true);
            }
            catch
            {
                Jotunn.Logger.LogError("There was an issue loading Translation files!");
            }
        }
    }

    private static void RaiseChanged(Action onChanged)
    {
        // Events arrive on a threadpool thread. Exceptions are logged here so they do not escape
        // the watcher thread.
        try { onChanged?.Invoke(); }
        catch (Exception ex) { Jotunn.Logger.LogWarning($"[FenneFen] Failed to reload changed file: {ex.Message}"); }
    }
}
