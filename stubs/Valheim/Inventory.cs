// Stand-in for Valheim's Inventory (a grid of item slots; stacks of the same item merge up to their stack size).
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private string m_name;
    private int m_width;
    private int m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    /// <summary>Whether stack pieces of the item (its own stack when negative) fit in open stacks and empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (SameKind(other, item)) room += Mathf.Max(0, max - other.m_stack);
        return room >= stack;
    }

    /// <summary>
    /// Adds the item: it tops up open stacks of the same kind first, then takes empty slots. What
    /// does not fit stays on the given item (its m_stack is lowered) and false is returned.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack == 0) break;
            if (other == item || !SameKind(other, item) || other.m_stack >= max) continue;
            int move = Mathf.Min(max - other.m_stack, item.m_stack);
            other.m_stack += move;
            item.m_stack -= move;
        }
        while (item.m_stack > 0 && GetEmptySlots() > 0)
        {
            if (item.m_stack <= max)
            {
                item.m_equipped = false;
                m_inventory.Add(item);
                return true;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            part.m_equipped = false;
            m_inventory.Add(part);
            item.m_stack -= max;
        }
        return item.m_stack == 0;
    }

    /// <summary>Adds amount pieces of an item prefab (a fresh copy of its item data).</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        return m_inventory.Remove(item);
    }

    /// <summary>Takes amount pieces from the item's stack; the item leaves the inventory at zero.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>Takes amount pieces of the named item across its stacks.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
}
