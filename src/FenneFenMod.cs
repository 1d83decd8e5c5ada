/*
 * Starts the plugin: it binds the config, registers the settings UI and, only when the mod is
 * enabled, prepares the translation folders, loads translation JSON files and the embedded asset
 * bundle, applies Harmony patches and hooks config reload and sync events. Piece registration
 * waits until vanilla prefabs are available. A file watcher only raises a flag, and Update turns
 * that flag into a delayed reload of every translation file. The static fields, such as the
 * instance, config and asset bundle, are read by other classes after Awake has run.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using CyvaNix.ModSettings;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace FenneFen
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Major)]
    internal class FenneFenMod : BaseUnityPlugin
    {
        internal const string PluginName = "FenneFen";
        internal const string PluginVersion = "1.0.8";
        internal const string PluginAuthor = "CyvaNix";
        internal const string PluginGUID = PluginAuthor + "." + PluginName;
        internal const string PluginLink = "https://community.example/invite";

        public static FenneFenMod plugininstance;
        public static AssetBundle cwadditions;
        internal static ConfigFile ConfigFile;
        internal static ConfigFileWatcher ConfigFileWatcher;
        /// <summary>
        /// Set by the translation watcher callback and read in Update; volatile makes the write
        /// visible if the callback runs on another thread.
        /// </summary>
        private volatile bool translationsChanged;
        /// <summary>
        /// Negative means no reload is pending; otherwise it holds the Time.time at which the
        /// reload runs.
        /// </summary>
        private float translationReloadAt = -1f;
        private CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();
        private readonly Harmony harmony = new Harmony(PluginGUID);
        private static char directorySeparator = Path.DirectorySeparatorChar;
        public static readonly string _basePath = BepInEx.Paths.ConfigPath + directorySeparator + "FenneFen";
        public static readonly string TranslationFilePath = _basePath + directorySeparator + "Translations";
        public static string additionsBundle = "fennefen";

        public void Awake()
        {
            plugininstance = this;
            ConfigFile = Config;
            ConfigFileWatcher = new ConfigFileWatcher(Config, 1000L);
            // Setting an entry no longer writes the file by itself; writes happen through
            // UpdatePlugin.
            Config.SaveOnConfigSet = false;
            MainConfig.InitConfigs(Config);
            CyvaNix.ModSettings.ModSettings.Init(this);
            // Writes the config file once, after MainConfig has bound all entries.
            UpdatePlugin();
            // While the mod is disabled, no folders, translations, assets, pieces or Harmony
            // patches are loaded, no reload handlers are hooked up, and Update does not run.
            enabled = MainConfig.modEnabled.Value;
            if (MainConfig.modEnabled.Value)
            {
                CheckForFolders();
                LocalisedText.AddLocalisations();
                // A bad translation file is only logged, so the assets, pieces and patches below
                // still load.
                try
                {
                    LoadLocalisationData(TranslationFilePath);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("[FenneFen] Could not load the translation files: " + e.Message);
                }
                // The callback only sets a flag, so the file work itself happens in Update.
                FileWatcher.WatchTranslationChanges(TranslationFilePath, () => { translationsChanged = true; });
                LoadAssetBundles();
                // LoadFenneFen unsubscribes itself, so the pieces are added only once.
                PrefabManager.OnVanillaPrefabsAvailable += LoadFenneFen;
                harmony.PatchAll(Assembly.GetExecutingAssembly());
                // Passes false so a reload from disk does not write the file straight back.
                ConfigFileWatcher.OnConfigFileReloaded += () => { UpdatePlugin(false); };
                SynchronizationManager.OnConfigurationWindowClosed += () => { UpdatePlugin(true); };
                SynchronizationManager.OnConfigurationSynchronized += (obj, e) => { UpdatePlugin(true); };
                Game.isModded = true;
            }
        }

        public void Update()
        {
            ReloadTranslationsIfChanged();
            PortalNameLabel.CheckToggleKey();
        }

        private void ReloadTranslationsIfChanged()
        {
            // Each change seen pushes the reload time forward, so a burst of changes gives one
            // reload: changes seen at t=10.0 and t=10.3 give a single load at t=10.8.
            if (translationsChanged)
            {
                translationsChanged = false;
                translationReloadAt = Time.time + 0.5f;
            }

            if (translationReloadAt >= 0f && Time.time >= translationReloadAt)
            {
                // Cleared before loading, so a load that throws is not retried every frame.
                translationReloadAt = -1f;
                try
                {
                    LoadLocalisationData(TranslationFilePath);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("[FenneFen] Could not reload the translation files: " + e.Message);
                }
            }
        }

        public static void CheckForFolders()
        {
            if (!Directory.Exists(_basePath))
            {
                Jotunn.Logger.LogInfo("Creating FenneFen Directory");
                Directory.CreateDirectory(_basePath);
            }

            if (!Directory.Exists(TranslationFilePath))
            {
                Jotunn.Logger.LogInfo("Creating Translations folder");
                Directory.CreateDirectory(TranslationFilePath);
            }
        }

        /// <summary>
        /// Searches all subfolders and passes each file's own folder name as the language, so
        /// Translations/English/pieces.json is added under "English". A file placed directly in
        /// Translations gets "Translations" as its name. Every call adds all files again.
        /// </summary>
        public void LoadLocalisationData(string directory)
        {
            foreach (var filePath in Directory.GetFileSystemEntries(directory, "*.json", SearchOption.AllDirectories))
            {
                var directoryName = new DirectoryInfo(Path.GetDirectoryName(filePath)).Name;
                Localization.AddJsonFile(directoryName, File.ReadAllText(filePath));
            }
        }

        public static void LoadAssetBundles()
        {
            // Reads the bundle from this assembly's embedded resources; on failure cwadditions
            // stays null and only an error is logged.
            cwadditions = AssetUtils.LoadAssetBundleFromResources(additionsBundle, Assembly.GetExecutingAssembly());
            if (cwadditions == null)
            {
                Jotunn.Logger.LogError("Failed to load asset bundle with name: " + additionsBundle);
            }
        }

        private void LoadFenneFen()
        {
            try
            {
                AddPrefabs.LoadPieces();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Exception caught while loading FenneFen: " + e.Message);
            }
            finally
            {
                // In finally so the handler is removed even when LoadPieces throws.
                PrefabManager.OnVanillaPrefabsAvailable -= LoadFenneFen;
            }
        }

        /// <summary>
        /// Only writes the config; false skips the write.
        /// </summary>
        private void UpdatePlugin(bool saveConfig = true)
        {
            if (saveConfig)
            {
                Config.Save();
            }
        }

        /// <summary>
        /// Runs one piece registration so that an exception there is logged with its method name
        /// and does not stop the remaining pieces.
        /// </summary>
        internal static void TryAddPiece(Action addPiece)
        {
            try
            {
                addPiece();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Exception caught while adding " + addPiece.Method.Name + ": " + e);
            }
        }
    }
}
