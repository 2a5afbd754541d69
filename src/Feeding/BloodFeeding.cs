/*
 * Lets an active vampire drink blood items, either from the inventory or placed in the world, and
 * builds the vampire-specific item tooltips. BloodItemRegistry resolves an item's blood amount
 * from built-in mod items or a configurable table that is rebuilt whenever its setting changes.
 * TryDrink and DrinkPlaced both resolve the amount and require an active vampire before calling
 * Consume. Consume fills a food slot through VampireFood, adds blood to the controller and grants
 * skill experience. It then plays the eat effect and shows how much blood was gained. For placed
 * items, the check (CanDrinkPlaced) is separate from the act (DrinkPlaced).
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Vampirizm.Core;

namespace Vampirizm.Feeding
{
    internal static class BloodFeeding
    {
        /// <summary>
        /// Returns false only when the item is not blood or the player is not an active vampire, so
        /// the caller can fall back to normal handling. Otherwise it returns true, meaning handled,
        /// even when drinking was refused or no item could be removed.
        /// </summary>
        internal static bool TryDrink(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (!BloodItemRegistry.TryGetBlood(item, out float blood)) return false;
            var controller = player.GetComponent<VampireController>();
            if (controller == null || !controller.IsActiveVampire) return false;
            // Allowed has already shown any refusal message; returning true still stops the item
            // from being eaten normally.
            if (!Allowed(player, controller, item)) return true;
            // Blood is granted only after one item was actually taken out of the inventory.
            if (!inventory.RemoveOneItem(item)) return true;
            Consume(player, controller, item, blood);
            return true;
        }

        /// <summary>
        /// Runs only the permission checks and their messages; it does not check that the item is
        /// blood, which DrinkPlaced does.
        /// </summary>
        internal static bool CanDrinkPlaced(Player player, ItemDrop.ItemData item)
        {
            var controller = player.GetComponent<VampireController>();
            return controller != null && controller.IsActiveVampire && Allowed(player, controller, item);
        }

        /// <summary>
        /// Skips Allowed entirely, so a caller must pass CanDrinkPlaced first; it silently does
        /// nothing for non-blood items or non-vampires.
        /// </summary>
        internal static void DrinkPlaced(Player player, ItemDrop.ItemData item)
        {
            if (!BloodItemRegistry.TryGetBlood(item, out float blood)) return;
            var controller = player.GetComponent<VampireController>();
            if (controller == null || !controller.IsActiveVampire) return;
            Consume(player, controller, item, blood);
        }

        /// <summary>
        /// The checks run in order, and the first failure wins. The controller must allow change
        /// and blood must be below capacity, each failure showing a centre message. The item's food
        /// wrap must also be edible per VampireFood; that failure shows no message here.
        /// </summary>
        private static bool Allowed(Player player, VampireController controller, ItemDrop.ItemData item)
        {
            if (!controller.CanChange)
            {
                player.Message(MessageHud.MessageType.Center, "$vampirizm_unavailable");
                return false;
            }
            if (BloodRules.IsFull(controller.State.Blood, controller.Capacity))
            {
                player.Message(MessageHud.MessageType.Center, "$vampirizm_blood_full");
                return false;
            }
            return VampireFood.CanDrink(player, item);
        }

        private static void Consume(Player player, VampireController controller, ItemDrop.ItemData item, float blood)
        {
            // Filling the food slot comes first; AddBlood then returns how much blood actually
            // fit, which can be less than offered.
            VampireFood.Fill(player, item);
            float accepted = controller.AddBlood(blood);
            // Example: 10 blood offered, 4 accepted and XpPerItemBlood 1. Efficiency is 0.5 + 0.4
            // = 0.9, so experience is 4 × 1 × 0.9 = 3.6. Nothing accepted gives no skill raise.
            float experience = DrainRules.ItemExperience(accepted, blood,
                Plugin.Instance.Settings.XpPerItemBlood.Value);
            if (experience > 0f)
                player.RaiseSkill(Skills.VampirismSkill.Type, experience);
            player.m_consumeItemEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, player.GetZDOID());
            player.GetZAnim().SetTrigger("eat");
            // The message reports the accepted amount with at most one decimal, e.g. "3.6" or "4".
            player.Message(MessageHud.MessageType.Center,
                global::Localization.instance.Localize("$vampirizm_blood_gained",
                    accepted.ToString("0.#", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Returns null unless the local player is an active vampire. A blood item gets its amount
        /// plus lines for its skill buffs, eitr and eitr regen, with regen shown as a percent (0.25
        /// shows as 25). Any other item gets its slime protection duration or the forbidden notice,
        /// or null if neither applies.
        /// </summary>
        internal static string Tooltip(ItemDrop.ItemData item)
        {
            var controller = VampireController.Local;
            if (controller == null || !controller.IsActiveVampire) return null;
            if (BloodItemRegistry.TryGetBlood(item, out float blood))
            {
                string tooltip = global::Localization.instance.Localize("$vampirizm_tooltip_blood",
                    blood.ToString("0.#", CultureInfo.InvariantCulture));
                var skills = Items.VampireFoods.BuffsFor(item);
                // A blood item with no skill buff list returns just the blood line, so the eitr
                // lines are skipped for it.
                if (skills == null) return tooltip;
                foreach (var skill in skills)
                    tooltip += "\n" + global::Localization.instance.Localize("$vampirizm_tooltip_skill",
                        Items.VampireFoods.SkillBonus.ToString("0", CultureInfo.InvariantCulture),
                        global::Localization.instance.Localize("$skill_" + skill.ToString().ToLower()));
                float eitr = Items.VampireFoods.EitrFor(item);
                if (eitr > 0f)
                    tooltip += "\n" + global::Localization.instance.Localize("$vampirizm_tooltip_eitr",
                        eitr.ToString("0", CultureInfo.InvariantCulture));
                float regen = Items.VampireFoods.EitrRegenFor(item);
                if (regen > 0f)
                    tooltip += "\n" + global::Localization.instance.Localize("$vampirizm_tooltip_eitr_regen",
                        (regen * 100f).ToString("0", CultureInfo.InvariantCulture));
                return tooltip;
            }
            float slime = Effects.SlimeProtection.GetDuration(item);
            if (slime > 0f) return global::Localization.instance.Localize("$vampirizm_tooltip_slime",
                slime.ToString("0.#", CultureInfo.InvariantCulture));
            return BloodItemRegistry.IsForbiddenConsumable(item) ? global::Localization.instance.Localize("$vampirizm_tooltip_forbidden") : null;
        }
    }

    internal static class BloodItemRegistry
    {
        private static ConfigEntry<string> _source;
        private static ConfigEntry<bool> _allowMeads;
        /// <summary>
        /// Replaced as a whole on each rebuild rather than edited in place.
        /// </summary>
        private static Dictionary<string, float> _table = new Dictionary<string, float>();

        internal static void Initialize(ConfigEntry<string> source, ConfigEntry<bool> allowMeads)
        {
            _source = source;
            _allowMeads = allowMeads;
            // Only the table setting triggers a rebuild; _allowMeads is read live in
            // IsForbiddenConsumable.
            _source.SettingChanged += (_, __) => Rebuild();
            Rebuild();
        }

        private static void Rebuild()
        {
            var errors = new List<string>();
            _table = BloodItemTable.Parse(_source.Value, errors);
            // Bad or duplicated entries are only warned about; the valid ones still take effect.
            if (errors.Count > 0)
                Plugin.Warn("Blood items: ignored or overridden entries: " + string.Join(", ", errors));
        }

        internal static string PrefabId(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab == null ? null : item.m_dropPrefab.name;
        }

        /// <summary>
        /// Precedence: the bloody wine is never blood, even if it is listed in the table. The stew
        /// uses its fixed amount, and vampire foods use their own amounts; only then is the
        /// configured table consulted. On false, blood is 0.
        /// </summary>
        internal static bool TryGetBlood(ItemDrop.ItemData item, out float blood)
        {
            blood = 0f;
            string id = PrefabId(item);
            if (id == "VampirizmBloodyWine") return false;
            if (id == "VampirizmBloodyStew") { blood = Items.BloodyStew.Blood; return true; }
            if (Items.VampireFoods.IsFoodId(id)) { blood = Items.VampireFoods.BloodFor(id); return true; }
            return id != null && _table.TryGetValue(id, out blood);
        }

        internal static bool IsBloodItem(ItemDrop.ItemData item)
        {
            return TryGetBlood(item, out _);
        }

        /// <summary>
        /// True for a blood item, given by its prefab id alone.
        /// </summary>
        internal static bool IsBloodId(string id)
        {
            // Mirrors TryGetBlood's precedence by id alone, without needing an item or returning
            // an amount.
            return id != null && id != "VampirizmBloodyWine"
                && (id == "VampirizmBloodyStew" || Items.VampireFoods.IsFoodId(id) || _table.ContainsKey(id));
        }

        /// <summary>
        /// Only consumables can be forbidden, and wine or blood items never are. Any other
        /// consumable is forbidden if it gives food, stamina or eitr, or if it has a consume status
        /// effect while meads are not allowed. Before Initialize, _allowMeads is null, so such
        /// effect items count as forbidden.
        /// </summary>
        internal static bool IsForbiddenConsumable(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
            if (Items.BloodyWine.IsWine(item) || IsBloodItem(item)) return false;
            var s = item.m_shared;
            return s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f
                || (s.m_consumeStatusEffect != null && _allowMeads?.Value != true);
        }
    }
}
