/*
 * Adds the bloody stew, a prep-table food cloned from the serpent stew, once vanilla prefabs
 * exist. AddItem fills in the recipe and zeroes every food stat while keeping a burn time of
 * Duration. It then retextures the clone, makes it placeable from the serving tray and registers
 * it. IsStew recognises instances by their drop prefab name.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Vampirizm.Items
{
    internal static class BloodyStew
    {
        internal const string PrefabName = "VampirizmBloodyStew";
        internal const float Blood = 35f;
        internal const float Duration = 1500f;

        private static readonly Color Tint = new Color(0.9f, 0.3f, 0.3f);

        internal static bool IsStew(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName;

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItem;
        }

        private static void AddItem()
        {
            // One-shot handler, so a later firing of the event cannot register the item a second
            // time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItem;

            Sprite icon = ItemVisuals.LoadIcon("bloody_stew");

            // Each requirement takes one unit, adds none per quality level and is flagged
            // recoverable.
            ItemConfig config = new ItemConfig
            {
                Name = "$item_vampirizm_bloody_stew",
                Description = "$item_vampirizm_bloody_stew_description",
                CraftingStation = "piece_preptable",
                MinStationLevel = 1,
                Amount = 1,
                Weight = 1f,
                StackSize = 20,
                Icons = new[] { icon },
                Requirements = new[]
                {
                    new RequirementConfig("DeerMeat", 1, 0, true),
                    new RequirementConfig("RawMeat", 1, 0, true),
                    new RequirementConfig("BjornMeat", 1, 0, true),
                    new RequirementConfig("Bloodbag", 1, 0, true),
                },
            };

            CustomItem item = new CustomItem(PrefabName, "SerpentStew", config);

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodRegen = 0f;
            // With all food values zeroed, the burn time alone carries the 1500-second duration.
            shared.m_foodBurnTime = Duration;
            shared.m_consumeStatusEffect = null;

            // The key is compared after stripping spaces and lowercasing, so a vanilla texture
            // named serpentstew or Serpent Stew is swapped for tex_bloody_stew. If nothing
            // matches, Tint is multiplied into the materials instead.
            ItemVisuals.Retexture(item.ItemPrefab, Tint, new[]
            {
                new KeyValuePair<string, string>("serpentstew", "tex_bloody_stew"),
            });

            // Runs after retexturing because the placed piece is this same prefab, so it shows the
            // new look.
            FoodPlacement.MakePlaceable(item.ItemPrefab, icon);

            ItemManager.Instance.AddItem(item);
        }
    }
}
