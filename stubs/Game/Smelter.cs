// Stand-in for the game's smelter (smelter, charcoal kiln, windmill, frost kiln): a plain game, not the real one.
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
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public SmokeSpawner m_smokeSpawner;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsActive() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item) => false;
    public void UpdateState() { }
    public double GetDeltaTime() => 0;
    public float GetFuel() => 0f;
    public int GetQueueSize() => 0;
    public bool IsItemAllowed(string itemName) => m_conversion.Exists(c => c.m_from != null && c.m_from.name == itemName);
}

