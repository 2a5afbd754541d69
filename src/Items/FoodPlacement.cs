/*
 * Turns a food item prefab into a build piece that can be placed from the serving tray.
 * MakePlaceable adds Piece and WearNTear when missing, seeding their public fields from the first
 * vanilla feast prefab found. It then sets the piece's name, icon, category and a one-item cost,
 * and adds the prefab to the tray's piece table. FindTemplate, FindTrayTable and CategoryFor
 * return null or a fallback rather than failing, with warnings where placement is degraded.
 */
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace Vampirizm.Items
{
    // Makes a food item placeable from the serving tray, using a vanilla feast as the template for its
    // Piece and WearNTear settings.
    internal static class FoodPlacement
    {
        private const string TrayPrefab = "Feaster";

        internal static void MakePlaceable(GameObject prefab, Sprite icon)
        {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                Plugin.Warn("Food placement skipped: no ItemDrop on " + (prefab != null ? prefab.name : "null"));
                return;
            }

            // A template is searched for only when one of the two components is missing. With both
            // present, donor stays null and no warning follows.
            GameObject donor = prefab.GetComponent<Piece>() != null && prefab.GetComponent<WearNTear>() != null
                ? null
                : FindTemplate();
            if (donor == null && (prefab.GetComponent<Piece>() == null || prefab.GetComponent<WearNTear>() == null))
                Plugin.Warn("No vanilla feast template found; placed food uses default piece settings.");

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                piece = prefab.AddComponent<Piece>();
                // Only a freshly added Piece gets the donor's settings; an existing one keeps its
                // own. The fields below are overwritten either way.
                CopyPublicFields(donor != null ? donor.GetComponent<Piece>() : null, piece);
            }
            piece.m_name = item.m_itemData.m_shared.m_name;
            piece.m_description = item.m_itemData.m_shared.m_description;
            piece.m_icon = icon;
            piece.m_enabled = true;
            PieceTable trays = FindTrayTable(prefab.name);
            piece.m_category = CategoryFor(trays);
            piece.m_comfort = 0;
            piece.m_comfortObject = null;
            // Placing costs one unit of the food item itself, marked recoverable.
            piece.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = item, m_amount = 1, m_recover = true },
            };

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear == null)
            {
                wear = prefab.AddComponent<WearNTear>();
                CopyPublicFields(donor != null ? donor.GetComponent<WearNTear>() : null, wear);
            }

            // The Contains check makes a repeat call leave the table unchanged, and a missing
            // table simply skips the add.
            if (trays != null && !trays.m_pieces.Contains(prefab.gameObject))
                trays.m_pieces.Add(prefab.gameObject);
        }

        private static GameObject FindTemplate()
        {
            foreach (string name in Templates)
            {
                GameObject donor = PrefabManager.Instance.GetPrefab(name);
                // Templates are tried in array order, and a prefab without a Piece is passed over.
                if (donor != null && donor.GetComponent<Piece>() != null) return donor;
            }

            return null;
        }

        private static void CopyPublicFields<T>(T source, T target) where T : Component
        {
            if (source == null || target == null) return;
            // Copies every public instance field of T by reflection, so reference-typed fields end
            // up pointing at the same objects as the donor's.
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
                field.SetValue(target, field.GetValue(source));
        }

        private static readonly string[] Templates =
        {
            "FeastMeadows", "FeastBlackforest", "FeastSwamps",
            "FeastMountains", "FeastPlains", "FeastAshlands", "FeastDeepNorth",
        };

        private static PieceTable FindTrayTable(string itemName)
        {
            GameObject tray = PrefabManager.Instance.GetPrefab(TrayPrefab);
            // The tray's item data holds the build piece table it opens; a missing prefab or
            // ItemDrop gives null.
            PieceTable table = tray != null ? tray.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) Plugin.Warn("Serving tray piece table not found; " + itemName + " cannot be placed.");
            return table;
        }

        private static Piece.PieceCategory CategoryFor(PieceTable table)
        {
            // Meads wins when the table is missing, lists no categories, or offers Meads.
            // Otherwise Food is chosen, then the table's first category. For a table listing only
            // Misc and Food, the result is Food.
            if (table == null || table.m_categories.Count == 0 || table.m_categories.Contains(Piece.PieceCategory.Meads))
                return Piece.PieceCategory.Meads;
            if (table.m_categories.Contains(Piece.PieceCategory.Food))
                return Piece.PieceCategory.Food;
            return table.m_categories[0];
        }
    }
}
