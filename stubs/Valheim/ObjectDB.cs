// Stand-in for Valheim's ObjectDB (the registry of item prefabs, recipes and status effects) and its Recipe.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Rebuilds the name-hash index of m_items (items added later are picked up on a miss too).</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (!m_itemByHash.TryGetValue(hash, out GameObject item) || item == null || item.name.GetStableHashCode() != hash)
        {
            // On a miss this stub rebuilds the index and looks again; Valheim's ObjectDB just
            // returns null.
            UpdateRegisters();
            m_itemByHash.TryGetValue(hash, out item);
        }
        return item;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
            if (effect != null && effect.name.GetStableHashCode() == nameHash) return effect;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>Each quality level above the first needs one more station level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}
