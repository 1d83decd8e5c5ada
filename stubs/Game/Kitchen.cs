// Stand-in for the game's fermenter, cooking station and crafting station: a plain game, not the real one.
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(Humanoid user, ItemDrop.ItemData item) => false;
    public Status GetStatus() => Status.Empty;
    public double GetFermentationTime() => -1;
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnUseItem(Switch caller, Humanoid user, ItemDrop.ItemData item) => false;
    public double GetDeltaTime() => 0;
    public void UpdateVisual(bool fireLit) { }
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool isPlayerTurn)
    {
        itemName = ""; cookedTime = 0f; status = Status.NotDone; isPlayerTurn = false;
    }
    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool isPlayerTurn) { }
    public void SpawnItem(string name, int slot, Vector3 userPoint, bool isPlayerTurn) { }
    public bool HaveDoneItem() => false;
}

public partial class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new();
    public string m_name = "";
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public EffectList m_craftItemEffects = new();
    public EffectList m_craftItemDoneEffects = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!m_allStations.Contains(this)) m_allStations.Add(this);
    }

    private void OnDestroy() => m_allStations.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckUsable(Player player, bool showMessage) => true;
}
