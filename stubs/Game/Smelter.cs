// Stand-in for the game's smelter (smelter, charcoal kiln, windmill, frost kiln): a plain game, not the real one.
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;

public partial class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new();
    public EffectList m_oreAddedEffects = new();
    public EffectList m_fuelAddedEffects = new();
    public EffectList m_produceEffects = new();
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Transform m_outputPoint;
    public SmokeSpawner m_smokeSpawner;
    public ZNetView m_nview;

    // ZDO keys: fuel, seconds of work done towards the next product, the last update's time,
    // the queue (count and one item name per place) and the processed output kept until emptied.
    private static readonly int s_fuel = "fuel".GetStableHashCode(), s_accTime = "accTime".GetStableHashCode(),
        s_queued = "queued".GetStableHashCode(), s_spawnOre = "SpawnOre".GetStableHashCode(), s_spawnAmount = "SpawnAmount".GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    private ZDO Zdo => m_nview.GetZDO();

    /// <summary>Seconds since the last call, as the network's clock counts them (0 on the first call).</summary>
    public double GetDeltaTime()
    {
        long now = ZNet.instance.GetTime().Ticks, last = Zdo.GetLong(ZDOVars.s_startTime, now);
        Zdo.Set(ZDOVars.s_startTime, now);
        return Math.Max(0.0, new TimeSpan(now - last).TotalSeconds);
    }

    /// <summary>
    /// Works for the time passed: one product each m_secPerProduct while ore and fuel last. A station
    /// whose recipe has no input item (the frost kiln) makes that recipe's product from fuel alone
    /// and drops it at its output.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (!m_nview.IsValid()) return;
        UpdateState();
        if (!m_nview.IsOwner()) return;
        float acc = Zdo.GetFloat(s_accTime) + (float)GetDeltaTime();
        while (CanProduce() && acc >= m_secPerProduct)
        {
            acc -= m_secPerProduct;
            bool fromOre = GetQueueSize() > 0;
            ItemConversion conversion = FuelOnlyConversion();
            if (fromOre)
            {
                string ore = Zdo.GetString("item0");
                for (int i = 1; i < GetQueueSize(); i++) Zdo.Set("item" + (i - 1), Zdo.GetString("item" + i));
                Zdo.Set(s_queued, GetQueueSize() - 1);
                conversion = m_conversion.Find(c => c.m_from != null && c.m_from.name == ore);
            }
            if (m_fuelItem != null) Zdo.Set(s_fuel, GetFuel() - m_fuelPerProduct);
            if (conversion?.m_to != null) QueueProcessed(conversion.m_to.name);
            if (!fromOre) SpawnProcessed();
            m_produceEffects.Create(transform.position, transform.rotation);
        }
        Zdo.Set(s_accTime, CanProduce() ? acc : 0f);
    }

    private bool CanProduce() => GetQueueSize() > 0 && (m_fuelItem == null || GetFuel() >= m_fuelPerProduct) || MakesFromFuel();

    private ItemConversion FuelOnlyConversion() => m_conversion.Find(c => c != null && c.m_from == null && c.m_to != null);

    private bool MakesFromFuel() => m_fuelItem != null && GetFuel() >= m_fuelPerProduct && FuelOnlyConversion() != null;

    private void QueueProcessed(string item)
    {
        if (Zdo.GetString(s_spawnOre) != item) SpawnProcessed();
        Zdo.Set(s_spawnOre, item);
        Zdo.Set(s_spawnAmount, GetProcessedQueueSize() + 1);
    }

    /// <summary>Drops the processed output at the output point.</summary>
    private void SpawnProcessed()
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(Zdo.GetString(s_spawnOre));
        for (int left = GetProcessedQueueSize(); prefab != null && left > 0;)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
            int stack = Math.Min(left, item.m_shared.m_maxStackSize);
            ItemDrop.DropItem(item, stack, (m_outputPoint ? m_outputPoint : transform).position, Quaternion.identity);
            left -= stack;
        }
        Zdo.Set(s_spawnAmount, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsActive() => (m_fuelItem == null || GetFuel() > 0f) && GetQueueSize() > 0 || MakesFromFuel();

    /// <summary>The smoke rises while the station works.</summary>
    public void UpdateState()
    {
        if (m_smokeSpawner != null) m_smokeSpawner.enabled = IsActive();
    }

    public float GetFuel() => Zdo.GetFloat(s_fuel);
    public int GetQueueSize() => Zdo.GetInt(s_queued);
    public int GetProcessedQueueSize() => Zdo.GetInt(s_spawnAmount);
    public bool IsItemAllowed(string itemName) => m_conversion.Exists(c => c.m_from != null && c.m_from.name == itemName);

    /// <summary>The user puts one ore (the held item, or the first allowed one they carry) into the station.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && IsItemAllowed(i.m_dropPrefab.name));
        if (item == null || item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name)) return false;
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    /// <summary>The user puts one fuel item from their inventory into the station.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : null;
        if (fuel == null || (item != null && item.m_shared.m_name != fuel) || !user.GetInventory().HaveItem(fuel)) return false;
        if (GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    /// <summary>The user takes the processed output out.</summary>
    public bool OnEmpty(Switch sw, Humanoid user, bool hold)
    {
        if (hold || GetProcessedQueueSize() <= 0) return false;
        m_nview.InvokeRPC("RPC_EmptyProcessed");
        return true;
    }

    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name)) return;
        Zdo.Set("item" + GetQueueSize(), name);
        Zdo.Set(s_queued, GetQueueSize() + 1);
        m_oreAddedEffects.Create(transform.position, transform.rotation);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        Zdo.Set(s_fuel, GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }

    private void RPC_EmptyProcessed(long sender)
    {
        if (m_nview.IsOwner()) SpawnProcessed();
    }
}
