/*
 * Adds the bloody wine, a mead-cauldron drink cloned from the minor health mead. Its only effect
 * on use is a BloodyWineEffect status effect lasting BloodyWineEffect.Duration. AddItem builds and
 * registers that status effect first, then the item whose m_consumeStatusEffect points at it.
 * IsWine recognises instances by their drop prefab name.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Effects;

namespace Vampirizm.Items
{
    internal static class BloodyWine
    {
        internal const string PrefabName = "VampirizmBloodyWine";

        internal static bool IsWine(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName;

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItem;
        }

        private static void AddItem()
        {
            // One-shot handler, so the effect and item are registered only on the first firing of
            // the event.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItem;

            Sprite icon = ItemVisuals.LoadIcon("bloody_wine");

            BloodyWineEffect effect = ScriptableObject.CreateInstance<BloodyWineEffect>();
            effect.name = "VampirizmBloodyWineEffect";
            effect.m_name = "$item_vampirizm_bloody_wine";
            effect.m_tooltip = "$vampirizm_se_bloody_wine_tooltip";
            effect.m_ttl = BloodyWineEffect.Duration;
            effect.m_icon = icon;
            // The effect is registered before the item, so the consume effect assigned below is an
            // instance the item manager already holds.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, fixReference: false));

            ItemConfig config = new ItemConfig
            {
                Name = "$item_vampirizm_bloody_wine",
                Description = "$item_vampirizm_bloody_wine_description",
                CraftingStation = "piece_MeadCauldron",
                MinStationLevel = 1,
                Amount = 1,
                Weight = 1f,
                StackSize = 20,
                Icons = new[] { icon },
                Requirements = new[]
                {
                    new RequirementConfig("Sap", 1, 0, true),
                    new RequirementConfig("GiantBloodSack", 1, 0, true),
                    new RequirementConfig("ProustitePowder", 1, 0, true),
                },
            };

            CustomItem item = new CustomItem(PrefabName, "MeadHealthMinor", config);

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // Clears the mead's food values, so the status effect set next is all the drink gives.
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = shared.m_foodRegen = 0f;
            shared.m_consumeStatusEffect = effect;

            Jotunn.Managers.ItemManager.Instance.AddItem(item);
        }
    }
}
