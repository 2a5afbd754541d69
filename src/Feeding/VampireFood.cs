/*
 * Puts blood items into the player's food slots as copies whose food, stamina, eitr and regen are
 * zero. They fill a slot and burn down over their own duration without giving nutrition. Entry
 * keeps one such wrap per prefab id. It clones the item and shallow-copies its shared data, so
 * zeroing values leaves the real item untouched. CanDrink, Fill and Rewrap all use these wraps,
 * and Fill keeps at most three slots.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Vampirizm.Effects;
using Vampirizm.Items;

namespace Vampirizm.Feeding
{
    internal static class VampireFood
    {
        /// <summary>
        /// MemberwiseClone is protected on object, so reflection is used to shallow-copy a
        /// SharedData instance.
        /// </summary>
        private static readonly MethodInfo CloneShared = AccessTools.Method(typeof(object), "MemberwiseClone");
        private static readonly Dictionary<string, ItemDrop.ItemData> Entries = new Dictionary<string, ItemDrop.ItemData>();
        private const int Slots = 3;
        private static float BurnTime => Plugin.Instance.Settings.BloodFoodDuration.Value;

        /// <summary>
        /// Among foods that can be eaten again, picks the one with the least time left; returns
        /// null when there is none.
        /// </summary>
        internal static Player.Food Replaceable(List<Player.Food> foods)
        {
            Player.Food replaceable = null;
            foreach (Player.Food food in foods)
                if (food.CanEatAgain() && (replaceable == null || food.m_time < replaceable.m_time))
                    replaceable = food;
            return replaceable;
        }

        internal static bool CanDrink(Player player, ItemDrop.ItemData item)
        {
            string id = BloodItemRegistry.PrefabId(item);
            return id != null && player.CanEat(Entry(id, item), otherFood: true);
        }

        internal static void Fill(Player player, ItemDrop.ItemData item)
        {
            string id = BloodItemRegistry.PrefabId(item);
            if (id == null) return;
            var food = Entry(id, item);
            var foods = player.GetFoods();
            // A slot already holding the same wrap gets the current wrap and a full timer rather
            // than a second slot.
            foreach (var slot in foods)
                if (slot.m_item.m_shared.m_name == food.m_shared.m_name)
                { slot.m_item = food; slot.m_time = food.m_shared.m_foodBurnTime; return; }
            if (foods.Count >= Slots) foods.Remove(Replaceable(foods));
            // The slot is named by prefab id, which is what Rewrap passes to IsBloodId to
            // recognise blood entries.
            foods.Add(new Player.Food { m_name = id, m_item = food, m_time = food.m_shared.m_foodBurnTime });
        }

        /// <summary>
        /// Replaces the player's blood food entries with their shared
        /// zero-nutrition wraps.
        /// </summary>
        internal static void Rewrap(Player player)
        {
            if (Plugin.Instance == null) return;
            foreach (var food in player.GetFoods())
                if (food.m_item != null && BloodItemRegistry.IsBloodId(food.m_name))
                    food.m_item = Entry(food.m_name, food.m_item);
        }

        /// <summary>
        /// One cached zero-nutrition wrap per blood item id, rebuilt when its
        /// burn time changes: stew lasts 1500 seconds, vampire foods 1200,
        /// other blood items the configured drink duration.
        /// </summary>
        private static ItemDrop.ItemData Entry(string id, ItemDrop.ItemData source)
        {
            var duration = id == "VampirizmBloodyStew" ? Items.BloodyStew.Duration
                : Items.VampireFoods.IsFoodId(id) ? 1200f : BurnTime;
            // The cache is reused only while the burn time matches, so changing BloodFoodDuration
            // yields a new wrap on next use; Rewrap swaps older wraps already in slots.
            if (Entries.TryGetValue(id, out var cached) && cached.m_shared.m_foodBurnTime == duration)
                return cached;
            var entry = source.Clone();
            // The copy is shallow, so reference fields such as effect lists are shared with the
            // source item.
            var profile = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(source.m_shared, null);
            profile.m_food = profile.m_foodStamina = profile.m_foodEitr = profile.m_foodRegen = 0f;
            profile.m_foodBurnTime = duration;
            entry.m_shared = profile;
            entry.m_stack = 1;
            Entries[id] = entry;
            return entry;
        }
    }
}
