// Stands in for the game's items: ItemDrop with its ItemData and SharedData, the player's Inventory grid, and ObjectDB.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public int m_worldLevel;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = string.Empty;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_maxDurability;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }

    /// <summary>Puts items on the ground: a copy of the drop prefab in the world holding them.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject dropped = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = dropped.GetComponent<ItemDrop>();
        // The copy stays only on the new component; the game's DropItem also saves the item data
        // into the dropped object's ZDO, which this stub skips.
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        // This stub prints a line on every drop; the game writes no such line to the console.
        System.Console.WriteLine("Dropped " + amount + " " + Localization.instance.Localize(item.m_shared.m_name) + " on the ground");
        return drop;
    }
}

public partial class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    private static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (!m_inventory.Any(item => item.m_gridPos.x == x && item.m_gridPos.y == y)) return new Vector2i(x, y);
            }
        }
        return null;
    }

    /// <summary>Room for the whole stack: free space on matching stacks plus empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        int free = m_inventory.Where(other => CanStack(other, item)).Sum(other => other.m_shared.m_maxStackSize - other.m_stack);
        int emptySlots = m_width * m_height - m_inventory.Count;
        return free + emptySlots * Math.Max(1, item.m_shared.m_maxStackSize) >= amount;
    }

    /// <summary>Fills matching stacks first, then empty slots; adds nothing and answers false when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int remaining = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory.Where(other => CanStack(other, item)))
        {
            int moved = Math.Min(remaining, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += moved;
            remaining -= moved;
        }
        while (remaining > 0)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Math.Min(remaining, Math.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = FindEmptySlot().Value;
            m_inventory.Add(part);
            remaining -= part.m_stack;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Takes units by item name token from any stacks, as paying a build cost does.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(item => item.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        Changed();
    }

    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed()
    {
        m_onChanged?.Invoke();
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateItemHashes();
    }

    /// <summary>Takes over another database's items, as when the world's database is filled from the start scene's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateItemHashes();
    }

    public void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items.Where(item => item != null))
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}
