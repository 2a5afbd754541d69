// Stand-in for Jotunn's entities (custom prefabs, items, pieces, status effects, localizations and RPCs).
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPrefab
    {
        public GameObject Prefab { get; }
        public bool FixReference { get; set; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public bool IsValid() => Prefab != null;
    }

    /// <summary>
    /// An item: a given prefab, or a clone (under the prefab root) of a vanilla base prefab. The
    /// config's item values are applied at once; its recipe is made when the item is registered.
    /// </summary>
    public partial class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
        public bool FixReference { get; set; }
        public Recipe Recipe { get; internal set; }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            FixReference = fixReference;
        }

        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, null) { }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig;
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop == null || itemConfig == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.Icons != null) shared.m_icons = itemConfig.Icons;
            if (itemConfig.Weight >= 0f) shared.m_weight = itemConfig.Weight;
            if (itemConfig.StackSize >= 1) shared.m_maxStackSize = itemConfig.StackSize;
        }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;
    }

    /// <summary>
    /// A buildable piece: a given prefab, or a clone of a vanilla piece. Name, description, icon and
    /// category apply at once; table, station and resources when the piece is registered.
    /// </summary>
    public partial class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
        public bool FixReference { get; set; }
        public string PieceTable => PieceConfig?.PieceTable;

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            PieceConfig = pieceConfig;
            if (piecePrefab == null) return;
            Piece = piecePrefab.GetComponent<Piece>() ?? piecePrefab.AddComponent<Piece>();
            Apply();
        }

        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            PieceConfig = pieceConfig;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            if (Piece != null) Apply();
        }

        private void Apply()
        {
            if (PieceConfig == null) return;
            if (PieceConfig.Name != null) Piece.m_name = PieceConfig.Name;
            if (PieceConfig.Description != null) Piece.m_description = PieceConfig.Description;
            if (PieceConfig.Icon != null) Piece.m_icon = PieceConfig.Icon;
            // An unknown category name here only logs a warning and leaves m_category as the
            // prefab had it, whereas Jotunn adds a custom piece category of that name.
            if (!string.IsNullOrEmpty(PieceConfig.Category))
            {
                if (Enum.TryParse(PieceConfig.Category, true, out Piece.PieceCategory category)) Piece.m_category = category;
                else Main.Log.LogWarning($"Piece {PiecePrefab.name}: unknown category {PieceConfig.Category}, using Misc.");
            }
        }

        public bool IsValid() => PiecePrefab != null && Piece != null;
    }

    public partial class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }
    }

    /// <summary>Translations by language; those of English and of the selected language reach the game's Localization.</summary>
    public partial class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (!Translations.TryGetValue(language, out Dictionary<string, string> words))
                Translations[language] = words = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in translations) words[pair.Key] = pair.Value;
            LocalizationManager.Instance.Apply(language, translations);
        }
    }

    /// <summary>
    /// A named RPC with a server and a client handler (coroutines), delivered in process (see
    /// NetworkManager.Send).
    /// </summary>
    public partial class CustomRPC
    {
        public string Name { get; }
        internal Func<long, ZPackage, IEnumerator> OnServerReceive { get; }
        internal Func<long, ZPackage, IEnumerator> OnClientReceive { get; }

        internal CustomRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            Name = name;
            OnServerReceive = serverReceive;
            OnClientReceive = clientReceive;
        }

        public void SendPackage(long target, ZPackage package) => NetworkManager.Instance.Send(this, target, package);
    }
}
