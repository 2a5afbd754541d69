// Stand-in for the part of Jotunn that writes into the game's registries (ZNetScene, ObjectDB, piece tables) and reads them by name.
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Managers
{
    internal static partial class GameRegistry
    {
        internal static GameObject FindPrefab(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        internal static StatusEffect FindStatusEffect(string name) =>
            ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;

        internal static void AddPrefab(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null) return;
            List<GameObject> list = prefab.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
            if (!list.Contains(prefab)) list.Add(prefab);
        }

        internal static void RemovePrefab(GameObject prefab)
        {
            if (ZNetScene.instance == null) return;
            ZNetScene.instance.m_prefabs.Remove(prefab);
            ZNetScene.instance.m_nonNetViewPrefabs.Remove(prefab);
        }

        internal static void AddItem(GameObject prefab)
        {
            AddPrefab(prefab);
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items.Contains(prefab)) return;
            db.m_items.Add(prefab);
            db.UpdateRegisters();
        }

        internal static void RemoveItem(GameObject prefab, Recipe recipe)
        {
            RemovePrefab(prefab);
            if (ObjectDB.instance == null) return;
            ObjectDB.instance.m_items.Remove(prefab);
            ObjectDB.instance.m_recipes.Remove(recipe);
            ObjectDB.instance.UpdateRegisters();
        }

        internal static void RemoveStatusEffect(StatusEffect effect) => ObjectDB.instance?.m_StatusEffects.Remove(effect);

        internal static void RemovePiece(GameObject prefab, string tableName)
        {
            RemovePrefab(prefab);
            if (!string.IsNullOrEmpty(tableName)) FindPieceTable(tableName)?.m_pieces.Remove(prefab);
        }

        internal static void AddRecipe(Recipe recipe)
        {
            ObjectDB db = ObjectDB.instance;
            if (db != null && !db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        }

        internal static void AddStatusEffect(StatusEffect effect)
        {
            ObjectDB db = ObjectDB.instance;
            if (db != null && !db.m_StatusEffects.Contains(effect)) db.m_StatusEffects.Add(effect);
        }

        /// <summary>The CraftingStation of the station prefab of that name (e.g. "piece_workbench"); null for none.</summary>
        internal static CraftingStation FindStation(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            CraftingStation station = FindPrefab(name)?.GetComponent<CraftingStation>();
            if (station == null) Main.Log.LogWarning($"Crafting station {name} does not exist.");
            return station;
        }

        /// <summary>A piece table by the name of the tool that holds it ("Hammer") or by its own name.</summary>
        internal static PieceTable FindPieceTable(string name)
        {
            PieceTable table = FindPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table != null) return table;
            foreach (string tableName in new[] { name, "_" + name + "PieceTable" })
            {
                table = FindPrefab(tableName)?.GetComponent<PieceTable>();
                if (table != null) return table;
            }
            return null;
        }

        /// <summary>Requirements with their items (game or custom); unknown items are left out with a warning.</summary>
        internal static Piece.Requirement[] Resolve(RequirementConfig[] requirements, string owner)
        {
            var result = new List<Piece.Requirement>();
            foreach (RequirementConfig requirement in requirements)
            {
                ItemDrop item = PrefabManager.Instance.GetPrefab(requirement.Item)?.GetComponent<ItemDrop>();
                if (item == null) { Main.Log.LogWarning($"{owner}: required item {requirement.Item} does not exist."); continue; }
                result.Add(new Piece.Requirement
                {
                    m_resItem = item, m_amount = requirement.Amount, m_amountPerLevel = requirement.AmountPerLevel, m_recover = requirement.Recover
                });
            }
            return result.ToArray();
        }
    }
}
