// Stand-in for Jotunn's ItemManager and PieceManager (custom items with recipes, status effects and pieces handed to the game).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Raised after custom items, recipes and status effects reached ObjectDB.</summary>
        public static event Action OnItemsRegistered;

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            if (!customItem.IsValid()) { Main.Log.LogWarning("Custom item without an ItemDrop prefab was not added."); return false; }
            CustomItem old = GetItem(customItem.ItemPrefab.name);
            // Here a second item with the same prefab name replaces the first. Jotunn's AddItem
            // only warns and returns false, keeping the first item.
            if (old != null)
            {
                Main.Log.LogWarning($"Custom item {old.ItemPrefab.name} is added again; the new one replaces it.");
                Items.Remove(old);
                GameRegistry.RemoveItem(old.ItemPrefab, old.Recipe);
            }
            Items.Add(customItem);
            if (Main.Started) Register(customItem);
            return true;
        }

        public CustomItem GetItem(string itemName) => Items.FirstOrDefault(x => x.ItemPrefab != null && x.ItemPrefab.name == itemName);

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect.StatusEffect == null) { Main.Log.LogWarning("Custom status effect without an effect was not added."); return false; }
            CustomStatusEffect old = StatusEffects.FirstOrDefault(x => x.StatusEffect != null && x.StatusEffect.name == customStatusEffect.StatusEffect.name);
            // Same here: this stub replaces a status effect with the same name, while Jotunn
            // rejects the new one and returns false.
            if (old != null)
            {
                Main.Log.LogWarning($"Custom status effect {old.StatusEffect.name} is added again; the new one replaces it.");
                StatusEffects.Remove(old);
                GameRegistry.RemoveStatusEffect(old.StatusEffect);
            }
            StatusEffects.Add(customStatusEffect);
            if (Main.Started) GameRegistry.AddStatusEffect(customStatusEffect.StatusEffect);
            return true;
        }

        /// <summary>Status effects first (items refer to them), then items, then their recipes (which may need custom items).</summary>
        internal void RegisterAll()
        {
            foreach (CustomStatusEffect effect in StatusEffects) GameRegistry.AddStatusEffect(effect.StatusEffect);
            foreach (CustomItem item in Items) GameRegistry.AddItem(item.ItemPrefab);
            foreach (CustomItem item in Items) RegisterRecipe(item);
        }

        private void Register(CustomItem item)
        {
            GameRegistry.AddItem(item.ItemPrefab);
            RegisterRecipe(item);
        }

        /// <summary>A recipe from the item's config: requirements resolved to items, stations by prefab name.</summary>
        private static void RegisterRecipe(CustomItem item)
        {
            ItemConfig config = item.ItemConfig;
            if (config == null || config.Requirements == null || config.Requirements.Length == 0) return;
            if (item.Recipe == null)
            {
                item.Recipe = ScriptableObject.CreateInstance<Recipe>();
                item.Recipe.name = "Recipe_" + item.ItemPrefab.name;
            }
            Recipe recipe = item.Recipe;
            recipe.m_item = item.ItemDrop;
            recipe.m_amount = config.Amount;
            // The recipe is always enabled and gets no repair station here, while Jotunn takes
            // both from ItemConfig's Enabled and RepairStation.
            recipe.m_enabled = true;
            recipe.m_minStationLevel = config.MinStationLevel;
            recipe.m_craftingStation = GameRegistry.FindStation(config.CraftingStation);
            recipe.m_resources = GameRegistry.Resolve(config.Requirements, item.ItemPrefab.name);
            GameRegistry.AddRecipe(recipe);
        }

        internal static void RaiseItemsRegistered() => Main.Raise(OnItemsRegistered, nameof(OnItemsRegistered));
    }

    public partial class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (!customPiece.IsValid()) { Main.Log.LogWarning("Custom piece without a Piece prefab was not added."); return false; }
            CustomPiece old = GetPiece(customPiece.PiecePrefab.name);
            // A piece with the same prefab name replaces the old one here, while Jotunn's AddPiece
            // warns and returns false.
            if (old != null)
            {
                Main.Log.LogWarning($"Custom piece {old.PiecePrefab.name} is added again; the new one replaces it.");
                Pieces.Remove(old);
                GameRegistry.RemovePiece(old.PiecePrefab, old.PieceTable);
            }
            Pieces.Add(customPiece);
            if (Main.Started) Register(customPiece);
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => Pieces.FirstOrDefault(x => x.PiecePrefab != null && x.PiecePrefab.name == pieceName);

        internal void RegisterAll()
        {
            foreach (CustomPiece piece in Pieces) Register(piece);
        }

        /// <summary>Into ZNetScene and its piece table, with its resources and (if named) crafting station.</summary>
        private static void Register(CustomPiece custom)
        {
            GameObject prefab = custom.PiecePrefab;
            PieceConfig config = custom.PieceConfig;
            GameRegistry.AddPrefab(prefab);
            if (config == null) return;
            if (config.Requirements != null) custom.Piece.m_resources = GameRegistry.Resolve(config.Requirements, prefab.name);
            if (!string.IsNullOrEmpty(config.CraftingStation)) custom.Piece.m_craftingStation = GameRegistry.FindStation(config.CraftingStation);
            if (string.IsNullOrEmpty(config.PieceTable)) return;
            PieceTable table = GameRegistry.FindPieceTable(config.PieceTable);
            if (table == null) { Main.Log.LogWarning($"Piece {prefab.name}: piece table {config.PieceTable} does not exist."); return; }
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            if (!table.m_categories.Contains(custom.Piece.m_category)) table.m_categories.Add(custom.Piece.m_category);
        }
    }
}
