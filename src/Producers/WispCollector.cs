namespace FenneFen.Producers;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Auto-collects lured wisps into the Wisplure's chest.
///
/// Once per second the owner checks the wisps within <c>WispSpawner.m_nearbyTreshold</c>
/// of the spawn point, moves each wisp's pickable drop directly into the container, then
/// claims and destroys the wisp through its <see cref="ZNetView"/>. A wisp that does not
/// fit is left alone.
/// </summary>
internal sealed class WispCollector : MonoBehaviour
{
    /// <summary>
    /// Prefab name used to look up the fallback drop and the display name; it is not the localized
    /// item name.
    /// </summary>
    private const string WispPrefabName = "Wisp";

    // Icon child, shown while the chest holds wisps.
    private const string ItemCraftedChildName = "item_crafted";

    // Looping sound child, audible while the chest holds wisps.
    internal const string SfxChildName = "SFX";

    private const float CollectInterval = 1f;

    private ZNetView _nview;
    private WispSpawner _spawner;
    private Container _container;

    private GameObject _itemCrafted;

    private GameObject _sfx;

    // Inventory whose change event is hooked, so the visuals follow its contents.
    private Inventory _subscribedInventory;

    // Set by the inventory change event; the visuals repaint in LateUpdate.
    private bool _visualsDirty;

    internal const int MaxColumns = 8;
    internal const int MaxRows = 4;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _spawner = GetComponent<WispSpawner>();
        _container = GetComponent<Container>();

        // A lure missing any part never starts the timer, so CollectWisps can use these fields
        // without null checks.
        if (_nview == null || !_nview.IsValid() || _spawner == null || _spawner.m_spawnPoint == null || _container == null)
        {
            return;
        }

        // The timer runs on every client; the ownership check inside CollectWisps keeps collection
        // to one peer.
        InvokeRepeating(nameof(CollectWisps), CollectInterval, CollectInterval);
    }

    private void Start()
    {
        _itemCrafted = ProducerVisuals.FindChildRecursive(transform, ItemCraftedChildName);
        _sfx = ProducerVisuals.FindChildRecursive(transform, SfxChildName);
        ProducerVisuals.RouteAudioToSfx(_sfx);

        // GetInventory creates the inventory when it does not exist yet, so its change
        // event can be hooked right away.
        _subscribedInventory = _container != null ? _container.GetInventory() : null;
        if (_subscribedInventory != null)
        {
            _subscribedInventory.m_onChanged += MarkVisualsDirty;
        }

        ApplySize();
        // Paints the state once at spawn, since a chest loaded with wisps raises no change event.
        UpdateVisuals();
    }

    // Live size retune, called by the config handler: the prefab itself (what future
    // spawns read), then every spawned wisplure.
    internal static void RefreshAllSizes()
    {
        Container prefabContainer = Jotunn.Managers.PrefabManager.Instance
            .GetPrefab("mm_prirario_wisplure")?.GetComponent<Container>();
        if (prefabContainer != null)
        {
            // Prefab values only reach lures spawned afterwards; instances that already exist are
            // resized in the loop below.
            prefabContainer.m_width = Columns;
            prefabContainer.m_height = Rows;
        }

        foreach (WispCollector collector in FindObjectsByType<WispCollector>(FindObjectsSortMode.None))
        {
            collector.ApplySize();
        }
    }

    private void ApplySize()
    {
        if (_container == null)
        {
            return;
        }

        _container.m_width = Columns;
        _container.m_height = Rows;

        Inventory inventory = _container.GetInventory();
        if (inventory != null)
        {
            // The live inventory has its own size, separate from the container fields, so both are
            // set.
            inventory.m_width = Columns;
            inventory.SetHeight(Rows);
        }
    }

    // Config values clamped to the chest grid's bounds.
    internal static int Columns => Mathf.Clamp(MainConfig.wisplureContainerColumns.Value, 1, MaxColumns);
    /// <summary>
    /// Config values outside the range are clamped: 0 becomes 1, and 6 rows become 4.
    /// </summary>
    internal static int Rows => Mathf.Clamp(MainConfig.wisplureContainerRows.Value, 1, MaxRows);

    private void MarkVisualsDirty()
    {
        _visualsDirty = true;
    }

    private void LateUpdate()
    {
        if (_visualsDirty)
        {
            // Cleared before repainting, so a change raised during the repaint marks the next
            // frame.
            _visualsDirty = false;
            UpdateVisuals();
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

    // Settings change handler: repaint every spawned lure's pose without entering
    // any container.
    internal static void RefreshAllVisuals()
    {
        foreach (WispCollector collector in FindObjectsByType<WispCollector>(FindObjectsSortMode.None))
        {
            collector.UpdateVisuals();
        }
    }

    private void UpdateVisuals()
    {
        bool hasWisps = GetWispCount() > 0;

        // Icon and loop sound show only while the chest holds wisps and their setting is on.
        if (_itemCrafted != null)
        {
            bool active = MainConfig.wisplureShowIcon.Value && hasWisps;
            if (_itemCrafted.activeSelf != active)
            {
                _itemCrafted.SetActive(active);
            }
        }

        ProducerVisuals.SetSfxVolume(_sfx, MainConfig.wisplureSoundVolume.Value);
        ProducerVisuals.SetSfxEnabled(_sfx,
            MainConfig.wisplureSoundEnabled.Value && hasWisps);
    }

    private int GetWispCount()
    {
        Inventory inventory = _container != null ? _container.GetInventory() : null;
        if (inventory == null)
        {
            return 0;
        }

        return inventory.CountItems(GetWispItemName());
    }

    /// <summary>
    /// Owner tick. Moves the drop of each lured wisp near the spawn point into the chest
    /// and destroys the wisp; stops at the first wisp that does not fit.
    /// </summary>
    private void CollectWisps()
    {
        // Only the owner collects, so two peers never move the same wisp into the chest twice.
        if (!MainConfig.wisplureCollectWisps.Value ||
            !_nview.IsValid() || !_nview.IsOwner())
        {
            return;
        }

        Inventory inventory = _container.GetInventory();
        if (inventory == null)
        {
            return;
        }

        Vector3 center = _spawner.m_spawnPoint.position;
        // Squared radius so each distance check needs no square root; a threshold of 5 gives 25.
        float radiusSqr = _spawner.m_nearbyTreshold * _spawner.m_nearbyTreshold;

        // Snapshot first; TryCollect destroys wisps, which changes the live list.
        // Clear in place after iteration so the scratch stays with its capacity (no GC churn).
        Nearby.Clear();
        foreach (LuredWisp wisp in LuredWisp.m_wisps)
        {
            if (wisp != null && Utils.DistanceSqr(center, wisp.transform.position) < radiusSqr)
            {
                Nearby.Add(wisp);
            }
        }

        foreach (LuredWisp wisp in Nearby)
        {
            if (!TryCollect(wisp, inventory))
            {
                // Once one wisp's drop does not fit, the wisps after it are not tried this tick
                // either.
                break;
            }
        }
        Nearby.Clear();
    }

    private static bool TryCollect(LuredWisp wisp, Inventory inventory)
    {
        ZNetView nview = wisp.m_nview;
        if (nview == null || !nview.IsValid())
        {
            // A wisp with no valid view counts as handled, so the wisps after it are still tried.
            return true;
        }

        GetDrop(wisp, out GameObject itemPrefab, out int amount);

        ItemDrop itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        if (itemDrop == null)
        {
            return false;
        }

        // A clone is stored, so the prefab's shared item data is never changed.
        ItemDrop.ItemData payload = itemDrop.m_itemData.Clone();
        payload.m_dropPrefab = itemPrefab;
        payload.m_stack = amount;

        // Collected wisps enter the chest at quality 1.
        payload.m_quality = 1;

        // Checking CanAddItem first means a full chest rejects the whole stack and no partial
        // amount is added.
        if (!inventory.CanAddItem(payload, amount) || !inventory.AddItem(payload))
        {
            return false;
        }

        wisp.m_despawnEffects.Create(wisp.transform.position, wisp.transform.rotation);
        // Ownership is claimed first so Destroy runs on this peer's side.
        nview.ClaimOwnership();
        nview.Destroy();
        return true;
    }

    private static void GetDrop(LuredWisp wisp, out GameObject itemPrefab, out int amount)
    {
        Pickable pickable = wisp.GetComponent<Pickable>();
        if (pickable != null && pickable.m_itemPrefab != null)
        {
            itemPrefab = pickable.m_itemPrefab;
            // A pickable amount of 0 or less still yields 1 item.
            amount = Mathf.Max(1, pickable.m_amount);
            return;
        }

        itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(WispPrefabName) : null;
        amount = 1;
    }

    private static string GetWispItemName()
    {
        string name = ObjectDB.instance?.GetItemPrefab(WispPrefabName)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
        // Falls back to the raw prefab name when ObjectDB is not loaded, so counting still has a
        // name.
        return string.IsNullOrEmpty(name) ? WispPrefabName : name;
    }

    // Reused per-tick snapshot; see CollectWisps.
    private static readonly List<LuredWisp> Nearby = new List<LuredWisp>();

    /// <summary>
    /// Wisplure hover with its wisp count. Called from the
    /// <see cref="WispSpawner.GetHoverText"/> postfix; only lures carrying the
    /// collector are affected, so stock lures are untouched.
    /// </summary>
    internal static void OnSpawnerHoverText(WispSpawner spawner, ref string result)
    {
        WispCollector collector = spawner.GetComponent<WispCollector>();
        if (collector == null || collector._container == null)
        {
            return;
        }

        // The count is a chest read behind the private-area gate; the access refusal
        // stands alone.
        if (!PrivateArea.CheckAccess(spawner.transform.position, 0f, false, false))
        {
            // A player without access sees only the refusal and never the chest count.
            result += Localization.instance.Localize("\n$piece_noaccess");
            return;
        }

        int count = collector.GetWispCount();
        result += Localization.instance.Localize("\n" + GetWispItemName() + ": " + count + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }
}
