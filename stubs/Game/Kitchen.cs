// Stand-in for the game's fermenter, cooking station and crafting station: a plain game, not the real one.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Fermenter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public enum Status { Empty, Fermenting, Exposed, Ready }

    private static readonly int s_content = "Content".GetStableHashCode();

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new();
    public EffectList m_addedEffects = new();
    public EffectList m_tapEffects = new();
    public EffectList m_spawnEffects = new();
    public GameObject m_fermentingObject;
    public GameObject m_readyObject;
    public GameObject m_topObject;
    public Transform m_outputPoint;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
        InvokeRepeating(nameof(SlowUpdate), 0f, 1f);
    }

    /// <summary>Shows the brew's state: fermenting, ready, and the lid while it holds anything.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowUpdate()
    {
        if (!m_nview.IsValid()) return;
        Status status = GetStatus();
        m_fermentingObject?.SetActive(status == Status.Fermenting);
        m_readyObject?.SetActive(status == Status.Ready);
        m_topObject?.SetActive(status != Status.Empty);
    }

    public string GetContent() => m_nview.GetZDO().GetString(s_content);

    private ItemConversion GetConversion(string itemName) =>
        m_conversion.Find(c => c.m_from != null && c.m_from.name == itemName);

    /// <summary>A mead base from the user's inventory starts a brew in an empty fermenter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || item?.m_dropPrefab == null || GetConversion(item.m_dropPrefab.name) == null) return false;
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    private void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty) return;
        m_nview.GetZDO().Set(s_content, itemName);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        m_addedEffects.Create(transform.position, Quaternion.identity);
    }

    /// <summary>Taps a ready brew, or fills an empty fermenter from the user's inventory.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        Status status = GetStatus();
        if (status == Status.Ready) { m_nview.InvokeRPC("RPC_Tap"); return true; }
        if (status != Status.Empty) return false;
        ItemDrop.ItemData item = user.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && GetConversion(i.m_dropPrefab.name) != null);
        return item != null && AddItem(user, item);
    }

    private void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        ItemConversion conversion = GetConversion(GetContent());
        m_nview.GetZDO().Set(s_content, "");
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        m_tapEffects.Create(transform.position, Quaternion.identity);
        if (conversion?.m_to == null) return;
        ItemDrop.DropItem(conversion.m_to.m_itemData, conversion.m_producedItems, m_outputPoint.position, Quaternion.identity);
        m_spawnEffects.Create(m_outputPoint.position, Quaternion.identity);
    }

    public Status GetStatus()
    {
        // Exposed is never returned in this stub, unlike the game, which reports it when the
        // barrel lacks enough cover.
        if (string.IsNullOrEmpty(GetContent())) return Status.Empty;
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    /// <summary>Seconds since the brew started, -1 without one.</summary>
    public double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
        return start == 0L ? -1 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }
}

public partial class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status { NotDone, Done, Burnt }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new();
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public EffectList m_addEffect = new();
    public EffectList m_doneEffect = new();
    public EffectList m_overcookedEffect = new();
    public EffectList m_pickEffector = new();
    public Transform[] m_slots = new Transform[0];
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<Vector3>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        InvokeRepeating(nameof(UpdateCooking), 0f, 1f);
    }

    private ItemConversion GetConversion(string itemName) =>
        m_conversion.Find(c => c.m_from != null && c.m_to != null && (c.m_from.name == itemName || c.m_to.name == itemName));

    /// <summary>The owner cooks each slot by the time passed: done at its cook time, burnt at twice that.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        if (!m_nview.IsValid()) return;
        if (m_nview.IsOwner())
        {
            float dt = (float)GetDeltaTime();
            for (int i = 0; i < m_slots.Length; i++)
            {
                GetSlot(i, out string item, out float time, out Status status, out bool isPlayerTurn);
                ItemConversion conversion = GetConversion(item);
                if (status == Status.Burnt || conversion == null) continue;
                // Time passes here with no fire; the game's cooking station can require a lit fire
                // before any slot cooks.
                time += dt;
                if (status == Status.NotDone && time >= conversion.m_cookTime)
                {
                    (item, status) = (conversion.m_to.name, Status.Done);
                    m_doneEffect.Create(m_slots[i].position, Quaternion.identity);
                }
                else if (status == Status.Done && m_canOvercookItems && m_overCookedItem != null && time >= conversion.m_cookTime * 2f)
                {
                    (item, status) = (m_overCookedItem.name, Status.Burnt);
                    m_overcookedEffect.Create(m_slots[i].position, Quaternion.identity);
                }
                SetSlot(i, item, time, status, isPlayerTurn);
            }
        }
        UpdateVisual(true);
    }

    /// <summary>Seconds since the last call, kept in the ZDO.</summary>
    public double GetDeltaTime()
    {
        DateTime now = ZNet.instance.GetTime();
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, now.Ticks);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, now.Ticks);
        return (now - new DateTime(last)).TotalSeconds;
    }

    /// <summary>Puts the food on its slot (this stand-in has no fire to show).</summary>
    public void UpdateVisual(bool fireLit)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out _);
            SetSlotVisual(i, item);
        }
    }

    private void RPC_SetSlotVisual(long sender, int slot, string item) => SetSlotVisual(slot, item);

    private void SetSlotVisual(int slot, string item)
    {
        Transform at = m_slots[slot];
        if (at.childCount == (item == "" ? 0 : 1) && (item == "" || at.GetChild(0).name == item)) return;
        while (at.childCount > 0) UnityEngine.Object.Destroy(at.GetChild(0).gameObject);
        // An empty object named after the item stands on the slot here, where the game shows the
        // item's own model.
        if (item != "") new GameObject(item).transform.SetParent(at, false);
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool isPlayerTurn)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot);
        cookedTime = zdo.GetFloat("slot" + slot + "_time");
        status = (Status)zdo.GetInt("slot" + slot + "_status");
        isPlayerTurn = zdo.GetInt("slot" + slot + "_turn") != 0;
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool isPlayerTurn)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot + "_time", cookedTime);
        zdo.Set("slot" + slot + "_status", (int)status);
        zdo.Set("slot" + slot + "_turn", isPlayerTurn ? 1 : 0);
    }

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (m_nview.GetZDO().GetString("slot" + i) == "") return i;
        return -1;
    }

    /// <summary>Puts a raw item from the user's inventory (the given one, or the first cookable) on a free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnUseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && m_conversion.Exists(c => c.m_from?.name == i.m_dropPrefab.name));
        if (item?.m_dropPrefab == null || !m_conversion.Exists(c => c.m_from?.name == item.m_dropPrefab.name) || GetFreeSlot() < 0) return false;
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    private void RPC_AddItem(long sender, string itemName)
    {
        int slot = GetFreeSlot();
        if (!m_nview.IsOwner() || slot < 0) return;
        SetSlot(slot, itemName, 0f, Status.NotDone, false);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, itemName);
        m_addEffect.Create(m_slots[slot].position, Quaternion.identity);
    }

    /// <summary>Takes done (or burnt) food off, or puts raw food on.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (!HaveDoneItem()) return OnUseItem(null, user, null);
        m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position);
        return true;
    }

    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out bool isPlayerTurn);
            if (item == "" || status == Status.NotDone) continue;
            SpawnItem(item, i, userPoint, isPlayerTurn);
            SetSlot(i, "", 0f, Status.NotDone, false);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
            return;
        }
    }

    /// <summary>The slot's food lands at the given point.</summary>
    public void SpawnItem(string name, int slot, Vector3 userPoint, bool isPlayerTurn)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return;
        ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, userPoint, Quaternion.identity);
        m_pickEffector.Create(m_slots[slot].position, Quaternion.identity);
    }

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (item != "" && status != Status.NotDone) return true;
        }
        return false;
    }
}

public partial class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new();
    public string m_name = "";
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof;
    public EffectList m_craftItemEffects = new();
    public EffectList m_craftItemDoneEffects = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!m_allStations.Contains(this)) m_allStations.Add(this);
    }

    private void OnDestroy() => m_allStations.Remove(this);

    /// <summary>A station that needs a roof is usable only under a piece above it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckUsable(Player player, bool showMessage)
    {
        // The game judges the roof with its cover check and can also require a lit fire; here one
        // upward ray within 50 units that hits a piece not under this station is enough.
        if (!m_craftRequireRoof || HaveRoof()) return true;
        if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
        return false;
    }

    private bool HaveRoof()
    {
        var hits = new RaycastHit[16];
        int count = Physics.RaycastNonAlloc(transform.position, Vector3.up, hits, 50f, LayerMask.GetMask("piece"));
        for (int i = 0; i < count; i++)
            if (!hits[i].collider.transform.IsChildOf(transform)) return true;
        return false;
    }
}
