// Stand-in for the game's items, inventories, containers and item database: a plain game, not the
// real one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Runtime.CompilerServices;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    public ZNetView m_nview;

    public partial class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Tool, Trophy, Fish }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_teleportable = true;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_cheated;
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public Vector2i m_gridPos;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
            m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        // Only stack and quality go through the ZDO here; the game keeps more of an item there,
        // such as its durability.
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        Save();
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
        m_nview.GetZDO().Set(ZDOVars.s_quality, m_itemData.m_quality);
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    /// <summary>Drops an item into the world as its prefab's object.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // Only quality and stack are carried to the new drop here, whereas the game gives it a
        // copy of the whole item data.
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData.m_quality = item.m_quality;
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        drop.Save();
        return drop;
    }
}

public class Inventory
{
    public Action m_onChanged;
    public int m_width;
    private int m_height;
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    private void Changed() => m_onChanged?.Invoke();

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    private int FreeRoomFor(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int free = (m_width * m_height - m_inventory.Count) * max;
        return free + m_inventory.Where(i => SameKind(i, item)).Sum(i => Math.Max(0, max - i.m_stack));
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => FreeRoomFor(item) >= (stack < 0 ? item.m_stack : stack);

    /// <summary>Adds the whole stack, filling stacks of the same item first; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize), left = item.m_stack;
        foreach (ItemDrop.ItemData existing in m_inventory.Where(i => SameKind(i, item)))
        {
            int moved = Math.Min(left, max - existing.m_stack);
            if (moved <= 0) continue;
            existing.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, max);
            copy.m_gridPos = FindEmptySlot();
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Adds an item by its prefab name, as the game gives crafted or picked items.</summary>
    public bool AddItem(string prefabName, int stack, int quality)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        if (prefab == null) return false;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        return AddItem(item);
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>Removes an amount of the item with this (shared) name from any of its stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        Changed();
    }

    public int CountItems(string name, int quality = -1) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public ItemDrop.ItemData GetItem(string name) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name);

    public bool HaveItem(string name) => GetItem(name) != null;
}

public partial class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!PrivateArea.CheckAccess(transform.position, 0f, false))
            return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        string fill = m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "";
        return Localization.instance.Localize(m_name + fill + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    /// <summary>The player opens the container (an access check first, as a ward asks).</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // The container opens at once here; the game first asks the container's owner over the
        // network and refuses one already in use.
        if (hold || !PrivateArea.CheckAccess(transform.position)) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class Fish : MonoBehaviour
{
    public class BaitSetting
    {
        public ItemDrop m_bait;
    }

    public List<BaitSetting> m_baits = new();
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        AssetBundle data = GameData.Load();
        m_items.AddRange(data.LoadAllAssets<GameObject>().Where(p => p.GetComponent<ItemDrop>() != null));
        m_recipes.AddRange(data.LoadAllAssets<Recipe>());
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items.Where(i => i != null))
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
            item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith) =>
        m_items.Select(i => i.GetComponent<ItemDrop>())
            .Where(d => d.m_itemData.m_shared.m_itemType == type && d.name.StartsWith(startWith, StringComparison.Ordinal)).ToList();
}
