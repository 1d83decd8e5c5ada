/*
 * Turns food items placed in a container into fishing bait over time, keeping the production clock
 * in the networked ZDO so progress survives reloads. The static half resolves bait items and their
 * recipe stack sizes from the ObjectDB, maps each configured food name to a bait slot, and caches
 * the accepted-food hover lines. Each bin component checks ownership every second and, only while
 * its ZNetView is owned locally, runs a one-second production tick. That tick adds the stored
 * accumulator to the seconds since the stored start tick to get the cycles due, caps them by food
 * and free room, then removes food and adds bait. Inventory change events mark the visuals dirty,
 * and LateUpdate rebuilds them at most once per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FenneFen.Producers;

internal sealed class CompostBin : MonoBehaviour
{
    internal const string PrefabName = "mm_prirario_compost_bin";
    private const string EnabledBinChildName = "enabled_bin";
    private const string ItemCraftedChildName = "item_crafted";
    private const string TokenWorking = "$text_compostbin_working";
    private const string TokenNoConsumable = "$text_compostbin_no_consumable";
    private const string TokenFull = "$text_compostbin_full";
    /// <summary>
    /// Start-time marker for a stopped clock. ResetProductionClock writes it, and StartClockIfIdle
    /// swaps it for the current time. It lies below DateTime.MinValue.Ticks, so the elapsed-time
    /// readers treat it as zero elapsed. It differs from 0, which InitializePersistentTimer takes
    /// to mean the key was never set.
    /// </summary>
    private const long IdleStartTime = -1L;

    /// <summary>
    /// ZDO keys: the start of the current timing span as DateTime ticks (long), and the seconds
    /// carried over from earlier spans (float).
    /// </summary>
    private static readonly int ZdoStartTimeHash = StringExtensionMethods.GetStableHashCode("mm_compostbin_starttime");
    private static readonly int ZdoAccTimeHash = StringExtensionMethods.GetStableHashCode("mm_compostbin_acctime");

    // One entry per bait: the candidate item names, fallback keywords, config label and default consumable.
    // The resolved item prefab and recipe amount are filled in from the ObjectDB at refresh time.
    internal sealed class BaitDefinition
    {
        public readonly string ConfigLabel;
        public readonly string[] PrefabCandidates;
        public readonly string[] Keywords;
        public readonly string DefaultConsumable;
        public int Amount;
        public ItemDrop ItemPrefab;

        public BaitDefinition(string configLabel, string[] prefabCandidates, string[] keywords, string defaultConsumable, int defaultAmount)
        {
            ConfigLabel = configLabel;
            PrefabCandidates = prefabCandidates;
            Keywords = keywords;
            DefaultConsumable = defaultConsumable;
            Amount = defaultAmount;
        }
    }

    /// <summary>
    /// The array position is the bait index used everywhere: slot i reads compostConsumables[i],
    /// ScratchCounts[i] and the food map value i. Earlier entries also win ties when two baits name
    /// the same food or could claim the same item.
    /// </summary>
    internal static readonly BaitDefinition[] Baits =
    {
        new BaitDefinition("Fishing Bait",        new[] { "FishingBait" },                          Array.Empty<string>(),                      "RawMeat",       10),
        new BaitDefinition("Mossy Fishing Bait",  new[] { "FishingBaitForest", "BaitForest" },      new[] { "forest", "mossy" },                "DeerMeat",      10),
        new BaitDefinition("Sticky Fishing Bait", new[] { "FishingBaitSwamp", "BaitSwamp" },        new[] { "swamp", "sticky" },                "Entrails",      10),
        new BaitDefinition("Cold Fishing Bait",   new[] { "FishingBaitCave", "FishingBaitMountain", "BaitCave", "BaitMountain" }, new[] { "cave", "mountain", "cold" }, "WolfMeat", 10),
        new BaitDefinition("Stingy Fishing Bait", new[] { "FishingBaitPlains", "BaitPlains" },      new[] { "plain", "stingy" },                "LoxMeat",       10),
        new BaitDefinition("Heavy Fishing Bait",  new[] { "FishingBaitOcean", "BaitOcean" },        new[] { "ocean", "heavy" },                 "SerpentMeat",   10),
        new BaitDefinition("Misty Fishing Bait",  new[] { "FishingBaitMistlands", "BaitMistlands" }, new[] { "mist" },                          "HareMeat",      10),
        new BaitDefinition("Hot Fishing Bait",    new[] { "FishingBaitAshlands", "BaitAshlands" },  new[] { "ash", "hot" },                     "AsksvinMeat",   10),
        new BaitDefinition("Frosty Fishing Bait", new[] { "FishingBaitDeepNorth", "BaitDeepNorth" }, new[] { "north", "frost" },                "SealBlubber",   10),
        new BaitDefinition("Serpent Bait",        new[] { "SerpentBait" },                          Array.Empty<string>(),                      "RottenMeat",     1),
    };

    // --- Bait index derived from config --------------------------------------------------------------------

    // Cache only valid for the exact raw value set that produced it.
    private static string[] _cachedRaws = Array.Empty<string>();
    private static Dictionary<string, int> _foodToBait = new Dictionary<string, int>(StringComparer.Ordinal); // food prefab name -> bait index
    /// <summary>
    /// Names of the resolved bait prefabs. CountBait counts only these, so until
    /// EnsureBaitsResolved has run against a populated ObjectDB, every bin reports zero bait.
    /// </summary>
    private static readonly HashSet<string> BaitPrefabNames = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Clamped so a bad config value can't divide by zero or stall production: cycles last at least
    /// 0.1 s, need at least 1 consumable, and the cap is at least 1 bait.
    /// </summary>
    private static float SecPerCycle => Mathf.Max(0.1f, MainConfig.compostSecPerCycle.Value);
    private static int ConsumablePerCycle => Mathf.Max(1, MainConfig.compostConsumablePerCycle.Value);
    private static int MaxBait => Mathf.Max(1, MainConfig.compostMaxBait.Value);

    // --- Hover text ----------------------------------------------------------------------------------------

    internal static void OnContainerHoverName(Container container, ref string result)
    {
        // The hover patch is handed the Container, which may sit on a child of the bin. For
        // containers without a CompostBin above them, result is left unchanged.
        CompostBin bin = container.GetComponentInParent<CompostBin>();
        if (bin != null)
        {
            result = bin._name;
        }
    }

    internal static void OnContainerHoverText(Container container, ref string result)
    {
        CompostBin bin = container.GetComponentInParent<CompostBin>();
        if (bin != null)
        {
            result = bin.BuildHoverText();
        }
    }

    // A new ObjectDB means bait items and their display names must be resolved again.
    internal static void OnObjectDBAwake()
    {
        // Clearing _resolvedDb makes the next EnsureBaitsResolved rescan even if the same ObjectDB
        // instance is reused.
        _resolvedDb = null;
        BaitPrefabNames.Clear();
        DisplayCache.Clear();
    }

    // Hover text embeds localized item names, so the cached lines are dropped on a language switch.
    internal static void OnLanguageChanged()
    {
        DisplayCache.Clear();
    }

    // --- Recipe-derived amounts and item resolution ----------------------------------------------------------

    private static ObjectDB _resolvedDb;

    private static int AmountFor(int baitIndex)
    {
        return Mathf.Max(1, Baits[baitIndex].Amount);
    }

    /// <summary>
    /// Smallest stack any bait yields per cycle. UpdateCompostBin uses it as an upper bound on how
    /// many cycles fit under MaxBait. With the built-in amounts, Serpent Bait's 1 makes this 1
    /// unless a recipe replaces it.
    /// </summary>
    private static int MinAmount()
    {
        int min = int.MaxValue;
        for (int i = 0; i < Baits.Length; i++)
        {
            min = Mathf.Min(min, AmountFor(i));
        }

        return min;
    }

    /// <summary>
    /// One identity string per bait slot. For example, config "RawMeat, Honey" with 3 per cycle
    /// gives "RawMeat, Honey#3". A missing config entry, or Serpent Bait switched off, gives just
    /// "#3".
    /// </summary>
    private static string[] ReadRaws()
    {
        string[] raws = new string[Baits.Length];
        for (int i = 0; i < raws.Length; i++)
        {
            string raw = i < MainConfig.compostConsumables.Length && MainConfig.compostConsumables[i] != null
                ? MainConfig.compostConsumables[i].Value ?? string.Empty
                : string.Empty;
            if (!MainConfig.serpentBaitEnabled.Value && Baits[i].PrefabCandidates[0] == "SerpentBait")
            {
                raw = string.Empty; // toggle off -> this bait's slot reads as unconfigured
            }

            raws[i] = raw + "#" + ConsumablePerCycle; // the fixed count is part of the identity: changing it must drop the cache
        }

        return raws;
    }

    // Resolves bait items and their recipe amounts in one ObjectDB pass per world (cleared via OnObjectDBAwake),
    // so each cycle yields as many baits as the crafting recipe would.
    private static void EnsureBaitsResolved()
    {
        // Returns early when the ObjectDB is missing or already resolved. An empty item list also
        // returns early without setting _resolvedDb, so a later call retries once the items are
        // loaded.
        ObjectDB db = ObjectDB.instance;
        if (db == null || db == _resolvedDb || db.m_items == null || db.m_items.Count == 0)
        {
            return;
        }

        _resolvedDb = db;
        BaitPrefabNames.Clear();
        List<ItemDrop> baits = new List<ItemDrop>();
        // Candidate bait items come from two passes. The first takes any item prefab whose name
        // contains "bait" in any case. The second takes every ItemDrop a Fish component lists as
        // bait. Contains keeps each ItemDrop in the list once.
        foreach (GameObject g in db.m_items)
        {
            if (g != null && g.name.IndexOf("bait", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ItemDrop d = g.GetComponent<ItemDrop>();
                if (d != null && !baits.Contains(d))
                {
                    baits.Add(d);
                }
            }
        }

        foreach (GameObject g in db.m_items)
        {
            if (g == null || !g.TryGetComponent(out Fish fish))
            {
                continue;
            }

            foreach (Fish.BaitSetting bait in fish.m_baits)
            {
                if (bait.m_bait != null && !baits.Contains(bait.m_bait))
                {
                    baits.Add(bait.m_bait);
                }
            }
        }

        // Each ItemDrop may be claimed by one definition only. An exact candidate-name match
        // (case-insensitive) is tried before keyword substrings, so a keyword like "cold" only
        // catches items no earlier definition took. Definitions with no keywords, such as Fishing
        // Bait, need an exact name.
        HashSet<ItemDrop> used = new HashSet<ItemDrop>();
        foreach (BaitDefinition def in Baits)
        {
            // Reset first, so an item that disappeared from a new ObjectDB doesn't stay assigned.
            def.ItemPrefab = null;
            foreach (string name in def.PrefabCandidates)
            {
                def.ItemPrefab = baits.Find(d => !used.Contains(d) && string.Equals(d.name, name, StringComparison.OrdinalIgnoreCase));
                if (def.ItemPrefab != null)
                {
                    break;
                }
            }

            if (def.ItemPrefab == null)
            {
                foreach (string keyword in def.Keywords)
                {
                    def.ItemPrefab = baits.Find(d => !used.Contains(d) && d.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (def.ItemPrefab != null)
                    {
                        break;
                    }
                }
            }

            if (def.ItemPrefab == null)
            {
                continue;
            }

            used.Add(def.ItemPrefab);
            BaitPrefabNames.Add(def.ItemPrefab.name);

            if (db.m_recipes == null)
            {
                continue;
            }

            // Any positive Recipe stack is honored as-is; a recipe that yields 0 keeps the current amount.
            foreach (Recipe recipe in db.m_recipes)
            {
                // Only the first recipe producing this item is considered. Later recipes for the
                // same item are ignored even if the first yields 0.
                if (recipe != null && recipe.m_item != null && recipe.m_item.name == def.ItemPrefab.name)
                {
                    if (recipe.m_amount <= 0)
                    {
                        break;
                    }

                    def.Amount = recipe.m_amount;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the food map only when some slot's identity string changed. Resolution runs first
    /// so the bait prefabs are current before anything reads the map.
    /// </summary>
    private static void RefreshFoodMapIfNeeded()
    {
        EnsureBaitsResolved();
        string[] raws = ReadRaws();
        // _cachedRaws starts empty, so its length never matches on the first call and the map is
        // always built once.
        bool same = _cachedRaws.Length == raws.Length;
        for (int i = 0; same && i < raws.Length; i++)
        {
            same = string.Equals(_cachedRaws[i], raws[i], StringComparison.Ordinal);
        }

        if (same) return;
        _cachedRaws = raws;

        Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < raws.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(raws[i])) continue;

            // Only the first listed item is used; where two baits name the same food, the first bait wins.
            string food = raws[i].Split('#')[0].Split(',')[0].Trim();
            // A disabled or missing slot like "#3" passes the whitespace check above but splits to
            // an empty food name, so it adds no entry.
            if (!string.IsNullOrWhiteSpace(food) && !map.ContainsKey(food))
            {
                map[food] = i;
            }
        }

        _foodToBait = map;
    }

    private static bool TryGetBaitIndex(ItemDrop.ItemData item, out int baitIndex)
    {
        baitIndex = -1;
        // Matches on the drop prefab name with ordinal comparison, so items without a drop prefab
        // never count as consumables.
        return item.m_dropPrefab != null && _foodToBait.TryGetValue(item.m_dropPrefab.name, out baitIndex);
    }

    private static string GetLocalizedItemName(string prefabName)
    {
        string displayName = ObjectDB.instance?.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
        // Falls back to the raw prefab name when the item or its display token can't be found.
        return string.IsNullOrEmpty(displayName) ? prefabName : Localization.instance.Localize(displayName);
    }

    // Accepted-lines text keyed by the raw config inputs and whether bait items have been resolved.
    private static readonly Dictionary<string, string> DisplayCache = new Dictionary<string, string>(StringComparer.Ordinal);

    private static string GetAcceptedLines()
    {
        RefreshFoodMapIfNeeded();
        // The resolved flag is part of the key, so lines built before resolution (using config
        // labels) are not reused once real bait names are known.
        string cacheKey = string.Join("|", _cachedRaws) + ":" + (_resolvedDb != null ? "1" : "0");
        if (DisplayCache.TryGetValue(cacheKey, out string cached))
        {
            return cached;
        }

        List<string> lines = new List<string>();
        for (int baitIndex = 0; baitIndex < Baits.Length; baitIndex++)
        {
            string food = null;
            // Reverse lookup from bait index to food. Each slot adds at most one key, so the first
            // hit is the only one.
            foreach (KeyValuePair<string, int> kv in _foodToBait)
            {
                if (kv.Value == baitIndex)
                {
                    food = kv.Key;
                    break;
                }
            }

            if (food == null) continue;
            ItemDrop bait = Baits[baitIndex].ItemPrefab;
            string baitName = bait != null && !string.IsNullOrEmpty(bait.m_itemData.m_shared.m_name) ? Localization.instance.Localize(bait.m_itemData.m_shared.m_name) : Baits[baitIndex].ConfigLabel;
            lines.Add("<color=yellow>" + baitName + "</color>: " + ConsumablePerCycle + "x " + GetLocalizedItemName(food));
        }

        string result = lines.Count > 0 ? string.Join("\n", lines) : "-";
        DisplayCache[cacheKey] = result;
        return result;
    }

    // --- Consumable / bait counting (allocation-free scans) -------------------------------------------------

    private static int CountAllConsumables(Inventory inventory)
    {
        // Summed in a long and capped at int.MaxValue, so large stacks can't overflow the int
        // result.
        long total = 0L;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (TryGetBaitIndex(item, out _))
            {
                total += item.m_stack;
                if (total >= int.MaxValue) return int.MaxValue;
            }
        }

        return (int)total;
    }

    // Per-bait scratch buffer, cleared at the start of each scan, so not reentrant-safe by design.
    // The first qualifying consumable in inventory order decides which bait is produced.
    private static readonly int[] ScratchCounts = new int[Baits.Length];

    /// <summary>
    /// Two passes. The first totals each bait's foods across all stacks. The second picks the first
    /// stack in inventory order whose bait has a full cycle's worth of food, a resolved prefab, and
    /// (when requireRoom) space for its output. For example, with 3 per cycle and stacks for bait 1
    /// (2), bait 0 (5) and bait 1 (2), bait 1's total of 4 qualifies and its stack comes first, so
    /// bait 1 is chosen.
    /// </summary>
    private static bool TryFindProducibleBait(Inventory inventory, bool requireRoom, out int baitIndex)
    {
        baitIndex = -1;
        RefreshFoodMapIfNeeded();
        int consumablePerCycle = ConsumablePerCycle;
        // Free room under MaxBait is computed once for the whole scan. Without requireRoom it is
        // unlimited, so only food availability matters.
        int roomLeft = requireRoom ? Mathf.Max(0, MaxBait - CountBait(inventory)) : int.MaxValue;
        Array.Clear(ScratchCounts, 0, ScratchCounts.Length);
        List<ItemDrop.ItemData> allItems = inventory.GetAllItems();
        foreach (ItemDrop.ItemData item in allItems)
        {
            if (TryGetBaitIndex(item, out int idx) && idx >= 0 && idx < ScratchCounts.Length)
            {
                ScratchCounts[idx] += item.m_stack;
            }
        }

        foreach (ItemDrop.ItemData item in allItems)
        {
            if (!TryGetBaitIndex(item, out int idx) || idx < 0 || idx >= ScratchCounts.Length)
            {
                continue;
            }

            if (ScratchCounts[idx] < consumablePerCycle || Baits[idx].ItemPrefab == null)
            {
                continue;
            }

            if (requireRoom && !CanFitBait(inventory, idx, roomLeft))
            {
                continue;
            }

            baitIndex = idx;
            return true;
        }

        return false;
    }

    // Removes up to amountNeeded of the bait's consumables, in inventory order.
    private static bool TryConsumeFoodForBait(Inventory inventory, int baitIndex, int amountNeeded)
    {
        int remaining = amountNeeded;
        // Iterates over a copy because RemoveItem changes the inventory's own list during the
        // loop. Only successful removals reduce remaining. The method returns false if the
        // matching stacks run out first.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
        {
            if (!TryGetBaitIndex(item, out int idx) || idx != baitIndex)
            {
                continue;
            }

            int take = Math.Min(item.m_stack, remaining);
            if (take > 0 && inventory.RemoveItem(item, take))
            {
                remaining -= take;
            }

            if (remaining <= 0)
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryAddBait(Inventory inventory, int baitIndex, int amount)
    {
        ItemDrop prefab = Baits[baitIndex].ItemPrefab;
        if (prefab == null) return false;

        // Builds a fresh stack from the prefab's item data. Setting m_dropPrefab lets CountBait
        // recognise the new stack by its prefab name.
        ItemDrop.ItemData itemData = prefab.m_itemData.Clone();
        itemData.m_dropPrefab = prefab.gameObject;
        itemData.m_stack = amount;
        itemData.m_quality = 1;
        return inventory.AddItem(itemData);
    }

    private static bool CanFitBait(Inventory inventory, int baitIndex, int roomLeft)
    {
        ItemDrop prefab = Baits[baitIndex].ItemPrefab;
        int amount = AmountFor(baitIndex);
        // Checks both limits: the configured bait cap and the container's real slot space for a
        // stack of this bait's size.
        return prefab != null && roomLeft >= amount && inventory.CanAddItem(prefab.m_itemData, amount);
    }

    private int GetBaitCount()
    {
        Inventory inventory = _container != null ? _container.GetInventory() : null;
        return inventory == null ? 0 : CountBait(inventory);
    }

    private static int CountBait(Inventory inventory)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_dropPrefab != null && BaitPrefabNames.Contains(item.m_dropPrefab.name))
            {
                count += item.m_stack;
            }
        }

        return count;
    }

    // --- Lifecycle / visuals -------------------------------------------------------------------------------

    private string _name = "$piece_container";
    private ZNetView _nview;
    private Piece _piece;
    private Container _container;
    /// <summary>
    /// True while the UpdateCompostBin InvokeRepeating is scheduled, so ownership changes start or
    /// cancel it exactly once.
    /// </summary>
    private bool _productionTickRunning;
    private GameObject _enabledBin;
    private GameObject _itemCrafted;
    /// <summary>
    /// Keeps the exact inventory subscribed in Start, so OnDestroy unsubscribes the same instance.
    /// </summary>
    private Inventory _subscribedInventory;
    private bool _visualsDirty;

    // Visuals are refreshed only on inventory-change notifications, never polled.
    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _piece = GetComponent<Piece>();
        _container = GetComponent<Container>();
        if (_container == null)
        {
            // The true argument includes inactive children, so a container on a disabled child is
            // still found.
            _container = GetComponentInChildren<Container>(true);
        }

        if (_piece != null && !string.IsNullOrEmpty(_piece.m_name))
        {
            _name = _piece.m_name;
        }

        // Without a valid network view and an inventory, no timer is set up and no ticks are
        // scheduled, so the bin never produces.
        if (_nview != null && _nview.IsValid() && _container != null && _container.GetInventory() != null)
        {
            InitializePersistentTimer();
            InvokeRepeating(nameof(UpdateOwnershipTick), 1f, 1f);
        }
    }

    private void Start()
    {
        _enabledBin = ProducerVisuals.FindChildRecursive(transform, EnabledBinChildName);
        _itemCrafted = ProducerVisuals.FindChildRecursive(transform, ItemCraftedChildName);
        _subscribedInventory = _container != null ? _container.GetInventory() : null;
        if (_subscribedInventory != null)
        {
            _subscribedInventory.m_onChanged += MarkVisualsDirty;
        }

        UpdateEnabledBinVisual();
    }

    private void MarkVisualsDirty()
    {
        _visualsDirty = true;
    }

    private void LateUpdate()
    {
        // m_onChanged can fire many times per frame - batch to at most one rebuild per frame.
        if (_visualsDirty)
        {
            _visualsDirty = false;
            UpdateEnabledBinVisual();
        }
    }

    private void OnDestroy()
    {
        if (_subscribedInventory != null)
        {
            _subscribedInventory.m_onChanged -= MarkVisualsDirty;
            _subscribedInventory = null;
        }
    }

    // Config changed after bins were loaded: re-evaluate icon visibility once on every bin.
    internal static void RefreshAllItemCrafted()
    {
        foreach (CompostBin bin in FindObjectsByType<CompostBin>(FindObjectsSortMode.None))
        {
            bin.UpdateItemCraftedVisual();
        }
    }

    private void UpdateItemCraftedVisual()
    {
        if (_itemCrafted == null) return;

        // Resolve before counting baits, so the count uses the current bait item names.
        EnsureBaitsResolved();
        // The icon shows only when the config allows it and at least one resolved bait item is in
        // the bin.
        bool shouldShow = MainConfig.compostShowIcon.Value && GetBaitCount() > 0;
        if (_itemCrafted.activeSelf != shouldShow)
        {
            _itemCrafted.SetActive(shouldShow);
        }
    }

    private void UpdateEnabledBinVisual()
    {
        UpdateItemCraftedVisual();

        if (_enabledBin == null) return;

        Inventory inventory = _container != null ? _container.GetInventory() : null;
        // The enabled_bin child shows whenever the inventory holds any item at all, food or bait.
        bool shouldBeActive = inventory != null && inventory.NrOfItems() > 0;
        if (_enabledBin.activeSelf != shouldBeActive)
        {
            _enabledBin.SetActive(shouldBeActive);
        }
    }

    // --- Working / full logic ------------------------------------------------------------------------------

    private void UpdateOwnershipTick()
    {
        // Only the owning peer runs production, so two clients never advance the same bin. Gaining
        // ownership starts the one-second tick after a one-second delay, and losing it cancels the
        // tick.
        bool owner = _nview != null && _nview.IsValid() && _nview.IsOwner();
        if (owner && !_productionTickRunning)
        {
            InvokeRepeating(nameof(UpdateCompostBin), 1f, 1f);
            _productionTickRunning = true;
            return;
        }

        if (!owner && _productionTickRunning)
        {
            CancelInvoke(nameof(UpdateCompostBin));
            _productionTickRunning = false;
        }
    }

    private void UpdateCompostBin()
    {
        if (!_nview.IsValid() || !_nview.IsOwner()) return;

        Inventory inventory = _container.GetInventory();
        if (inventory == null) return;

        // Resetting here keeps idle time from accruing while no food or room is available.
        if (!CanProduceOneCycleNow(inventory))
        {
            ResetProductionClock();
            return;
        }

        StartClockIfIdle();

        // Worked example: 60 s per cycle, 20 s stored and 130 s since the start tick gives 150 s,
        // so 2 cycles are due. 7 consumables at 3 per cycle affords 2. With a cap of 50, 35 bait
        // held and MinAmount 10, there is room for 1. So one cycle runs.
        float acc = GetAccumulator() + (float)GetElapsedSinceStart();
        // The division is checked first so FloorToInt can't overflow on a huge accumulated time.
        int dueByTime = acc / SecPerCycle >= int.MaxValue ? int.MaxValue : Mathf.FloorToInt(acc / SecPerCycle);
        int affordable = CountAllConsumables(inventory) / ConsumablePerCycle;
        int roomByCount = Mathf.Max(0, MaxBait - GetBaitCount()) / MinAmount();
        int cyclesToRun = Mathf.Min(dueByTime, Mathf.Min(affordable, roomByCount));
        if (cyclesToRun <= 0)
        {
            return;
        }

        int done = 0;
        for (int cycle = 0; cycle < cyclesToRun; cycle++)
        {
            // The bait is reselected each cycle because the previous cycle changed the food totals
            // and free room.
            if (!TryFindProducibleBait(inventory, true, out int bait) || !TryConsumeFoodForBait(inventory, bait, ConsumablePerCycle))
            {
                break;
            }

            if (!TryAddBait(inventory, bait, AmountFor(bait)))
            {
                break;
            }

            done++;
        }

        if (done <= 0)
        {
            // Nothing could be produced: clear accrued time, or a much later fill pops out an instant bait.
            ResetProductionClock();
            return;
        }

        // Carry over exact remaining time; if production can continue, restart with exactly the
        // leftover so the next cycle is precise.
        acc = Mathf.Max(0f, acc - done * SecPerCycle);
        if (!CanProduceOneCycleNow(inventory))
        {
            ResetProductionClock();
        }
        else
        {
            RestartClock(acc);
        }
    }

    // Requires room for the bait's stack: otherwise the timer would keep accruing while nothing fits and
    // finish instantly the moment the bin had a free slot.
    private static bool CanProduceOneCycleNow(Inventory inventory)
    {
        return TryFindProducibleBait(inventory, true, out _);
    }

    /// <summary>
    /// Full means no bait of any kind could fit, whatever food is present.
    /// </summary>
    private static bool IsFullForProduction(Inventory inventory)
    {
        int roomLeft = Mathf.Max(0, MaxBait - CountBait(inventory));
        for (int i = 0; i < Baits.Length; i++)
        {
            if (CanFitBait(inventory, i, roomLeft))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Status is chosen in this order. No inventory means no consumable. Nothing can fit means
    /// full. No food with enough for a cycle (room ignored) means no consumable. Food whose bait
    /// doesn't fit means full. Otherwise the bin is working and a countdown is added.
    /// </summary>
    private string BuildHoverText()
    {
        string acceptedLines = GetAcceptedLines();
        string baseName = Localization.instance.Localize(_name);
        // Players without access see the accepted foods but no count, status or open prompt.
        if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
        {
            return Localization.instance.Localize(baseName + "\n" + acceptedLines + "\n$piece_noaccess");
        }

        string openLine = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
        Inventory inventory = _container != null ? _container.GetInventory() : null;

        string status;
        string statusColor = "red";
        if (inventory == null) status = TokenNoConsumable;
        else if (IsFullForProduction(inventory)) status = TokenFull;
        else
        {
            if (!TryFindProducibleBait(inventory, false, out _)) status = TokenNoConsumable;
            else if (!CanProduceOneCycleNow(inventory)) status = TokenFull;
            else
            {
                status = TokenWorking;
                statusColor = "orange";
            }
        }

        string localizedStatus = Localization.instance.Localize(status);

        if (status == TokenWorking)
        {
            localizedStatus += " " + FormatCountdown(GetSecondsUntilNextCycle());
        }

        return $"{baseName} - ({GetBaitCount()}/{MaxBait})\n{acceptedLines}\n<color={statusColor}>{localizedStatus}</color>\n{openLine}";
    }

    private float GetSecondsUntilNextCycle()
    {
        // Recomputes the same sum as the production tick, read-only. A missing key defaults to now
        // and the idle marker falls outside the DateTime range, so both give 0 elapsed. For
        // example, 60 s per cycle, 20 s stored and 25 s elapsed shows 15 s.
        if (_nview == null || !_nview.IsValid() || ZNet.instance == null) return SecPerCycle;

        DateTime now = ZNet.instance.GetTime();
        long ticks = _nview.GetZDO().GetLong(ZdoStartTimeHash, now.Ticks);
        double elapsed = ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks ? Math.Max(0d, (now - new DateTime(ticks)).TotalSeconds) : 0d;
        double totalElapsed = GetAccumulator() + elapsed;
        return Mathf.Max(0f, SecPerCycle - (float)totalElapsed);
    }

    private static string FormatCountdown(float seconds)
    {
        // Rounds up to whole seconds. 3725.2 s becomes 3726 s, shown as "(1:02:06)", and 75 s
        // shows as "(01:15)".
        TimeSpan span = TimeSpan.FromSeconds(Mathf.CeilToInt(seconds));
        return span.TotalHours >= 1d ? $"({(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00})" : $"({span.Minutes:00}:{span.Seconds:00})";
    }

    // --- Persistent timer (ZDO) ---------------------------------------------------------------------------

    private void InitializePersistentTimer()
    {
        // Only the owner writes. A start value of 0 means never set and becomes now, while the
        // idle marker −1 is left alone. A stored accumulator that is NaN, infinite or negative is
        // reset to 0.
        if (!_nview.IsOwner()) return;
        ZDO zdo = _nview.GetZDO();
        if (ZNet.instance != null && zdo.GetLong(ZdoStartTimeHash, 0L) == 0L)
        {
            zdo.Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);
        }

        float acc = zdo.GetFloat(ZdoAccTimeHash, 0f);
        if (float.IsNaN(acc) || float.IsInfinity(acc) || acc < 0f)
        {
            zdo.Set(ZdoAccTimeHash, 0f);
        }
    }

    private double GetElapsedSinceStart()
    {
        if (_nview == null || !_nview.IsValid() || ZNet.instance == null) return 0d;
        DateTime now = ZNet.instance.GetTime();
        // A missing key or the idle marker both resolve to now, so a stopped clock reports 0
        // elapsed seconds.
        long ticks = _nview.GetZDO().GetLong(ZdoStartTimeHash, now.Ticks);
        DateTime start = ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks ? new DateTime(ticks) : now;
        return Math.Max(0d, (now - start).TotalSeconds);
    }

    private void StartClockIfIdle()
    {
        // Replaces only the idle marker, so a clock that is already running is not restarted on
        // every tick.
        if (_nview != null && _nview.IsValid() && _nview.IsOwner() && ZNet.instance != null && _nview.GetZDO().GetLong(ZdoStartTimeHash, 0L) == IdleStartTime)
        {
            _nview.GetZDO().Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);
        }
    }

    /// <summary>
    /// Stores the leftover seconds and starts a new span at now. Later elapsed time is then added
    /// on top of acc rather than counted twice.
    /// </summary>
    private void RestartClock(float acc)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null) return;
        SetAccumulator(acc);
        _nview.GetZDO().Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);
    }

    private float GetAccumulator()
    {
        if (_nview == null || !_nview.IsValid()) return 0f;
        float value = _nview.GetZDO().GetFloat(ZdoAccTimeHash, 0f);
        return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value;
    }

    private void SetAccumulator(float value)
    {
        if (_nview != null && _nview.IsValid() && _nview.IsOwner())
        {
            _nview.GetZDO().Set(ZdoAccTimeHash, float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value);
        }
    }

    /// <summary>
    /// Clears the carried seconds and marks the clock idle. StartClockIfIdle sets a fresh start
    /// once production becomes possible.
    /// </summary>
    private void ResetProductionClock()
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        SetAccumulator(0f);
        _nview.GetZDO().Set(ZdoStartTimeHash, IdleStartTime);
    }
}
