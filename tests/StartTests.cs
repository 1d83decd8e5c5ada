/*
 * Checks the plug-in's start-up in a loaded host: the config file it writes, a second start that
 * the file turns off, a start that meets a broken translation file, the translations, asset bundle
 * and Harmony patches it installs, the pieces it registers, and how piece loading goes on past a
 * piece with no asset. Most tests begin with Host.StartGame or Host.LoadPlugins and read shared
 * statics such as FenneFenMod.cwadditions, MainConfig entries and Harmony's patch registry. Tests
 * that change those statics put them back in finally blocks. One test builds a second copy of the
 * plug-in in an AssemblyLoadContext of its own, so its statics stay apart from the shared ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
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

        // Each section the plug-in binds must appear in the file as a bracketed header.
        foreach (string section in new[] { "General Settings", "Compost Bin", "Beehive", "Birdhouse", "Fish Trap", "Large Fish Trap",
                     "Ocean Fish Trap", "HD Smelter", "HD Charcoal Kiln" })
            Assert.Contains("[" + section + "]", cfg);
        Assert.Contains("Seconds Per Cycle = 300", cfg);
        Assert.Contains("Enable Plugin = true", cfg);
        // The label and default for each bait come from CompostBin.Baits, so a new bait is checked
        // here without changing the test.
        foreach (CompostBin.BaitDefinition bait in CompostBin.Baits)
            Assert.Contains(bait.ConfigLabel + " Consumable = " + bait.DefaultConsumable, cfg);
        // Every bound entry stands in its section, its value the default written above it.
        var written = new System.Collections.Generic.Dictionary<string, (string value, string def)>();
        // Reads the file line by line. A header sets the current section. A "# Default value: "
        // line keeps its text after those 17 characters as the default. Any other "key = value"
        // line is stored under section/key with the last default seen. For example, a section S
        // with "# Default value: 300" and then "Seconds Per Cycle = 300" stores "S/Seconds Per
        // Cycle" as ("300", "300").
        string current = "", def = null;
        foreach (string line in cfg.Split('\n'))
        {
            if (line.StartsWith("[")) current = line.Trim('[', ']');
            else if (line.StartsWith("# Default value: ")) def = line.Substring(17);
            else if (!line.StartsWith("#") && line.Contains(" = ")) written[current + "/" + line.Split(" = ")[0]] = (line.Split(" = ")[1], def);
        }
        // Each bound definition must have been written and must hold its default. The key is the
        // assertion message, so a failure names the entry.
        foreach (var definition in Host.Plugin.Config.Keys)
        {
            Assert.True(written.TryGetValue(definition.Section + "/" + definition.Key, out var entry), definition.Key);
            Assert.Equal(entry.def, entry.value);
        }
        // Equal counts also rule out entries written to the file that no binding owns.
        Assert.Equal(Host.Plugin.Config.Keys.Count(), written.Count);
    }

    [Fact]
    public void DisabledPluginCreatesNoFoldersNoPatchesAndAnswersNoKey()
    {
        Host.StartGame();
        FenneFenMod plugin = Host.Plugin;
        string original = File.ReadAllText(Host.ConfigPath);
        // Counts the methods patched under the plug-in's GUID before the second start, so any
        // patch that start adds would change the count.
        int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(FenneFenMod.PluginGUID));
        // Moved aside and back, not deleted, so the running plug-in's folder watcher keeps its folder.
        string aside = FenneFenMod._basePath + "-aside";
        // The folder is moved only if it exists, and the finally block moves it back only in that
        // case.
        bool existed = Directory.Exists(FenneFenMod._basePath);
        if (existed) Directory.Move(FenneFenMod._basePath, aside);
        // Turns the plug-in off in the file that the second instance reads when it starts.
        File.WriteAllText(Host.ConfigPath, original.Replace("Enable Plugin = true", "Enable Plugin = false"));
        try
        {
            // A second start of the plug-in, as the loader adds it, reading the file that turns it off.
            new GameObject("loader").AddComponent<FenneFenMod>();
            // Holds PageUp for exactly one frame, which is the portal names key checked below.
            Input.SetKey(KeyCode.PageUp, true);
            EngineLoop.Frame();
            Input.SetKey(KeyCode.PageUp, false);

            // The second instance rebinds the shared entry from the edited file, so it reads false
            // here.
            Assert.False(MainConfig.modEnabled.Value);
            // The base path was moved aside, so a translation folder here could only come from the
            // second start.
            Assert.False(Directory.Exists(FenneFenMod.TranslationFilePath));
            Assert.Equal(patched, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(FenneFenMod.PluginGUID)));
            // Only the running plug-in answers the portal names key.
            Assert.Equal(new[] { "Portal names hidden" }, MessageHud.instance.m_shownMessages);
        }
        finally
        {
            // Undoes everything the second start and the key press changed. It shows the portal
            // labels again, writes the file back, reloads it and rebinds MainConfig to the first
            // instance's ConfigFile, then points the statics at that instance. Reload must come
            // before InitConfigs so the entries bind to the restored values.
            PortalNameLabel.HotkeyVisible = true;
            File.WriteAllText(Host.ConfigPath, original);
            plugin.Config.Reload();
            MainConfig.InitConfigs(plugin.Config);
            FenneFenMod.ConfigFile = plugin.Config;
            FenneFenMod.plugininstance = plugin;
            if (existed) Directory.Move(aside, FenneFenMod._basePath);
        }
    }

    /// <summary>A second copy of the plug-in and its host, with statics of its own, for a start in a folder of its own.</summary>
    private sealed class FreshHost : AssemblyLoadContext
    {
        /// <summary>
        /// Only these five assemblies are loaded anew from the test output folder. Returning null
        /// for any other name hands it to the default context, so framework types stay a single
        /// copy.
        /// </summary>
        protected override Assembly Load(AssemblyName name) => name.Name is "FenneFen" or "UnityEngine" or "Game" or "BepInEx" or "Jotunn"
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    [Fact]
    public void MalformedTranslationFileAtStartDoesNotStopTheStart()
    {
        string root = Path.Combine(Host.Root, "fresh-start");
        // Under the given root, the start reads translations from
        // BepInEx/config/FenneFen/Translations. The German folder gets a JSON file that is cut off
        // mid-object.
        string folder = Path.Combine(root, "BepInEx", "config", "FenneFen", "Translations", "German");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "broken.json"), "{ \"text_compostbin_working\": ");
        var host = new FreshHost();
        // Resolves a type through the fresh context, so each call sees that copy's statics and not
        // the test's.
        Type Of(string assembly, string type) => host.LoadFromAssemblyName(new AssemblyName(assembly)).GetType(type);
        Type mod = Of("FenneFen", "FenneFen.FenneFenMod");
        // Runs the fresh copy's Chainloader over the new root with Jotunn first and then the
        // plug-in, in the order given.
        Of("BepInEx", "BepInEx.Bootstrap.Chainloader").GetMethod("Load").Invoke(null, new object[] { root, new[] { Of("Jotunn", "Jotunn.Main"), mod } });

        // Its last step ran (the bundle's types are found in the first copy, so the bundle is not checked).
        Assert.True((bool)Of("Game", "Game").GetField("isModded").GetValue(null));
    }

    [Fact]
    public void StartLoadsTranslationsBundleAndEveryPatch()
    {
        Host.StartGame();

        Assert.True(Directory.Exists(FenneFenMod.TranslationFilePath));
        // The token resolves to English text, which shows the translations reached the game's
        // Localization.
        Assert.Equal("Compost Bin", Localization.instance.Localize("$piece_mm_prirario_compost_bin"));
        Assert.NotNull(FenneFenMod.cwadditions);
        Assert.True(Game.isModded);
        // Collects the HarmonyPatch attribute from each non-public nested type of GamePatches.
        // Adding or removing a patch class means changing the expected 29.
        var patches = typeof(GamePatches).GetNestedTypes(BindingFlags.NonPublic)
            .Select(t => t.GetCustomAttribute<HarmonyPatch>()).Where(a => a != null).ToList();
        Assert.Equal(29, patches.Count);
        foreach (HarmonyPatch patch in patches)
        {
            // Each target is resolved by declaring type and method name, and the plug-in's GUID
            // must be among its owners.
            MethodBase original = AccessTools.Method(patch.info.declaringType, patch.info.methodName);
            Assert.Contains(FenneFenMod.PluginGUID, Harmony.GetPatchInfo(original).Owners);
        }
    }

    [Fact]
    public void PiecesRegisterWithTheirRecipesAndConversions()
    {
        Host.StartGame();

        // The plug-in's pieces are picked out of the hammer's piece table by their FenneFen
        // category.
        var pieces = ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>().m_pieces
            .Select(p => p.GetComponent<Piece>()).Where(p => p.m_category == "FenneFen").ToList();
        Assert.Equal(16, pieces.Count);
        Piece bin = pieces.Single(p => p.name == "mm_prirario_compost_bin");
        Assert.Equal(new[] { "4 RoundLog", "1 Wood" }, bin.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));
        Assert.Equal("piece_workbench", bin.m_craftingStation.name);
        Assert.Null(pieces.Single(p => p.name == "mm_prirario_cookingstation").m_craftingStation);
        Assert.NotNull(ObjectDB.instance.GetItemPrefab("SerpentBait"));
        Assert.Contains("mm_prirario_portal".GetStableHashCode(), Game.instance.PortalPrefabHash);

        // Lists a Smelter's conversions as "from>to", sorted, so an HD station and its game
        // counterpart compare equal whatever their order. A null source gives ">to".
        string Conversions(string prefab) => string.Join(",", ZNetScene.instance.GetPrefab(prefab).GetComponent<Smelter>().m_conversion
            .Select(c => c.m_from?.name + ">" + c.m_to.name).OrderBy(c => c));
        Assert.Equal(Conversions("smelter"), Conversions("mm_prirario_smelter_new"));
        Assert.Equal(Conversions("charcoal_kiln"), Conversions("mm_prirario_kiln"));
        Assert.Equal(Conversions("windmill"), Conversions("mm_prirario_windmill"));
        Assert.Equal(Conversions("piece_FrostKiln"), Conversions("mm_prirario_frost_kiln"));
        // The frost kiln burns Ice as its fuel.
        Assert.Equal("Ice", ZNetScene.instance.GetPrefab("mm_prirario_frost_kiln").GetComponent<Smelter>().m_fuelItem.name);

        var fermenter = ZNetScene.instance.GetPrefab("mm_prirario_fermenter").GetComponent<Fermenter>();
        var vanillaFermenter = ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>();
        Assert.Equal(vanillaFermenter.m_conversion.Select(c => c.m_to.name + "x" + c.m_producedItems),
            fermenter.m_conversion.Select(c => c.m_to.name + "x" + c.m_producedItems));
        var cooking = ZNetScene.instance.GetPrefab("mm_prirario_cookingstation").GetComponent<CookingStation>();
        var vanillaCooking = ZNetScene.instance.GetPrefab("piece_cookingstation").GetComponent<CookingStation>();
        // The plug-in's cooking station should hold the game's cook times scaled by the setting.
        // For example, a 25 s time with a multiplier of 0.5 must read 12.5.
        float multiplier = MainConfig.cookingStationCookTimeMultiplier.Value;
        Assert.Equal(vanillaCooking.m_conversion.Select(c => c.m_from.name + ":" + c.m_cookTime * multiplier),
            cooking.m_conversion.Select(c => c.m_from.name + ":" + c.m_cookTime));
    }

    [Fact]
    public void PieceWithMissingAssetLogsItsErrorAndTheOthersGoOn()
    {
        Host.StartGame();
        AssetBundle original = FenneFenMod.cwadditions;
        // A bundle that holds only the stone wall, so every other piece fails to find its asset.
        FenneFenMod.cwadditions = AssetBundle.LoadFromMemory(Encoding.UTF8.GetBytes(
            "{\"prefabs\":[{\"name\":\"mm_prirario_stone_wall\",\"components\":[{\"type\":\"Piece\"},{\"type\":\"WearNTear\"}]}]}"));
        // Keeps the log length, so only lines written by this LoadPieces call are counted.
        int logged = Jotunn.Logger.Lines.Count;
        try
        {
            AddPrefabs.LoadPieces();
        }
        finally
        {
            // The real bundle is put back even if LoadPieces throws, because later tests share it.
            FenneFenMod.cwadditions = original;
        }

        var lines = Jotunn.Logger.Lines.Skip(logged).ToList();
        Assert.Contains(lines, l => l.Contains("Exception caught while adding AddBeeHive"));
        // Fifteen of the sixteen pieces fail. Each failure is caught and logged for its own piece
        // rather than ending the loop.
        Assert.Equal(15, lines.Count(l => l.Contains("Exception caught while adding")));
        // The last piece, whose asset is there, still reaches the piece manager.
        Assert.Contains(lines, l => l.Contains("mm_prirario_stone_wall was already added"));
    }
}
