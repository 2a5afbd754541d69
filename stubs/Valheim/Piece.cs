// Stand-in for Valheim's Piece (a buildable piece: name, cost, category, comfort, creator) and its PieceTable.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4,
        Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100
    }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0, UseWorkbench = 1, UsePortal = 2, AllowedInDungeons = 4, Cultivate = 8, Fire = 16
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public bool m_noClipping;
    public bool m_noInWater;
    public bool m_notOnTiltingSurface;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    private ZNetView m_nview;
    private long m_creator;

    /// <summary>
    /// Only the network view is looked up here; the game's Piece does more on wake, such as
    /// registering itself among all pieces.
    /// </summary>
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : m_creator;
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
}
