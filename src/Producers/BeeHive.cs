/*
 * Runs a hive container that turns configured consumable items into honey on the owning peer. Its
 * production clock is kept in the networked object's data, so progress survives reloads and owner
 * changes. A one-second ownership tick starts or stops a one-second production tick. Each
 * production tick adds the elapsed time to the banked time, works out how many batches time, stock
 * and honey room allow, swaps consumables for honey, and writes the leftover time back. Static
 * hooks replace the container's hover name and text, inventory changes mark the hive visuals for a
 * once-per-frame refresh, and static caches are cleared by the ObjectDB and language hooks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenneFen.Producers
{
    internal sealed class BeeHive : MonoBehaviour
    {
        internal const string PrefabName = "mm_prirario_beehive";

        private const string EnabledHiveChildName = "enabled_hive";
        private const string ItemCraftedChildName = "item_crafted";
        private const string SfxChildName = "SFX";

        private const string HoneyPrefabName = "Honey";
        private const string DefaultConsumable = "Dandelion";
        /// <summary>
        /// Caps how many distinct consumable prefab names are parsed from the config; entries past
        /// this count are ignored.
        /// </summary>
        private const int MaxConsumableTypes = 10;

        private const string TokenWorking = "$text_beehive_working";
        private const string TokenNoConsumable = "$text_beehive_no_consumable";
        private const string TokenFull = "$text_beehive_full";

        /// <summary>
        /// Keys for two values in the networked object's data: the production start time as
        /// ZNet-time ticks, and the banked seconds carried between batches.
        /// </summary>
        private static readonly int ZdoStartTimeHash = StringExtensionMethods.GetStableHashCode("mm_beehive_starttime");
        private static readonly int ZdoAccTimeHash = StringExtensionMethods.GetStableHashCode("mm_beehive_acctime");

        /// <summary>
        /// Marks the clock as idle. As ticks, -1 lies below DateTime.MinValue, so the elapsed-time
        /// readers treat it as zero elapsed.
        /// </summary>
        private const long IdleStartTime = -1L;

        /// <summary>
        /// The honey prefab cache is tied to the ObjectDB instance it came from, and it is looked
        /// up again when that instance changes.
        /// </summary>
        private static ItemDrop _honeyItemPrefab;
        private static ObjectDB _resolvedDb;

        /// <summary>
        /// The parsed set is reused for as long as the raw config string equals
        /// _cachedConsumablesRaw.
        /// </summary>
        private static HashSet<string> _consumablePrefabNames = new HashSet<string>(StringComparer.Ordinal);
        private static string _cachedConsumablesRaw;

        /// <summary>
        /// Maps a key built from the config string, the per-batch count and whether ObjectDB exists
        /// to the finished accepted-items hover line.
        /// </summary>
        private readonly static Dictionary<string, string> DisplayCache = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Stays as the generic container token unless Awake finds a non-empty Piece name.
        /// </summary>
        private string _name = "$piece_container";
        private ZNetView _nview;
        private Piece _piece;
        private Container _container;
        /// <summary>
        /// Records whether UpdateBeeHive is scheduled, so the ownership tick starts it once on
        /// gaining ownership and cancels it once on losing it.
        /// </summary>
        private bool _productionTickRunning;

        private GameObject _enabledHive;
        private GameObject _itemCrafted;
        private GameObject _sfx;
        private Inventory _subscribedInventory;
        /// <summary>
        /// Set by inventory change events and consumed in LateUpdate, so several changes in one
        /// frame cause a single visual refresh.
        /// </summary>
        private bool _visualsDirty;

        /// <summary>
        /// Clamps the config values, so a zero or negative per-batch count can never divide by zero
        /// in UpdateBeeHive. For example, a configured 0 seconds becomes 0.1 and a 0 amount becomes
        /// 1.
        /// </summary>
        private static float SecPerBatch => Mathf.Max(0.1f, MainConfig.beehiveSecPerBatch.Value);
        private static int ConsumablePerBatch => Mathf.Max(1, MainConfig.beehiveConsumablePerBatch.Value);
        private static int HoneyPerBatch => Mathf.Max(1, MainConfig.beehiveHoneyPerBatch.Value);
        private static int MaxHoney => Mathf.Max(1, MainConfig.beehiveMaxHoney.Value);

        /// <summary>
        /// The hook looks for a BeeHive on the container or its parents. Containers without one
        /// keep the result they already had.
        /// </summary>
        internal static void OnContainerHoverName(Container container, ref string result)
        {
            BeeHive hive = container.GetComponentInParent<BeeHive>();
            if (hive != null)
            {
                result = hive._name;
            }
        }

        internal static void OnContainerHoverText(Container container, ref string result)
        {
            BeeHive hive = container.GetComponentInParent<BeeHive>();
            if (hive != null)
            {
                result = hive.BuildHoverText();
            }
        }

        /// <summary>
        /// Dropping _resolvedDb forces GetHoneyPrefab to look the prefab up again, and clearing
        /// DisplayCache drops lines built from the old database.
        /// </summary>
        internal static void OnObjectDBAwake()
        {
            _resolvedDb = null;
            _honeyItemPrefab = null;
            DisplayCache.Clear();
        }

        internal static void OnLanguageChanged()
        {
            DisplayCache.Clear();
        }

        private static ItemDrop GetHoneyPrefab()
        {
            ObjectDB db = ObjectDB.instance;
            // Rebinds only when a different ObjectDB instance appears. While ObjectDB is null, the
            // previously cached prefab (possibly null) is returned.
            if (db != null && db != _resolvedDb)
            {
                _resolvedDb = db;
                _honeyItemPrefab = db.GetItemPrefab(HoneyPrefabName)?.GetComponent<ItemDrop>();
            }

            return _honeyItemPrefab;
        }

        private static HashSet<string> GetConsumablePrefabNames()
        {
            string raw = MainConfig.beehiveConsumables?.Value ?? string.Empty;
            if (string.Equals(_cachedConsumablesRaw, raw, StringComparison.Ordinal))
            {
                return _consumablePrefabNames;
            }

            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            // Example: a raw value " A, ,B " yields the set {A, B}. Blank entries are skipped and
            // do not count toward the cap.
            foreach (string entry in raw.Split(','))
            {
                string trimmed = entry.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                set.Add(trimmed);
                if (set.Count >= MaxConsumableTypes)
                {
                    break;
                }
            }

            // An empty or missing config value falls back to the single default consumable, so the
            // set is never empty.
            if (set.Count == 0)
            {
                set.Add(DefaultConsumable);
            }

            _cachedConsumablesRaw = raw;
            _consumablePrefabNames = set;
            return set;
        }

        private static bool IsConsumable(ItemDrop.ItemData item)
        {
            // Matching uses the drop prefab's object name with ordinal, case-sensitive comparison.
            // Items without a drop prefab never match.
            return item.m_dropPrefab != null && GetConsumablePrefabNames().Contains(item.m_dropPrefab.name);
        }

        private static bool IsHoney(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null && item.m_dropPrefab.name == HoneyPrefabName;
        }

        private static string GetLocalizedItemName(string prefabName)
        {
            string key = ObjectDB.instance?.GetItemPrefab(prefabName)
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            // Falls back to the raw prefab name when ObjectDB, the item or its name token is
            // unavailable.
            return !string.IsNullOrEmpty(key) ? Localization.instance.Localize(key) : prefabName;
        }

        private static string GetAcceptedLine()
        {
            HashSet<string> consumables = GetConsumablePrefabNames();
            // The ObjectDB flag in the key ensures that a line built from raw prefab names before
            // ObjectDB existed is rebuilt once localized names can be resolved.
            string cacheKey = _cachedConsumablesRaw + "#" + ConsumablePerBatch + ":"
                + (ObjectDB.instance != null ? "1" : "0");

            if (DisplayCache.TryGetValue(cacheKey, out string cached))
            {
                return cached;
            }

            List<string> names = new List<string>();
            foreach (string prefabName in consumables)
            {
                names.Add(GetLocalizedItemName(prefabName));
            }

            string line = "<color=yellow>" + GetLocalizedItemName(HoneyPrefabName) + "</color>: "
                + ConsumablePerBatch + "x " + string.Join(", ", names);
            DisplayCache[cacheKey] = line;
            return line;
        }

        private static int GetConsumableCount(Inventory inventory)
        {
            // Stacks are summed in a long and the result is clamped to int.MaxValue, so many large
            // stacks cannot overflow the returned int.
            long total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsConsumable(item))
                {
                    total += item.m_stack;
                    if (total >= int.MaxValue)
                    {
                        return int.MaxValue;
                    }
                }
            }

            return (int)total;
        }

        private static bool HasEnoughConsumableForBatch(Inventory inventory)
        {
            return GetConsumableCount(inventory) >= ConsumablePerBatch;
        }

        private static bool TryConsumeConsumable(Inventory inventory, int amountNeeded)
        {
            int remaining = amountNeeded;
            // Iterates over a snapshot list because RemoveItem changes the inventory during the
            // loop.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            foreach (ItemDrop.ItemData item in items)
            {
                if (!IsConsumable(item))
                {
                    continue;
                }

                // Takes from each matching stack in order. For example, needing 3 from stacks of 2
                // and 5 removes 2 and then 1.
                int toTake = Math.Min(item.m_stack, remaining);
                if (toTake > 0 && inventory.RemoveItem(item, toTake))
                {
                    remaining -= toTake;
                }

                if (remaining <= 0)
                {
                    return true;
                }
            }

            // Returns false when matching stacks run out first. Anything already removed in this
            // call stays removed, which is why UpdateBeeHive checks CanProduceOneBatchNow before
            // each batch.
            return false;
        }

        private static bool TryAddHoney(Inventory inventory, int amount)
        {
            ItemDrop honeyPrefab = GetHoneyPrefab();
            if (honeyPrefab == null)
            {
                return false;
            }

            // Builds the honey item from the prefab's item data, with the drop prefab, the
            // requested stack size and quality 1 set. Success is whatever AddItem reports.
            ItemDrop.ItemData item = honeyPrefab.m_itemData.Clone();
            item.m_dropPrefab = honeyPrefab.gameObject;
            item.m_stack = amount;
            item.m_quality = 1;
            return inventory.AddItem(item);
        }

        private static bool CanFitHoney(Inventory inventory)
        {
            ItemDrop honeyPrefab = GetHoneyPrefab();
            // A missing prefab counts as fitting here, because CanProduceOneBatchNow rejects a
            // null honey prefab on its own.
            return honeyPrefab == null || inventory.CanAddItem(honeyPrefab.m_itemData, HoneyPerBatch);
        }

        private int GetHoneyCount()
        {
            Inventory inventory = _container != null ? _container.GetInventory() : null;
            if (inventory == null)
            {
                return 0;
            }

            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsHoney(item))
                {
                    total += item.m_stack;
                }
            }

            return total;
        }

        /// <summary>
        /// The Container may sit on a child object. Timer setup and the ownership tick are
        /// scheduled only when the network view is valid and an inventory exists, so hives failing
        /// this never produce.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            _container = GetComponent<Container>();
            if (_container == null)
            {
                _container = GetComponentInChildren<Container>(true);
            }

            if (_piece != null && !string.IsNullOrEmpty(_piece.m_name))
            {
                _name = _piece.m_name;
            }

            if (_nview != null && _nview.IsValid() && _container != null && _container.GetInventory() != null)
            {
                InitializePersistentTimer();
                // After a one-second delay, ownership is checked every second. This lets
                // production follow the owner when ownership moves between peers.
                InvokeRepeating(nameof(UpdateOwnershipTick), 1f, 1f);
            }
        }

        private void Start()
        {
            _enabledHive = ProducerVisuals.FindChildRecursive(transform, EnabledHiveChildName);
            _itemCrafted = ProducerVisuals.FindChildRecursive(transform, ItemCraftedChildName);
            ProducerVisuals.RouteAudioToSfx(_enabledHive);
            _sfx = _enabledHive != null ? ProducerVisuals.FindChildRecursive(_enabledHive.transform, SfxChildName) : null;
            ApplySfxSetting();

            // The inventory instance is stored so OnDestroy can unsubscribe from exactly the
            // object it subscribed to.
            _subscribedInventory = _container != null ? _container.GetInventory() : null;
            if (_subscribedInventory != null)
            {
                _subscribedInventory.m_onChanged += MarkVisualsDirty;
            }

            UpdateEnabledHiveVisual();
        }

        private void MarkVisualsDirty()
        {
            _visualsDirty = true;
        }

        private void LateUpdate()
        {
            // The flag is cleared before refreshing, so a change raised during the refresh is
            // picked up on the next frame.
            if (_visualsDirty)
            {
                _visualsDirty = false;
                UpdateEnabledHiveVisual();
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

        /// <summary>
        /// Applies the current sound volume and enabled settings to every BeeHive in the scene.
        /// </summary>
        internal static void RefreshAllSfx()
        {
            foreach (BeeHive hive in FindObjectsByType<BeeHive>(FindObjectsSortMode.None))
            {
                hive.ApplySfxSetting();
            }
        }

        private void ApplySfxSetting()
        {
            ProducerVisuals.SetSfxVolume(_sfx, MainConfig.beehiveSoundVolume.Value);
            ProducerVisuals.SetSfxEnabled(_sfx, MainConfig.beehiveSoundEnabled.Value);
        }

        internal static void RefreshAllItemCrafted()
        {
            foreach (BeeHive hive in FindObjectsByType<BeeHive>(FindObjectsSortMode.None))
            {
                hive.UpdateItemCraftedVisual();
            }
        }

        private void UpdateItemCraftedVisual()
        {
            if (_itemCrafted == null)
            {
                return;
            }

            // The honey icon shows only when the setting is on and at least one honey item is
            // stored.
            bool show = MainConfig.beehiveShowIcon.Value && GetHoneyCount() > 0;
            if (_itemCrafted.activeSelf != show)
            {
                _itemCrafted.SetActive(show);
            }
        }

        private void UpdateEnabledHiveVisual()
        {
            UpdateItemCraftedVisual();

            if (_enabledHive == null)
            {
                return;
            }

            Inventory inventory = _container != null ? _container.GetInventory() : null;
            // The active-hive child shows whenever the container holds any item at all, not only
            // consumables.
            bool shouldShow = inventory != null && inventory.NrOfItems() > 0;
            if (_enabledHive.activeSelf != shouldShow)
            {
                // The looping sound is unregistered before the object is deactivated.
                if (!shouldShow)
                {
                    ProducerVisuals.UnregisterLoopingSfx(_enabledHive);
                }

                _enabledHive.SetActive(shouldShow);
            }
        }

        /// <summary>
        /// Only the owner runs UpdateBeeHive, so a single peer consumes items and writes the clock
        /// at a time.
        /// </summary>
        private void UpdateOwnershipTick()
        {
            bool isOwner = _nview != null && _nview.IsValid() && _nview.IsOwner();
            if (isOwner && !_productionTickRunning)
            {
                InvokeRepeating(nameof(UpdateBeeHive), 1f, 1f);
                _productionTickRunning = true;
                return;
            }

            if (!isOwner && _productionTickRunning)
            {
                CancelInvoke(nameof(UpdateBeeHive));
                _productionTickRunning = false;
            }
        }

        private void UpdateBeeHive()
        {
            if (!_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            Inventory inventory = _container.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // When no batch is possible, the clock goes idle and the banked time is cleared, so
            // time spent blocked is not later paid out as instant batches.
            if (!CanProduceOneBatchNow(inventory))
            {
                ResetProductionClock();
                return;
            }

            // Turns an idle clock into a running one that starts now. A running clock keeps its
            // start time.
            StartClockIfIdle();

            float acc = GetAccumulator() + (float)GetElapsedSinceStart();
            // Guards the float-to-int floor against values too large for an int.
            int batchesByTime = acc / SecPerBatch >= int.MaxValue ? int.MaxValue : Mathf.FloorToInt(acc / SecPerBatch);
            int batchesByConsumable = GetConsumableCount(inventory) / ConsumablePerBatch;
            int batchesByRoom = Mathf.Max(0, MaxHoney - GetHoneyCount()) / HoneyPerBatch;
            // Example: with 60 s per batch and 150 s accumulated, time allows 2 batches. Seven
            // consumables at 3 per batch also allow 2. With 9 of 10 honey stored at 1 per batch,
            // room allows 1, so the result is 1 batch.
            int batches = Mathf.Min(batchesByTime, Mathf.Min(batchesByConsumable, batchesByRoom));
            if (batches <= 0)
            {
                return;
            }

            int crafted = 0;
            for (int i = 0; i < batches; i++)
            {
                // Rechecks each batch because every consume and add changes the stock, the honey
                // count and the free slots.
                if (!CanProduceOneBatchNow(inventory))
                {
                    break;
                }

                if (!TryConsumeConsumable(inventory, ConsumablePerBatch) || !TryAddHoney(inventory, HoneyPerBatch))
                {
                    break;
                }

                crafted++;
            }

            // When nothing was crafted, the clock is reset rather than left running with time
            // already counted.
            if (crafted <= 0)
            {
                ResetProductionClock();
                return;
            }

            // The time used by the crafted batches is subtracted and the rest carries over. In the
            // example, 150 - 60 leaves 90 s.
            acc = Mathf.Max(0f, acc - crafted * SecPerBatch);
            // When the hive can no longer produce (out of stock or full), the clock goes idle
            // instead of keeping the leftover time.
            if (!CanProduceOneBatchNow(inventory))
            {
                ResetProductionClock();
                return;
            }

            // The leftover is stored in the accumulator and the start time is set to now, so the
            // next tick adds only time elapsed from this moment.
            RestartClock(acc);
        }

        private bool CanProduceOneBatchNow(Inventory inventory)
        {
            return HasEnoughConsumableForBatch(inventory)
                && !IsFullForProduction(inventory)
                && GetHoneyPrefab() != null;
        }

        /// <summary>
        /// Counts as full when the room under the honey cap is smaller than one batch, or when the
        /// inventory slots cannot take a batch of honey.
        /// </summary>
        private bool IsFullForProduction(Inventory inventory)
        {
            if (Mathf.Max(0, MaxHoney - GetHoneyCount()) < HoneyPerBatch)
            {
                return true;
            }

            return !CanFitHoney(inventory);
        }

        private string BuildHoverText()
        {
            string line = GetAcceptedLine();

            string pieceName = Localization.instance.Localize(_name);
            // Without access, only the name, the accepted-items line and the no-access token are
            // shown, with no status or open prompt.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return Localization.instance.Localize(pieceName + "\n" + line + "\n$piece_noaccess");
            }

            string open = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

            Inventory inventory = _container != null ? _container.GetInventory() : null;
            string statusToken;
            string statusColor = "red";
            // The checks run in order, so a full hive shows the full status even when it is also
            // out of consumables. Only the working status is orange and carries a countdown.
            if (inventory == null)
            {
                statusToken = TokenNoConsumable;
            }
            else if (IsFullForProduction(inventory))
            {
                statusToken = TokenFull;
            }
            else if (!HasEnoughConsumableForBatch(inventory))
            {
                statusToken = TokenNoConsumable;
            }
            else
            {
                statusToken = TokenWorking;
                statusColor = "orange";
            }

            string status = Localization.instance.Localize(statusToken);
            if (statusToken == TokenWorking)
            {
                status += " " + FormatCountdown(GetSecondsUntilNextBatch());
            }

            // The first line reads as the piece name followed by "(stored honey/max honey)".
            return string.Format("{0} - ({1}/{2})\n{3}\n<color={4}>{5}</color>\n{6}",
                pieceName, GetHoneyCount(), MaxHoney, line, statusColor, status, open);
        }

        /// <summary>
        /// Reads the shared clock without requiring ownership, so any peer can show a countdown.
        /// Example: with 60 s per batch, 20 s banked and 15 s elapsed, 25 s remain.
        /// </summary>
        private float GetSecondsUntilNextBatch()
        {
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null)
            {
                return SecPerBatch;
            }

            DateTime now = ZNet.instance.GetTime();
            // When no start time is stored, it defaults to now, which yields zero elapsed. The
            // idle sentinel falls outside the tick range and also yields zero.
            long startTime = _nview.GetZDO().GetLong(ZdoStartTimeHash, now.Ticks);
            double elapsed = startTime < DateTime.MinValue.Ticks || startTime > DateTime.MaxValue.Ticks
                ? 0d
                : Math.Max(0d, (now - new DateTime(startTime)).TotalSeconds);
            double current = GetAccumulator() + elapsed;
            return Mathf.Max(0f, SecPerBatch - (float)current);
        }

        private static string FormatCountdown(float seconds)
        {
            // Seconds are rounded up first. For example, 75.2 becomes "(01:16)" and 3725 becomes
            // "(1:02:05)".
            TimeSpan t = TimeSpan.FromSeconds(Mathf.CeilToInt(seconds));
            return t.TotalHours >= 1d
                ? string.Format("({0}:{1:00}:{2:00})", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format("({0:00}:{1:00})", t.Minutes, t.Seconds);
        }

        private void InitializePersistentTimer()
        {
            // Only the owner writes the initial values, avoiding conflicting writes from other
            // peers.
            if (!_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = _nview.GetZDO();
            // A stored 0 means no start time was ever written. An idle -1 is left in place for
            // StartClockIfIdle to handle.
            if (ZNet.instance != null && zdo.GetLong(ZdoStartTimeHash, 0L) == 0L)
            {
                zdo.Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);
            }

            float acc = zdo.GetFloat(ZdoAccTimeHash, 0f);
            // Repairs a banked time that is NaN, infinite or negative to 0.
            if (float.IsNaN(acc) || float.IsInfinity(acc) || acc < 0f)
            {
                zdo.Set(ZdoAccTimeHash, 0f);
            }
        }

        private double GetElapsedSinceStart()
        {
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null)
            {
                return 0d;
            }

            DateTime now = ZNet.instance.GetTime();
            long startTime = _nview.GetZDO().GetLong(ZdoStartTimeHash, now.Ticks);
            // A stored value outside the DateTime tick range, such as the idle sentinel, is
            // treated as starting now, giving 0 elapsed seconds.
            DateTime started = startTime >= DateTime.MinValue.Ticks && startTime <= DateTime.MaxValue.Ticks
                ? new DateTime(startTime)
                : now;
            return Math.Max(0d, (now - started).TotalSeconds);
        }

        private void StartClockIfIdle()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null)
            {
                return;
            }

            // Only the idle sentinel is replaced, so an ongoing clock is never restarted here.
            if (_nview.GetZDO().GetLong(ZdoStartTimeHash, 0L) == IdleStartTime)
            {
                _nview.GetZDO().Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);
            }
        }

        private void RestartClock(float acc)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null)
            {
                return;
            }

            SetAccumulator(acc);
            _nview.GetZDO().Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);
        }

        private float GetAccumulator()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return 0f;
            }

            float acc = _nview.GetZDO().GetFloat(ZdoAccTimeHash, 0f);
            // Returns 0 in place of invalid stored values, so the sum in UpdateBeeHive stays
            // finite and non-negative.
            return !float.IsNaN(acc) && !float.IsInfinity(acc) && acc >= 0f ? acc : 0f;
        }

        private void SetAccumulator(float value)
        {
            // Writes only as owner, storing 0 in place of NaN, infinite or negative input.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                _nview.GetZDO().Set(ZdoAccTimeHash,
                    float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value);
            }
        }

        /// <summary>
        /// Puts the clock into the idle state: the banked time becomes 0 and the start time becomes
        /// the sentinel, which StartClockIfIdle later replaces with the current time.
        /// </summary>
        private void ResetProductionClock()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            SetAccumulator(0f);
            _nview.GetZDO().Set(ZdoStartTimeHash, IdleStartTime);
        }
    }
}
