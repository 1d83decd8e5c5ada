// Stand-in for the BepInEx mod loader (BepInEx.Paths): folder locations of a plain loader, not the real one.
using System.IO;

namespace BepInEx;

/// <summary>Folders the loader works in; set once the game's root folder is known.</summary>
public static class Paths
{
    /// <summary>&lt;game root&gt;/BepInEx</summary>
    public static string BepInExRootPath { get; private set; }

    /// <summary>&lt;game root&gt;/BepInEx/config, where plug-in settings files live.</summary>
    public static string ConfigPath { get; private set; }

    public static void SetRoot(string gameRoot)
    {
        BepInExRootPath = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        Directory.CreateDirectory(ConfigPath);
    }
}
