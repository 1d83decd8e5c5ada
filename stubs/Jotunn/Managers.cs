// Small working replacement for the Jotunn modding library: managers (PrefabManager, PieceManager, ItemManager, LocalizationManager) and their registration into the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers;

/// <summary>Finds prefabs: custom ones (added through the managers) first, then the game's.</summary>
public class PrefabManager
{
    public static PrefabManager Instance { get; } = new();

    /// <summary>Raised after every ObjectDB.Awake (each new world), before the managers' content is registered.</summary>
    public static event Action OnVanillaPrefabsAvailable;

    internal static void RaiseVanillaPrefabsAvailable()
    {
        Action handlers = OnVanillaPrefabsAvailable;
        if (handlers == null) return;
        foreach (Action handler in handlers.GetInvocationList())
        {
            try { handler(); }
            catch (Exception e) { Logger.LogError("An OnVanillaPrefabsAvailable handler threw: " + e); }
        }
    }

    /// <summary>Custom pieces and items, then ZNetScene, then ObjectDB's items, then any loaded prefab (Cache).</summary>
    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        GameObject found = PieceManager.Instance.GetCustomPrefab(name);
        if (!found) found = ItemManager.Instance.GetCustomPrefab(name);
        if (!found && ZNetScene.instance) found = ZNetScene.instance.GetPrefab(name);
        if (!found && ObjectDB.instance) found = ObjectDB.instance.GetItemPrefab(name);
        if (!found) found = Cache.GetPrefab<GameObject>(name);
        return found ? found : null;
    }

    /// <summary>Every loaded asset (game data and asset bundles) by name and type.</summary>
    public static class Cache
    {
        /// <summary>
        /// The most recently loaded live asset of that name and type; for a component type, the
        /// component on the most recently loaded GameObject of that name that has one.
        /// </summary>
        public static T GetPrefab<T>(string name) where T : Object
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (typeof(Component).IsAssignableFrom(typeof(T)))
            {
                GameObject[] objects = Resources.FindObjectsOfTypeAll<GameObject>();
                for (int i = objects.Length - 1; i >= 0; i--)
                    if (objects[i] && objects[i].name == name && objects[i].GetComponent<T>() is T component && component)
                        return component;
                return null;
            }
            T[] assets = Resources.FindObjectsOfTypeAll<T>();
            for (int i = assets.Length - 1; i >= 0; i--)
                if (assets[i] && assets[i].name == name) return assets[i];
            return null;
        }
    }
}

/// <summary>Custom pieces, registered into ZNetScene and their piece table on every ObjectDB.Awake.</summary>
public class PieceManager
{
    private readonly List<CustomPiece> m_pieces = new();

    public static PieceManager Instance { get; } = new();

    public IReadOnlyList<CustomPiece> Pieces => m_pieces;

    /// <summary>Keeps the piece for registration (at once if this world's registration already ran). False if refused or failed.</summary>
    public bool AddPiece(CustomPiece customPiece)
    {
        string name = customPiece?.PiecePrefab ? customPiece.PiecePrefab.name : null;
        if (name == null) { Logger.LogError("AddPiece: the custom piece has no prefab."); return false; }
        if (!customPiece.Piece) { Logger.LogError("AddPiece: " + name + " has no Piece component."); return false; }
        if (IsCustomName(name))
        {
            Logger.LogWarning("AddPiece: a custom prefab named " + name + " was already added.");
            return false;
        }
        m_pieces.Add(customPiece);
        return !Registrar.HasRun || Registrar.RegisterPiece(customPiece);
    }

    internal GameObject GetCustomPrefab(string name) => m_pieces.Find(p => p.PiecePrefab && p.PiecePrefab.name == name)?.PiecePrefab;

    /// <summary>True when a custom piece or item already goes by this name.</summary>
    internal static bool IsCustomName(string name) => Instance.GetCustomPrefab(name) || ItemManager.Instance.GetCustomPrefab(name);
}

/// <summary>Custom items and item conversions, registered on every ObjectDB.Awake.</summary>
public class ItemManager
{
    private readonly List<CustomItem> m_items = new();
    private readonly List<CustomItemConversion> m_conversions = new();

    public static ItemManager Instance { get; } = new();

    public IReadOnlyList<CustomItem> Items => m_items;
    public IReadOnlyList<CustomItemConversion> ItemConversions => m_conversions;

    /// <summary>Keeps the item for registration (at once if this world's registration already ran). False if refused or failed.</summary>
    public bool AddItem(CustomItem customItem)
    {
        string name = customItem?.ItemPrefab ? customItem.ItemPrefab.name : null;
        if (name == null) { Logger.LogError("AddItem: the custom item has no prefab."); return false; }
        if (!customItem.ItemDrop) { Logger.LogError("AddItem: " + name + " has no ItemDrop component."); return false; }
        if (PieceManager.IsCustomName(name))
        {
            Logger.LogWarning("AddItem: a custom prefab named " + name + " was already added.");
            return false;
        }
        m_items.Add(customItem);
        return !Registrar.HasRun || Registrar.RegisterItem(customItem, true);
    }

    /// <summary>Keeps the conversion for registration (at once if this world's registration already ran). False if it failed.</summary>
    public bool AddItemConversion(CustomItemConversion conversion)
    {
        if (conversion?.Config == null) { Logger.LogError("AddItemConversion: no conversion config."); return false; }
        m_conversions.Add(conversion);
        return !Registrar.HasRun || Registrar.RegisterConversion(conversion);
    }

    internal GameObject GetCustomPrefab(string name) => m_items.Find(i => i.ItemPrefab && i.ItemPrefab.name == name)?.ItemPrefab;
}

/// <summary>One CustomLocalization per plug-in assembly; feeds their words to the game's Localization.</summary>
public class LocalizationManager
{
    private const string FallbackLanguage = "English";
    private readonly Dictionary<Assembly, CustomLocalization> m_localizations = new();

    public static LocalizationManager Instance { get; } = new();

    /// <summary>The calling plug-in assembly's localization, created on first use.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CustomLocalization GetLocalization()
    {
        Assembly caller = Assembly.GetCallingAssembly();
        if (!m_localizations.TryGetValue(caller, out CustomLocalization localization))
            m_localizations[caller] = localization = new CustomLocalization();
        return localization;
    }

    /// <summary>
    /// AddWord for every custom word of the target's selected language, over the English words as
    /// fallback. Called after each Localization.SetupLanguage; that Localization is then fed again
    /// whenever words for its language (or English) are added.
    /// </summary>
    internal void FeedWords(Localization target)
    {
        if (target == null) return;
        m_active = target;
        string language = target.GetSelectedLanguage();
        foreach (string lang in string.Equals(language, FallbackLanguage, StringComparison.OrdinalIgnoreCase)
                     ? new[] { language } : new[] { FallbackLanguage, language })
            foreach (CustomLocalization localization in m_localizations.Values)
                foreach (KeyValuePair<string, string> word in localization.GetTranslations(lang))
                    target.AddWord(word.Key, word.Value);
    }

    // Localization.instance creates one on first use, so the one that last set up a language is kept instead.
    private Localization m_active;

    internal void OnTranslationsAdded(string language)
    {
        if (m_active == null) return;
        string selected = m_active.GetSelectedLanguage();
        if (string.Equals(language, selected, StringComparison.OrdinalIgnoreCase)
            || string.Equals(language, FallbackLanguage, StringComparison.OrdinalIgnoreCase))
            FeedWords(m_active);
    }
}

/// <summary>Puts the managers' items, pieces and conversions into the current world's ObjectDB, ZNetScene and stations.</summary>
internal static class Registrar
{
    private static ObjectDB s_registeredDb;

    /// <summary>True once registration ran for the current ObjectDB: later additions register at once.</summary>
    internal static bool HasRun => s_registeredDb && s_registeredDb == ObjectDB.instance;

    internal static void RegisterAll(ObjectDB db)
    {
        s_registeredDb = db;
        int items = 0, pieces = 0, conversions = 0;
        foreach (CustomItem item in ItemManager.Instance.Items.ToArray()) if (RegisterItem(item, false)) items++;
        db.UpdateRegisters();
        foreach (CustomPiece piece in PieceManager.Instance.Pieces.ToArray()) if (RegisterPiece(piece)) pieces++;
        foreach (CustomItemConversion conversion in ItemManager.Instance.ItemConversions.ToArray())
            if (RegisterConversion(conversion)) conversions++;
        Logger.LogInfo($"Registered {items} custom items, {pieces} custom pieces and {conversions} item conversions");
    }

    internal static bool RegisterItem(CustomItem item, bool updateRegisters)
    {
        GameObject prefab = item.ItemPrefab;
        try
        {
            ObjectDB db = ObjectDB.instance;
            GameObject clash = db.m_items.Find(i => i && i != prefab && i.name == prefab.name);
            if (clash) throw new InvalidOperationException("ObjectDB already has an item named " + prefab.name);
            AddToZNetScene(prefab);
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            if (updateRegisters) db.UpdateRegisters();
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError("Could not register item " + prefab.name + ": " + e.Message);
            return false;
        }
    }

    internal static bool RegisterPiece(CustomPiece custom)
    {
        GameObject prefab = custom.PiecePrefab;
        try
        {
            PieceConfig config = custom.PieceConfig;
            Piece piece = custom.Piece;
            PieceTable table = FindPieceTable(config.PieceTable);
            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig requirement in config.Requirements ?? Array.Empty<RequirementConfig>())
                resources.Add(new Piece.Requirement
                {
                    m_resItem = FindItem(requirement.Item), m_amount = requirement.Amount, m_recover = requirement.Recover
                });
            CraftingStation station = null;
            if (!string.IsNullOrEmpty(config.CraftingStation))
            {
                GameObject stationPrefab = PrefabManager.Instance.GetPrefab(config.CraftingStation);
                station = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
                if (!station) throw new InvalidOperationException("no crafting station prefab named " + config.CraftingStation);
            }

            AddToZNetScene(prefab);
            if (!string.IsNullOrEmpty(config.Category)) piece.m_category = config.Category;
            piece.m_resources = resources.ToArray();
            piece.m_craftingStation = station;
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError("Could not register piece " + prefab.name + ": " + e.Message);
            return false;
        }
    }

    internal static bool RegisterConversion(CustomItemConversion conversion)
    {
        ConversionConfig config = conversion.Config;
        try
        {
            GameObject station = PrefabManager.Instance.GetPrefab(config.Station);
            if (!station) throw new InvalidOperationException("no station prefab named " + config.Station);
            ItemDrop from = FindItem(config.FromItem), to = FindItem(config.ToItem);
            switch (config)
            {
                case SmelterConversionConfig:
                    Smelter smelter = Need(station.GetComponent<Smelter>(), station, "Smelter");
                    Put(ref smelter.m_conversion, new Smelter.ItemConversion { m_from = from, m_to = to }, c => c.m_from);
                    break;
                case FermenterConversionConfig fermenterConfig:
                    Fermenter fermenter = Need(station.GetComponent<Fermenter>(), station, "Fermenter");
                    Put(ref fermenter.m_conversion, new Fermenter.ItemConversion
                    {
                        m_from = from, m_to = to, m_producedItems = fermenterConfig.ProducedItems
                    }, c => c.m_from);
                    break;
                case CookingConversionConfig cookingConfig:
                    CookingStation cooking = Need(station.GetComponent<CookingStation>(), station, "CookingStation");
                    Put(ref cooking.m_conversion, new CookingStation.ItemConversion
                    {
                        m_from = from, m_to = to, m_cookTime = cookingConfig.CookTime
                    }, c => c.m_from);
                    break;
                default:
                    throw new InvalidOperationException("unknown conversion type " + config.GetType().Name);
            }
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError($"Could not add conversion {config.FromItem} -> {config.ToItem} to {config.Station}: {e.Message}");
            return false;
        }
    }

    private static T Need<T>(T component, GameObject station, string typeName) where T : Component =>
        component ? component : throw new InvalidOperationException(station.name + " has no " + typeName);

    /// <summary>
    /// Adds the conversion unless the station already has one for the same input item (a later
    /// world's registration), which stays in place with the values it has now.
    /// </summary>
    private static void Put<TConversion>(ref List<TConversion> list, TConversion conversion, Func<TConversion, ItemDrop> from)
    {
        list ??= new List<TConversion>();
        if (!list.Exists(c => c != null && SameItem(from(c), from(conversion)))) list.Add(conversion);
    }

    private static bool SameItem(ItemDrop a, ItemDrop b) => a && b && a.name == b.name;

    private static void AddToZNetScene(GameObject prefab)
    {
        ZNetScene scene = ZNetScene.instance;
        if (!scene) throw new InvalidOperationException("there is no ZNetScene");
        int hash = prefab.name.GetStableHashCode();
        if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject other) && other && other != prefab)
            throw new InvalidOperationException("ZNetScene already has a prefab named " + prefab.name);
        if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        scene.m_namedPrefabs[hash] = prefab;
    }

    private static PieceTable FindPieceTable(string name)
    {
        if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("its config names no piece table");
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        PieceTable table = prefab ? prefab.GetComponent<PieceTable>() : null;
        if (!table) table = PrefabManager.Cache.GetPrefab<PieceTable>(name);
        return table ? table : throw new InvalidOperationException("no piece table named " + name);
    }

    private static ItemDrop FindItem(string name)
    {
        if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("an item name is empty");
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (!prefab) prefab = PrefabManager.Instance.GetPrefab(name);
        ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return item ? item : throw new InvalidOperationException("no item named " + name);
    }
}
