// Stand-in for Valheim's ItemStand (a stand that holds one item, kept in its ZDO, and shows a copy of it).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    [Flags]
    public enum Orientation { None = 0, Wall = 1, Up = 2, Horizontal = 4 }

    [Serializable]
    public class OrientationSettings
    {
        public Orientation m_orientations;
        public Vector3 m_rotation;
    }

    public string m_name = "";
    public Transform m_attachOther;
    public Transform m_dropSpawnPoint;
    public Orientation m_orientationType = Orientation.Wall;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public bool m_canBeRemoved = true;

    private ZNetView m_nview;
    private GameObject m_visualItem;
    private ItemDrop m_visualItemDrop;
    private int m_visualHash;
    private int m_visualVariant;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update() => UpdateVisual();

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    /// <summary>The prefab name of the attached item, empty when the stand is free.</summary>
    public string GetAttachedItem() => Zdo?.GetString("item", "") ?? "";

    public bool HaveAttachment() => GetAttachedItem() != "";

    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item?.m_dropPrefab == null || item.m_dropPrefab.GetComponent<ItemDrop>() == null) return false;
        return m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType);
    }

    /// <summary>Hangs one piece of the item on a free stand: it leaves the user's inventory and is stored in the ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || Zdo == null) return false;
        if (!CanAttach(item))
        {
            user.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
            return true;
        }
        if (item.m_equipped) user.UnequipItem(item, true);
        // The ZDO is written straight away here; Valheim's ItemStand first asks for ownership
        // through an RPC and attaches the item once it owns the ZDO.
        ZDO zdo = Zdo;
        zdo.Set("item", ItemDrop.ItemData.PrefabName(item.m_dropPrefab));
        zdo.Set("variant", item.m_variant);
        zdo.Set("quality", item.m_quality);
        user.GetInventory().RemoveOneItem(item);
        UpdateVisual();
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // No ward check in this stub; Valheim's ItemStand refuses removal inside a ward the user
        // has no access to.
        if (hold || !HaveAttachment() || !m_canBeRemoved) return false;
        DropItem();
        return true;
    }

    /// <summary>Spawns the attached item at the drop point and frees the stand.</summary>
    public void DropItem()
    {
        string name = GetAttachedItem();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab != null)
        {
            Transform at = m_dropSpawnPoint != null ? m_dropSpawnPoint : transform;
            GameObject dropped = UnityEngine.Object.Instantiate(prefab, at.position, at.rotation);
            ItemDrop drop = dropped.GetComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = prefab;
            drop.m_itemData.m_variant = Zdo.GetInt("variant", 0);
            drop.m_itemData.m_quality = Zdo.GetInt("quality", 1);
        }
        Zdo.Set("item", "");
        UpdateVisual();
    }

    private void UpdateVisual()
    {
        ZDO zdo = Zdo;
        if (zdo == null) return;
        string name = zdo.GetString("item", "");
        SetVisualItem(name == "" ? 0 : name.GetStableHashCode(), zdo.GetInt("variant", 0), zdo.GetInt("quality", 1));
    }

    /// <summary>
    /// Shows the item with this hash on the attach point; a zero hash clears it. The same item
    /// and variant keep the present visual.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(int itemHash, int variant, int quality)
    {
        if (itemHash == m_visualHash && variant == m_visualVariant) return;
        m_visualHash = itemHash;
        m_visualVariant = variant;
        if (m_visualItem != null) UnityEngine.Object.Destroy(m_visualItem);
        m_visualItem = null;
        m_visualItemDrop = null;
        if (itemHash == 0) return;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return;
        m_visualItemDrop = prefab.GetComponent<ItemDrop>();
        m_visualItem = VisEquipment.ItemModel(prefab, m_attachOther != null ? m_attachOther : transform);
    }

    public string GetHoverText()
    {
        string text = m_name;
        if (HaveAttachment())
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetAttachedItem()) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) text += " ( " + drop.m_itemData.m_shared.m_name + " )";
            if (m_canBeRemoved) text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take";
        }
        else
            text += "\n[<color=yellow><b>1-8</b></color>] $piece_itemstand_attach";
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => m_name;
}
