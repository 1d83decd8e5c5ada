/*
 * Turns configured consumable items in a container into feathers, on whichever peer owns the
 * networked object. Awake seeds a start time and an accumulator in the ZDO and starts a
 * once-per-second ownership check. That check starts or stops the production tick, so only the
 * owner removes and adds items. Each production tick adds the seconds since the stored start to
 * the accumulator and runs as many whole batches as time, consumables and feather space allow. It
 * then stores the leftover seconds, or marks the clock idle when nothing can be produced. Static
 * hooks replace hover text for containers under a BirdHouse, and inventory change events drive the
 * visual children once per frame.
 */
using UnityEngine;

namespace FenneFen.Producers
{
    // Birdhouse: gives the player feathers from consumables.
    // Each production "batch" consumes ConsumablePerBatch consumable items and produces FeathersPerBatch feathers.
    // Timing is stored in the ZDO so production continues across sessions and owners.
    //
    // Per-batch production rule (configurable):
    //   - consumable: ConsumablePerBatch
    //   - feather:    FeathersPerBatch
    //
    // Storage size = MaxFeathers. Consumption and output sizes are per batch.
    //
    internal sealed class BirdHouse : MonoBehaviour
    {
        // Core timing.
        private static float SecPerBatch => Mathf.Max(0.1f, MainConfig.birdhouseSecPerBatch.Value);

        // Batch sizes and storage limit.
        private static int ConsumablePerBatch => Mathf.Max(1, MainConfig.birdhouseConsumablePerBatch.Value);
        /// <summary>
        /// Config values below 1 are raised to 1; ConsumablePerBatch and FeathersPerBatch are
        /// divisors in UpdateBirdHouse, so the clamp keeps those divisions away from zero.
        /// </summary>
        private static int FeathersPerBatch => Mathf.Max(1, MainConfig.birdhouseFeathersPerBatch.Value);
        /// <summary>
        /// Only feather stacks count against this cap; other items in the container are not
        /// counted.
        /// </summary>
        private static int MaxFeathers => Mathf.Max(1, MainConfig.birdhouseMaxFeathers.Value);

        /// <summary>
        /// Holds network time as DateTime ticks for the open window, or IdleStartTime while idle; a
        /// value of 0 means the key was never written.
        /// </summary>
        private static readonly int ZdoStartTimeHash = StringExtensionMethods.GetStableHashCode("mm_birdhouse_starttime");
        /// <summary>
        /// Seconds of progress carried over from earlier windows, kept as a float so fractional
        /// progress survives a clock restart.
        /// </summary>
        private static readonly int ZdoAccTimeHash = StringExtensionMethods.GetStableHashCode("mm_birdhouse_acctime");

        internal const string PrefabName = "mm_prirario_birdhouse";

        // Prefab child names (stable).
        private const string EnabledBirdboxChildName = "enabled_birdbox";
        private const string ItemCraftedChildName = "item_crafted";
        /// <summary>
        /// Looked up only beneath the enabled birdbox child, not from the root.
        /// </summary>
        private const string SfxChildName = "SFX";

        // Item names.
        private const string FeatherPrefabName = "Feathers";

        // Configured consumables: comma-separated list.
        private const string DefaultConsumable = "TurnipSeeds";
        /// <summary>
        /// Cap on distinct consumable names kept from the config list; entries after the cap is
        /// reached are ignored.
        /// </summary>
        private const int MaxConsumableTypes = 10;

        // Localization tokens.
        private const string TokenWorking = "$text_birdhouse_working";
        private const string TokenNoConsumable = "$text_birdhouse_no_consumable";
        private const string TokenFull = "$text_birdhouse_full";

        // -1 = idle (no production window in progress). >=0 = a window is open.
        private const long IdleStartTime = -1L;

        // Cached ItemDrop references (resolved once after ObjectDB loads).
        private static ItemDrop _featherItemPrefab;
        /// <summary>
        /// The ObjectDB instance the feather prefab was last resolved against; a different instance
        /// forces a fresh lookup.
        /// </summary>
        private static ObjectDB _resolvedDb;

        // Cached consumable list parsed from config. Re-parsed only when the raw
        // string changes (i.e. the user actually edits the config).
        private static string _cachedConsumablesRaw;
        /// <summary>
        /// Swapped for a freshly built set when the raw config string changes, rather than edited
        /// in place.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> _consumablePrefabNames
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        // Display caches.
        private static readonly System.Collections.Generic.Dictionary<string, string> DisplayCache
            = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

        // Called when any container's hover name is computed.
        internal static void OnContainerHoverName(Container container, ref string result)
        {
            // Runs for every container; GetComponentInParent searches the container's own object
            // and its ancestors, so containers not under a BirdHouse keep the incoming result.
            BirdHouse bh = container.GetComponentInParent<BirdHouse>();
            if (bh == null) return;
            result = bh._name;
        }

        // Called when any container's hover text is computed.
        internal static void OnContainerHoverText(Container container, ref string result)
        {
            // Same lookup as the hover name; only birdhouse containers get their text from
            // BuildHoverText.
            BirdHouse bh = container.GetComponentInParent<BirdHouse>();
            if (bh == null) return;
            result = bh.BuildHoverText();
        }

        // Called after ObjectDB.Awake so cached item refs get re-resolved on next use.
        internal static void OnObjectDBAwake()
        {
            // Nulling _resolvedDb makes the next GetFeatherPrefab call look up the prefab again,
            // and clearing DisplayCache drops lines built from old item names.
            _resolvedDb = null;
            _featherItemPrefab = null;
            DisplayCache.Clear();
        }

        // Called when the game language changes.
        internal static void OnLanguageChanged() => DisplayCache.Clear();

        //
        // HELPERS
        //

        private static ItemDrop GetFeatherPrefab()
        {
            // Re-resolves only when ObjectDB.instance exists and differs from the last one seen;
            // with no ObjectDB the cached value, possibly null, is returned.
            ObjectDB db = ObjectDB.instance;
            if (db != null && db != _resolvedDb)
            {
                _resolvedDb = db;
                // A missing feather prefab leaves null here, which CanProduceOneBatchNow treats as
                // unable to produce.
                _featherItemPrefab = db.GetItemPrefab(FeatherPrefabName)?.GetComponent<ItemDrop>();
            }
            return _featherItemPrefab;
        }

        private static System.Collections.Generic.HashSet<string> GetConsumablePrefabNames()
        {
            // A null config entry becomes an empty string, which falls through to
            // DefaultConsumable below.
            string raw = MainConfig.birdhouseConsumables?.Value ?? string.Empty;
            // An ordinal match with the last raw string returns the cached set without reparsing.
            if (string.Equals(_cachedConsumablesRaw, raw, System.StringComparison.Ordinal))
                return _consumablePrefabNames;

            System.Collections.Generic.HashSet<string> names
                = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            string[] tokens = raw.Split(',');
            for (int i = 0; i < tokens.Length; i++)
            {
                string name = tokens[i].Trim();
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Add returns false for duplicates, so they neither count toward the cap nor
                // trigger it. Example: "A, ,B,A" yields {A, B}, and the blank token is skipped
                // after trimming.
                if (names.Add(name) && names.Count >= MaxConsumableTypes) break;
            }
            // An empty or all-blank config still yields one accepted consumable.
            if (names.Count == 0) names.Add(DefaultConsumable);

            _cachedConsumablesRaw = raw;
            _consumablePrefabNames = names;
            return names;
        }

        private static bool IsConsumable(ItemDrop.ItemData item)
        {
            // Matched case-sensitively on the drop prefab name; items without a drop prefab never
            // count.
            return item.m_dropPrefab != null && GetConsumablePrefabNames().Contains(item.m_dropPrefab.name);
        }

        private static bool IsFeather(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null && item.m_dropPrefab.name == FeatherPrefabName;
        }

        // Returns the localized display name for an item prefab. Falls back to the
        // raw prefab name when ObjectDB or the item is unavailable.
        private static string GetLocalizedItemName(string prefabName)
        {
            string rawName = ObjectDB.instance?.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            // When ObjectDB, the item or its shared name is missing, the raw prefab name is shown
            // without localization.
            return string.IsNullOrEmpty(rawName) ? prefabName : Localization.instance.Localize(rawName);
        }

        // Returns a truthful list of what this birdhouse accepts.
        private static string GetAcceptedLine()
        {
            System.Collections.Generic.HashSet<string> consumableNames = GetConsumablePrefabNames();
            // GetConsumablePrefabNames runs first so _cachedConsumablesRaw is current. The key
            // also holds the batch size and whether ObjectDB exists, so a line built from fallback
            // prefab names is rebuilt once ObjectDB loads. Example: "TurnipSeeds" at 3 per batch
            // with ObjectDB loaded gives "TurnipSeeds#3:1".
            string cacheKey = (_cachedConsumablesRaw ?? string.Empty) + "#" + ConsumablePerBatch + ":" + (ObjectDB.instance != null ? "1" : "0");
            if (DisplayCache.TryGetValue(cacheKey, out string cached)) return cached;

            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (string prefabName in consumableNames)
                names.Add(GetLocalizedItemName(prefabName));
            string featherLabel = GetLocalizedItemName(FeatherPrefabName);

            // Yellow feather name, a colon, the per-batch count with "x", then the comma-joined
            // consumable names; their order follows HashSet enumeration, not config order.
            string line = "<color=yellow>" + featherLabel + "</color>: " + ConsumablePerBatch + "x " + string.Join(", ", names);
            DisplayCache[cacheKey] = line;
            return line;
        }

        // Sum of all consumable-matching stacks in the given inventory.
        private static int GetConsumableCount(Inventory inventory)
        {
            // Summed in a long and clamped to int.MaxValue so many large stacks cannot overflow
            // the int result.
            long total = 0L;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!IsConsumable(item)) continue;
                total += item.m_stack;
                if (total >= int.MaxValue) return int.MaxValue;
            }
            return (int)total;
        }

        private static bool HasEnoughConsumableForBatch(Inventory inventory)
        {
            return GetConsumableCount(inventory) >= ConsumablePerBatch;
        }

        // Consumes up to 'amountNeeded' consumable items from inventory.
        private static bool TryConsumeConsumable(Inventory inventory, int amountNeeded)
        {
            int remaining = amountNeeded;
            // Iterates over a copy because RemoveItem changes the inventory during the loop.
            // Stacks are drained in inventory order; when they total less than amountNeeded, false
            // is returned and items already removed stay removed.
            foreach (ItemDrop.ItemData item in new System.Collections.Generic.List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (!IsConsumable(item)) continue;
                int take = System.Math.Min(item.m_stack, remaining);
                // remaining drops only when RemoveItem reports success.
                if (take > 0 && inventory.RemoveItem(item, take))
                    remaining -= take;
                if (remaining <= 0) return true;
            }
            return false;
        }

        // Adds 'amount' feathers (quality 1) to inventory.
        private static bool TryAddFeathers(Inventory inventory, int amount)
        {
            ItemDrop prefab = GetFeatherPrefab();
            if (prefab == null) return false;

            // Stack, quality and drop prefab are set on the clone, not on the prefab's own
            // m_itemData object.
            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            item.m_dropPrefab = prefab.gameObject;
            item.m_stack = amount;
            item.m_quality = 1;
            // UpdateBirdHouse stops its batch loop when this returns false.
            return inventory.AddItem(item);
        }

        private static bool CanFitFeathers(Inventory inventory)
        {
            ItemDrop feather = GetFeatherPrefab();
            // Returns true when the feather prefab can't be resolved; CanProduceOneBatchNow checks
            // the prefab separately, so production still stops then.
            return feather == null || inventory.CanAddItem(feather.m_itemData, FeathersPerBatch);
        }

        private int GetFeatherCount()
        {
            // Sums feather stacks in this instance's own container; returns 0 with no container or
            // inventory.
            Inventory inventory = _container != null ? _container.GetInventory() : null;
            if (inventory == null) return 0;
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsFeather(item)) total += item.m_stack;
            }
            return total;
        }

        //
        // LIFECYCLE
        //

        private string _name = "$piece_container";

        private ZNetView _nview;
        private Piece _piece;
        private Container _container;

        /// <summary>
        /// Prevents a second UpdateBirdHouse repeat from being scheduled while one is already
        /// running.
        /// </summary>
        private bool _productionTickRunning;

        // Visual child refs resolved in Start() after the full prefab hierarchy is available.
        private GameObject _enabledBirdbox;
        private GameObject _itemCrafted;
        private GameObject _sfx;
        /// <summary>
        /// Kept so OnDestroy unsubscribes from the same inventory object that Start subscribed to.
        /// </summary>
        private Inventory _subscribedInventory;
        /// <summary>
        /// Set by inventory change events and cleared in LateUpdate, so several changes in one
        /// frame cause a single visual refresh.
        /// </summary>
        private bool _visualsDirty;


        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            _container = GetComponent<Container>();

            // Falls back to a Container on a child, including inactive ones, when the root has
            // none.
            if (_container == null)
                _container = GetComponentInChildren<Container>(includeInactive: true);

            // The piece's name token, when set, replaces the generic container token used in the
            // hover name and title.
            if (_piece != null && !string.IsNullOrEmpty(_piece.m_name))
                _name = _piece.m_name;

            // Without a valid network view and a container inventory, no timer is set up and no
            // ticks are scheduled, so this instance never produces.
            if (_nview != null
                && _nview.IsValid()
                && _container != null
                && _container.GetInventory() != null)
            {
                InitializePersistentTimer();
                InvokeRepeating(nameof(UpdateOwnershipTick), 1f, 1f);
            }
        }

        private void Start()
        {
            // Children are found by name anywhere below the root; missing ones stay null and the
            // visual methods skip them.
            _enabledBirdbox = ProducerVisuals.FindChildRecursive(transform, EnabledBirdboxChildName);
            _itemCrafted = ProducerVisuals.FindChildRecursive(transform, ItemCraftedChildName);
            ProducerVisuals.RouteAudioToSfx(_enabledBirdbox);
            _sfx = _enabledBirdbox != null
                ? ProducerVisuals.FindChildRecursive(_enabledBirdbox.transform, SfxChildName)
                : null;
            ApplySfxSetting();
            // The closing UpdateEnabledBirdboxVisual call syncs the visuals with contents already
            // present when Start runs.
            _subscribedInventory = _container != null ? _container.GetInventory() : null;
            if (_subscribedInventory != null)
                _subscribedInventory.m_onChanged += MarkVisualsDirty;
            UpdateEnabledBirdboxVisual();
        }

        private void MarkVisualsDirty() => _visualsDirty = true;

        private void LateUpdate()
        {
            if (!_visualsDirty) return;
            _visualsDirty = false;
            UpdateEnabledBirdboxVisual();
        }

        private void OnDestroy()
        {
            if (_subscribedInventory != null)
            {
                _subscribedInventory.m_onChanged -= MarkVisualsDirty;
                _subscribedInventory = null;
            }
        }

        // Finds every live BirdHouse instance in the scene and re-applies the SFX settings
        // so the in-game values always reflect the latest config.
        internal static void RefreshAllSfx()
        {
            // Scans the whole scene on each call and updates every live instance, including ones
            // owned by other peers.
            foreach (BirdHouse bh in FindObjectsByType<BirdHouse>(FindObjectsSortMode.None))
                bh.ApplySfxSetting();
        }

        private void ApplySfxSetting()
        {
            ProducerVisuals.SetSfxVolume(_sfx, MainConfig.birdhouseSoundVolume.Value);
            ProducerVisuals.SetSfxEnabled(_sfx, MainConfig.birdhouseSoundEnabled.Value);
        }

        // Re-applies the show-icon setting on every live BirdHouse instance.
        internal static void RefreshAllItemCrafted()
        {
            foreach (BirdHouse bh in FindObjectsByType<BirdHouse>(FindObjectsSortMode.None))
                bh.UpdateItemCraftedVisual();
        }

        private void UpdateItemCraftedVisual()
        {
            if (_itemCrafted == null) return;
            // The icon shows only when the option is on and at least one feather is present.
            bool show = MainConfig.birdhouseShowIcon.Value && GetFeatherCount() > 0;
            if (_itemCrafted.activeSelf != show) _itemCrafted.SetActive(show);
        }

        private void UpdateEnabledBirdboxVisual()
        {
            UpdateItemCraftedVisual();

            if (_enabledBirdbox == null) return;
            Inventory inv = _container != null ? _container.GetInventory() : null;
            // Any item counts, not just consumables or feathers, so the birdbox child shows
            // whenever the container holds anything.
            bool hasItems = inv != null && inv.NrOfItems() > 0;
            if (_enabledBirdbox.activeSelf != hasItems)
            {
                // Looping sound is unregistered before the child is hidden; nothing changes unless
                // the active state actually differs.
                if (!hasItems) ProducerVisuals.UnregisterLoopingSfx(_enabledBirdbox);
                _enabledBirdbox.SetActive(hasItems);
            }
        }

        //
        // OWNERSHIP TICK (1 Hz)
        //

        private void UpdateOwnershipTick()
        {
            // Ownership can move between peers, so it is rechecked each second: gaining it
            // schedules UpdateBirdHouse after one second, losing it cancels that schedule.
            bool owned = _nview != null && _nview.IsValid() && _nview.IsOwner();
            if (owned && !_productionTickRunning)
            {
                InvokeRepeating(nameof(UpdateBirdHouse), 1f, 1f);
                _productionTickRunning = true;
            }
            else if (!owned && _productionTickRunning)
            {
                CancelInvoke(nameof(UpdateBirdHouse));
                _productionTickRunning = false;
            }
        }

        //
        // PRODUCTION TICK (each second, owner-only)
        //

        private void UpdateBirdHouse()
        {
            // Re-checked here because ownership can change between ownership checks.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;

            Inventory inv = _container.GetInventory();
            if (inv == null) return;

            // With no possible batch the clock goes idle and the accumulator is zeroed, so time
            // spent empty or full never counts later.
            if (!CanProduceOneBatchNow(inv))
            {
                ResetProductionClock();
                return;
            }

            // A new window starts from now only if the clock was idle; a running window keeps its
            // start.
            StartClockIfIdle();
            float acc = GetAccumulator() + (float)GetElapsedSinceStart();

            // Compared against int.MaxValue before flooring so a very long elapsed time cannot
            // overflow the int conversion.
            int elapsedBatches = acc / SecPerBatch >= int.MaxValue
                ? int.MaxValue
                : Mathf.FloorToInt(acc / SecPerBatch);

            int consumableBatches  = GetConsumableCount(inv) / ConsumablePerBatch;
            int spaceBatches = Mathf.Max(0, MaxFeathers - GetFeatherCount()) / FeathersPerBatch;
            // Example: SecPerBatch 60, accumulator 10 and 130 s since start give acc 140 and 2
            // elapsed batches. 7 consumables at 3 per batch give 2, and MaxFeathers 10 with 5 held
            // at 2 per batch gives 2. So batches is 2, and 140 - 120 = 20 s carry forward.
            int batches = Mathf.Min(elapsedBatches, Mathf.Min(consumableBatches, spaceBatches));

            if (batches <= 0) return;

            // Consume consumable + add feathers together per batch (atomic per batch).
            int produced = 0;
            for (int i = 0; i < batches; i++)
            {
                // Each batch re-checks the same three conditions, then removes consumables before
                // adding feathers; produced counts only batches that finished all steps.
                if (!CanProduceOneBatchNow(inv)) break;
                if (!TryConsumeConsumable(inv, ConsumablePerBatch)) break;
                if (!TryAddFeathers(inv, FeathersPerBatch))
                {
                    // Defensive (should never happen after the space check above).
                    break;
                }
                produced++;
            }

            if (produced <= 0)
            {
                ResetProductionClock();
                return;
            }

            // Carry leftover time so fractional progress isn't lost.
            acc = Mathf.Max(0f, acc - (produced * SecPerBatch));

            // If nothing more can be produced the leftover seconds are discarded and the clock
            // idles; otherwise the clock restarts from now with the leftover stored.
            if (!CanProduceOneBatchNow(inv))
            {
                ResetProductionClock();
                return;
            }

            RestartClock(acc);
        }

        // True when a new batch could produce one feather set this tick.
        private bool CanProduceOneBatchNow(Inventory inventory)
        {
            // Requires one batch's worth of consumables, room for FeathersPerBatch under
            // MaxFeathers and in the inventory grid, and a resolvable feather prefab.
            return HasEnoughConsumableForBatch(inventory)
                && !IsFullForProduction(inventory)
                && GetFeatherPrefab() != null;
        }

        private bool IsFullForProduction(Inventory inventory)
        {
            // Example: MaxFeathers 10 with 9 held and FeathersPerBatch 2 leaves headroom 1, so
            // this is full; a grid with no room also counts as full.
            if (Mathf.Max(0, MaxFeathers - GetFeatherCount()) < FeathersPerBatch) return true;
            return !CanFitFeathers(inventory);
        }

        private string BuildHoverText()
        {
            string accepted = GetAcceptedLine();
            // Localized here; the no-access branch runs it through Localize again together with
            // the accepted line and the no-access token.
            string title = Localization.instance.Localize(_name);

            // Show the container prompt to players with access,
            // and pure info plus a no-access note to everyone else.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
                return Localization.instance.Localize(title + "\n" + accepted + "\n$piece_noaccess");
            // Players failing the private-area check returned above, without this prompt or a
            // status line.
            string openPrompt = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

            Inventory inv = _container != null ? _container.GetInventory() : null;

            string statusToken;
            string statusColor = "red";
            // Priority runs: no inventory, then full, then too few consumables, then working. A
            // full birdhouse shows the full token even when it also lacks consumables, and only
            // the working state is orange with a countdown.
            if (inv == null) statusToken = TokenNoConsumable;
            else if (IsFullForProduction(inv)) statusToken = TokenFull;
            else if (!HasEnoughConsumableForBatch(inv)) statusToken = TokenNoConsumable;
            else
            {
                statusToken = TokenWorking;
                statusColor = "orange";
            }
            string status = Localization.instance.Localize(statusToken);
            if (statusToken == TokenWorking)
                status += " " + FormatCountdown(GetSecondsUntilNextBatch());

            // Example layout: "Title - (5/10)", then the accepted line, the colored status and the
            // open prompt.
            return string.Format(
                "{0} - ({1}/{2})\n{3}\n<color={4}>{5}</color>\n{6}",
                title, GetFeatherCount(), MaxFeathers, accepted,
                statusColor, status, openPrompt);
        }

        // Seconds remaining until the next batch completes, based on the stored production clock
        // (or SecPerBatch when unavailable). Never negative.
        private float GetSecondsUntilNextBatch()
        {
            // Without a network view or ZNet, a full batch duration is reported.
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null) return SecPerBatch;

            System.DateTime now = ZNet.instance.GetTime();
            // A missing key defaults to now, giving 0 elapsed; the idle marker -1 is below
            // DateTime.MinValue.Ticks, so it also gives 0 and the result is SecPerBatch minus the
            // accumulator.
            long start = _nview.GetZDO().GetLong(ZdoStartTimeHash, now.Ticks);
            double elapsed = (start >= System.DateTime.MinValue.Ticks && start <= System.DateTime.MaxValue.Ticks)
                ? System.Math.Max(0.0, (now - new System.DateTime(start)).TotalSeconds)
                : 0.0;
            double total = GetAccumulator() + elapsed;
            // Example: SecPerBatch 60, accumulator 20 and 25 s since start leave 15 s; progress
            // past the batch length clamps to 0.
            return Mathf.Max(0f, SecPerBatch - (float)total);
        }

        // mm:ss, or h:mm:ss once it reaches an hour.
        private static string FormatCountdown(float seconds)
        {
            // Rounded up to whole seconds first. Example: 95.3 becomes 96 and shows "(01:36)";
            // 3725.2 becomes 3726 and shows "(1:02:06)".
            System.TimeSpan t = System.TimeSpan.FromSeconds(Mathf.CeilToInt(seconds));
            return t.TotalHours >= 1
                ? $"({(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00})"
                : $"({t.Minutes:00}:{t.Seconds:00})";
        }

        //
        // PERSISTENT PRODUCTION TIMER
        //

        private void InitializePersistentTimer()
        {
            // Only the owner writes. A start value of 0 means never set and gets the current
            // network time; an idle marker or existing start is left alone.
            if (!_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();

            if (ZNet.instance != null && zdo.GetLong(ZdoStartTimeHash, 0L) == 0L)
                zdo.Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);

            float acc = zdo.GetFloat(ZdoAccTimeHash, 0f);
            // A stored accumulator that is NaN, infinite or negative is reset to 0.
            if (float.IsNaN(acc) || float.IsInfinity(acc) || acc < 0f)
                zdo.Set(ZdoAccTimeHash, 0f);
        }

        private double GetElapsedSinceStart()
        {
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null) return 0.0;
            ZDO zdo = _nview.GetZDO();

            System.DateTime now = ZNet.instance.GetTime();
            // Missing or out-of-range values, the idle marker included, count as starting now and
            // give 0 seconds.
            long start = zdo.GetLong(ZdoStartTimeHash, now.Ticks);
            System.DateTime startTime = start >= System.DateTime.MinValue.Ticks && start <= System.DateTime.MaxValue.Ticks
                ? new System.DateTime(start)
                : now;

            // Clamped so a start later than the current network time never yields negative
            // progress.
            return System.Math.Max(0.0, (now - startTime).TotalSeconds);
        }

        private void StartClockIfIdle()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null) return;
            ZDO zdo = _nview.GetZDO();
            // Only the idle marker triggers a new start; a running window keeps its start, so
            // elapsed time keeps growing across ticks.
            if (zdo.GetLong(ZdoStartTimeHash, 0L) == IdleStartTime) zdo.Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);
        }

        private void RestartClock(float acc)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null) return;
            // The leftover is stored before the start moves to now, so it carries into the new
            // window while elapsed restarts from zero.
            SetAccumulator(acc);
            _nview.GetZDO().Set(ZdoStartTimeHash, ZNet.instance.GetTime().Ticks);
        }

        private float GetAccumulator()
        {
            if (_nview == null || !_nview.IsValid()) return 0f;
            float raw = _nview.GetZDO().GetFloat(ZdoAccTimeHash, 0f);
            // Invalid stored values read as 0, matching the values SetAccumulator refuses to
            // write.
            return !float.IsNaN(raw) && !float.IsInfinity(raw) && raw >= 0f ? raw : 0f;
        }

        private void SetAccumulator(float value)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            _nview.GetZDO().Set(ZdoAccTimeHash, float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value);
        }

        private void ResetProductionClock()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            SetAccumulator(0f);
            // Idle marker plus a zero accumulator; the next tick that can produce opens a fresh
            // window through StartClockIfIdle.
            _nview.GetZDO().Set(ZdoStartTimeHash, IdleStartTime);
        }
    }
}
