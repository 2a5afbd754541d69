/*
 * Registers one consumable item per blood essence kind once vanilla prefabs are available. Each is
 * cloned from the minor health mead, recoloured, and stripped of food values and status effects.
 * Register hooks a one-shot handler. AddItems builds the items and records each one's name token
 * in ItemKinds, and TryGetKind later uses that to map an item instance back to its kind.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Core;

namespace Vampirizm.Items
{
    // The blood essence ranks, each its own item carrying its own icon.
    internal static class BloodEssences
    {
        private const string MeadPrefab = "MeadHealthMinor";
        private const string IconPrefix = "blood_essence_";
        private static readonly Color BloodTint = new Color(0.9f, 0.15f, 0.19f);

        private static readonly Dictionary<string, BloodEssenceKind> ItemKinds =
            new Dictionary<string, BloodEssenceKind>();

        internal static string PrefabName(BloodEssenceKind kind) => "VampirizmBloodEssence" + kind;

        /// <summary>
        /// Looks up by the shared name token, not the prefab name. A null item or null shared data
        /// falls back to an empty key, which is never registered because every key starts with
        /// $item_vampirizm_, so the result is false.
        /// </summary>
        internal static bool TryGetKind(ItemDrop.ItemData item, out BloodEssenceKind kind) =>
            ItemKinds.TryGetValue(item?.m_shared?.m_name ?? string.Empty, out kind);

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        private static void AddItems()
        {
            // Unsubscribing first means a repeat firing of the event adds no second set of items,
            // so ItemKinds.Add never meets a repeat key.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;

            foreach (BloodEssenceKind kind in BloodEssenceProgression.Kinds)
            {
                // A kind K gives the icon resource blood_essence_k, the name token
                // $item_vampirizm_blood_essence_k, and the same token with _description appended.
                string iconName = IconPrefix + kind.ToString().ToLowerInvariant();
                Sprite icon = ItemVisuals.LoadIcon(iconName);
                if (icon == null) continue; // LoadIcon has already warned about the missing resource.

                CustomItem item = new CustomItem(PrefabName(kind), MeadPrefab);

                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                shared.m_name = "$item_vampirizm_" + iconName;
                shared.m_description = "$item_vampirizm_" + iconName + "_description";
                shared.m_icons = new[] { icon };
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_consumeStatusEffect = null;
                shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f;
                shared.m_maxStackSize = 50;
                shared.m_weight = 0.1f;

                ItemVisuals.Tint(item.ItemPrefab, BloodTint);

                ItemManager.Instance.AddItem(item);
                ItemKinds.Add(shared.m_name, kind);
            }
        }
    }
}
