// Stand-in for the game's Inventory: a grid (width x height) of ItemData, each item at its m_gridPos.
// Only the members the plug-in uses, doing the plain state change.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;

    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    // The first item of that name (and quality, -1 = any).
    public ItemDrop.ItemData GetItem(string name, int quality = -1)
    {
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) return item;
        return null;
    }

    // How many of that name (quality -1 = any); matching the world level skips items made below it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (Matches(item, name, quality, matchWorldLevel)) count += item.m_stack;
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (var item in m_inventory)
            if (Matches(item, name, -1, matchWorldLevel)) return true;
        return false;
    }

    // Room left in the stacks of that name at that world level.
    public int FindFreeStackSpace(string name, int worldLevel)
    {
        int free = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel)
                free += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return free;
    }

    // Whether the whole amount (-1: the prefab's own stack) fits in the stacks and empty slots.
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        if (stack <= 0) stack = drop.m_itemData.m_stack;
        return Room(drop.m_itemData.m_shared, drop.m_itemData.m_quality, Game.m_worldLevel) >= stack;
    }

    // Adds the amount of the prefab's item if it all fits; false (and nothing added) otherwise.
    public bool AddItem(GameObject prefab, int amount)
    {
        if (amount <= 0 || !CanAddItem(prefab, amount)) return false;
        var like = NewItem(prefab);
        Add(like, amount);
        Changed();
        return true;
    }

    // Adds a new item found in the object database by prefab name, with that quality, variant and
    // crafter; returns the item it went into, or null when it does not fit or is unknown.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null || stack <= 0) return null;
        var like = NewItem(prefab);
        like.m_quality = quality;
        like.m_variant = variant;
        like.m_crafterID = crafterID;
        like.m_crafterName = crafterName;
        like.m_durability = like.GetMaxDurability();
        if (Room(like.m_shared, quality, like.m_worldLevel) < stack) return null;
        var last = Add(like, stack);
        Changed();
        return last;
    }

    // Takes the amount of that name (quality -1 = any), as far as there is any.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = 0; i < m_inventory.Count && amount > 0;)
        {
            var item = m_inventory[i];
            if (!Matches(item, name, itemQuality, worldLevelBased)) { i++; continue; }
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
            else i++;
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var equipped = new List<ItemDrop.ItemData>();
        foreach (var item in m_inventory)
            if (item.m_equipped) equipped.Add(item);
        return equipped;
    }

    // The items on the hotbar: the first row, one per number key 1 to 8.
    public void GetBoundItems(List<ItemDrop.ItemData> bound)
    {
        bound.Clear();
        foreach (var item in m_inventory)
            if (item.m_gridPos.y == 0 && item.m_gridPos.x < 8) bound.Add(item);
    }

    // The items that wear and have lost some durability.
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (var item in m_inventory)
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
    }

    // Reports a change to whoever listens (the game saves and redraws on it).
    internal void Changed()
    {
        m_onChanged?.Invoke();
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
        && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    private static bool Stacks(ItemDrop.ItemData item, ItemDrop.ItemData.SharedData shared, int quality, int worldLevel) =>
        item.m_shared.m_name == shared.m_name && item.m_quality == quality && item.m_worldLevel == worldLevel;

    private int Room(ItemDrop.ItemData.SharedData shared, int quality, int worldLevel)
    {
        int max = Mathf.Max(1, shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (var item in m_inventory)
            if (Stacks(item, shared, quality, worldLevel)) room += Mathf.Max(0, max - item.m_stack);
        return room;
    }

    private static ItemDrop.ItemData NewItem(GameObject prefab)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        item.m_equipped = false;
        item.m_worldLevel = Game.m_worldLevel;
        item.m_durability = item.GetMaxDurability();
        return item;
    }

    // Fills the stacks of the same kind first, then empty slots with copies of `like`.
    private ItemDrop.ItemData Add(ItemDrop.ItemData like, int amount)
    {
        int max = Mathf.Max(1, like.m_shared.m_maxStackSize);
        ItemDrop.ItemData last = null;
        foreach (var item in m_inventory)
        {
            if (amount <= 0) break;
            if (!Stacks(item, like.m_shared, like.m_quality, like.m_worldLevel) || item.m_stack >= max) continue;
            int put = Mathf.Min(max - item.m_stack, amount);
            item.m_stack += put;
            amount -= put;
            last = item;
        }
        while (amount > 0 && GetEmptySlots() > 0)
        {
            var item = like.Clone();
            item.m_stack = Mathf.Min(max, amount);
            item.m_gridPos = FreeSlot();
            amount -= item.m_stack;
            m_inventory.Add(item);
            last = item;
        }
        return last;
    }

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}
