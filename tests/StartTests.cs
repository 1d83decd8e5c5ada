using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using FenneFen.Producers;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FenneFen.Tests;

public class StartTests
{
    [Fact]
    public void StartWritesEverySettingAtItsDefault()
    {
        Host.LoadPlugins();
        string cfg = File.ReadAllText(Host.ConfigPath);

        foreach (string section in new[] { "General Settings", "Compost Bin", "Beehive", "Birdhouse", "Fish Trap", "Large Fish Trap",
                     "Ocean Fish Trap", "HD Smelter", "HD Charcoal Kiln" })
            Assert.Contains("[" + section + "]", cfg);
        Assert.Contains("Seconds Per Cycle = 300", cfg);
        Assert.Contains("Enable Plugin = true", cfg);
        foreach (CompostBin.BaitDefinition bait in CompostBin.Baits)
            Assert.Contains(bait.ConfigLabel + " Consumable = " + bait.DefaultConsumable, cfg);
        foreach (var entry in Host.Plugin.Config.Keys)
            Assert.Contains(entry.Key + " = ", cfg);
    }

    [Fact]
    public void DisabledPluginCreatesNoFoldersAndNoPatches()
    {
        Host.LoadPlugins();
        FenneFenMod plugin = Host.Plugin;
        string original = File.ReadAllText(Host.ConfigPath);
        int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(FenneFenMod.PluginGUID));
        Directory.Delete(FenneFenMod._basePath, true);
        File.WriteAllText(Host.ConfigPath, original.Replace("Enable Plugin = true", "Enable Plugin = false"));
        try
        {
            // A second start of the plug-in, as the loader adds it, reading the file that turns it off.
            new GameObject("loader").AddComponent<FenneFenMod>();

            Assert.False(MainConfig.modEnabled.Value);
            Assert.False(Directory.Exists(FenneFenMod.TranslationFilePath));
            Assert.Equal(patched, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(FenneFenMod.PluginGUID)));
        }
        finally
        {
            File.WriteAllText(Host.ConfigPath, original);
            plugin.Config.Reload();
            MainConfig.InitConfigs(plugin.Config);
            FenneFenMod.ConfigFile = plugin.Config;
            FenneFenMod.plugininstance = plugin;
            FenneFenMod.CheckForFolders();
        }
    }
}
