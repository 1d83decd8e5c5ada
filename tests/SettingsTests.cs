/*
 * Checks how the plug-in picks up its settings file and translation files while the game runs.
 * Tests edit the settings text by section and key with With, read values back with ValueIn, step
 * frames, then check both the config entries and the prefabs they drive. Any test that touches the
 * file keeps its original text and restores it, and the entries it changed, in a finally block, so
 * later tests start from the usual values. The translation test relies on a German strings.json
 * written when the test assembly loads. It steps frames in real time so that file events arrive as
 * they would in play.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace FenneFen.Tests;

public class SettingsTests
{
    /// <summary>
    /// This holds a single German translation for the compost bin's status word.
    /// </summary>
    private const string German = "{\"text_compostbin_working\": \"Köder wird hergestellt\"}";
    private static string GermanFolder => Path.Combine(FenneFenMod.TranslationFilePath, "German");
    private static string GermanFile => Path.Combine(GermanFolder, "strings.json");

    // The player's translation file is there before the game starts, as in the example's world.
    [ModuleInitializer]
    internal static void PutGermanFileBeforeStart()
    {
        string folder = Path.Combine(Host.Root, "BepInEx", "config", "FenneFen", "Translations", "German");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "strings.json"), German);
    }

    private static string With(string cfg, string section, string key, string value)
    {
        // The search finds the section header first, then the first "\nkey = " after it. at points
        // to the start of that key's line. Both the section and the key must exist.
        int at = cfg.IndexOf("\n" + key + " = ", cfg.IndexOf("[" + section + "]\n", StringComparison.Ordinal), StringComparison.Ordinal) + 1;
        // Only the rest of that line is replaced. For example, "[A]\nk = 1\n" with value 2 becomes
        // "[A]\nk = 2\n".
        return cfg[..at] + key + " = " + value + cfg[cfg.IndexOf('\n', at)..];
    }

    private static string ValueIn(string cfg, string section, string key)
    {
        // Adding key.Length + 4 skips the leading newline, the key and " = " (1 + length + 3), so
        // the slice runs from the value to the end of its line.
        int at = cfg.IndexOf("\n" + key + " = ", cfg.IndexOf("[" + section + "]\n", StringComparison.Ordinal), StringComparison.Ordinal) + key.Length + 4;
        return cfg[at..cfg.IndexOf('\n', at)];
    }

    private static int WispColumns => ZNetScene.instance.GetPrefab("mm_prirario_wisplure").GetComponent<Container>().m_width;
    private static int SmelterMaxOre => ZNetScene.instance.GetPrefab("mm_prirario_smelter_new").GetComponent<Smelter>().m_maxOre;

    /// <summary>Runs frames in real time (the file-system events need it) until done, or 5 s.</summary>
    private static bool FramesUntil(Func<bool> done, float seconds = 5f)
    {
        // The condition is checked before each frame. A condition that never holds runs seconds /
        // 0.05 frames, about 1.5 s of real time at 0.3 s.
        for (int i = 0; i < seconds / 0.05f; i++)
        {
            if (done()) return true;
            // Each 50 ms sleep keeps wall-clock time in step with the 0.05 s frame.
            Thread.Sleep(50);
            EngineLoop.Frame(0.05f);
        }
        return done();
    }

    private static string Word(string token) => Localization.instance.Localize(token);

    [Fact]
    public void SettingsFileEditedWhileRunningIsReadBackWithoutWritingIt()
    {
        Host.StartGame();
        EngineLoop.Run(1.2f); // the watcher has seen the file as it is
        string original = File.ReadAllText(Host.ConfigPath);
        // Two values are changed and a note is added at the end. If the plug-in saved the file, it
        // would come out different from edited.
        string edited = With(With(original, "Wisp Fountain", "Container Columns", "3"), "HD Smelter", "Max Ore", "15") + "# the player's note\n";
        try
        {
            File.WriteAllText(Host.ConfigPath, edited);
            // These 1.1 s give the watcher time to read the edit.
            EngineLoop.Run(1.1f);

            Assert.Equal(3, MainConfig.wisplureContainerColumns.Value);
            Assert.Equal(3, WispColumns);
            Assert.Equal(15, SmelterMaxOre);
            Assert.Equal(edited, File.ReadAllText(Host.ConfigPath));
        }
        finally
        {
            File.WriteAllText(Host.ConfigPath, original);
            // The entries are set back to the values the other tests expect: 5 columns and 10 ore.
            MainConfig.wisplureContainerColumns.Value = 5;
            MainConfig.smelterMaxOre.Value = 10;
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SettingsFileMissingOrBusyIsReadOnceItIsBack(bool missing)
    {
        Host.StartGame();
        EngineLoop.Run(1.2f);
        string original = File.ReadAllText(Host.ConfigPath);
        string edited = With(original, "Wisp Fountain", "Container Columns", "3");
        try
        {
            FileStream busy = null;
            if (missing) File.Delete(Host.ConfigPath);
            else
            {
                File.WriteAllText(Host.ConfigPath, edited);
                // FileShare.None locks the file, so the plug-in cannot read it while the frames
                // run.
                busy = new FileStream(Host.ConfigPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            // A using block accepts the null stream of the missing case. Disposing releases the
            // lock when the block ends.
            using (busy) EngineLoop.Run(2.1f);

            // While the file is missing or locked, the old values stay and no exception reaches
            // the frame loop.
            Assert.Equal(5, WispColumns);
            Assert.Empty(EngineLoop.Exceptions);

            if (missing) File.WriteAllText(Host.ConfigPath, edited);
            EngineLoop.Run(1.1f);
            Assert.Equal(3, WispColumns);
        }
        finally
        {
            File.WriteAllText(Host.ConfigPath, original);
            MainConfig.wisplureContainerColumns.Value = 5;
        }
    }

    [Fact]
    public void ServerValuesSetSyncedSettingsKeepLocalOnesAndAreSaved()
    {
        Host.StartGame();
        string original = File.ReadAllText(Host.ConfigPath);
        using (Host.Set(MainConfig.smelterMaxOre, 10))
        using (Host.Set(MainConfig.fishtrapShowPins, false))
        {
            try
            {
                // The server sends a new value for one synced entry (Max Ore) and one local entry
                // (the fish trap pins).
                SynchronizationManager.Instance.ApplyServerConfiguration(FenneFenMod.ConfigFile, new Dictionary<(string, string), string>
                {
                    [("HD Smelter", "Max Ore")] = "15",
                    [("General Settings", "Show Fish Trap Map Pins")] = "true",
                });

                Assert.Equal(15, SmelterMaxOre);
                // The local setting keeps its own false value, and the saved file shows the same
                // split.
                Assert.False(MainConfig.fishtrapShowPins.Value);
                string saved = File.ReadAllText(Host.ConfigPath);
                Assert.Equal("15", ValueIn(saved, "HD Smelter", "Max Ore"));
                Assert.Equal("false", ValueIn(saved, "General Settings", "Show Fish Trap Map Pins"));
            }
            finally
            {
                File.WriteAllText(Host.ConfigPath, original);
            }
        }
    }

    [Fact]
    public void SettingsWindowChangesAreSavedWhenItCloses()
    {
        Host.StartGame();
        string original = File.ReadAllText(Host.ConfigPath);
        int old = MainConfig.smelterMaxOre.Value;
        try
        {
            // The window sets the entry's value, as a player's edit in it does.
            MainConfig.smelterMaxOre.Value = 15;
            Assert.Equal(15, SmelterMaxOre);
            // Setting the value changes the prefab at once but does not write the file yet.
            Assert.Equal(original, File.ReadAllText(Host.ConfigPath));

            SynchronizationManager.Instance.ConfigurationWindowClosed();

            Assert.Equal("15", ValueIn(File.ReadAllText(Host.ConfigPath), "HD Smelter", "Max Ore"));
        }
        finally
        {
            MainConfig.smelterMaxOre.Value = old;
            File.WriteAllText(Host.ConfigPath, original);
        }
    }

    [Theory]
    [InlineData(5f, 1f)]
    [InlineData(-1f, 0f)]
    public void ValuesOutsideTheirRangeReadClamped(float set, float read)
    {
        Host.LoadPlugins();
        // The range is 0 to 1, so 5 reads as 1 and -1 reads as 0.
        using (Host.Set(MainConfig.fishtrapQualityChance, set))
            Assert.Equal(read, MainConfig.fishtrapQualityChance.Value);
    }

    // One test for the whole job: any reload reads the folder again, so the start is checked first.
    [Fact]
    public void TranslationsLoadAtStartAndReloadHalfASecondAfterTheLastEdit()
    {
        Host.StartGame();
        string broken = Path.Combine(GermanFolder, "broken.json");
        // This counts the log lines carrying the reload warning, reading the shared list under its
        // lock.
        Func<int> warnings = () => { lock (Jotunn.Logger.Lines) return Jotunn.Logger.Lines.Count(l => l.Contains("Could not reload the translation files")); };
        try
        {
            Assert.Equal("Producing bait", Word("$text_compostbin_working"));
            Localization.instance.SetupLanguage("German");
            Assert.Equal("Köder wird hergestellt", Word("$text_compostbin_working"));

            File.WriteAllText(GermanFile, "{\"text_compostbin_working\": \"Erster Entwurf\"}");
            // The first edit is followed 0.3 s later by a second, so a single reload after the
            // last edit is expected.
            FramesUntil(() => false, 0.3f);
            File.WriteAllText(GermanFile, "{\"text_compostbin_working\": \"Köder entsteht\"}");
            float lastChange = Time.time;
            Assert.True(FramesUntil(() => Word("$text_compostbin_working") == "Köder entsteht"));
            // The reload comes at least half a second after the final write, not after the first
            // one.
            Assert.True(Time.time - lastChange >= 0.5f, $"reloaded {Time.time - lastChange} s after the last change");

            // A malformed file: one warning, the words already there stay, frames go on.
            int before = warnings();
            File.WriteAllText(broken, "{ \"text_compostbin_working\": ");
            Assert.True(FramesUntil(() => warnings() > before));
            // A further second without a second warning shows that the broken file is reported
            // only once.
            FramesUntil(() => false, 1f);
            Assert.Equal(before + 1, warnings());
            Assert.Empty(EngineLoop.Exceptions);
            Assert.Equal("Köder entsteht", Word("$text_compostbin_working"));
        }
        finally
        {
            File.Delete(broken);
            File.WriteAllText(GermanFile, German);
            // The test waits for the restored file to be reloaded before switching back to
            // English, so later tests see the original words.
            FramesUntil(() => Word("$text_compostbin_working") == "Köder wird hergestellt");
            Localization.instance.SetupLanguage("English");
        }
    }

}
