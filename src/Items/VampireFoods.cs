/*
 * Defines five blood-based consumable items from one static table and answers lookups about them
 * for the rest of the mod. Register hooks AddItems to Jotunn's vanilla-prefab event. AddItems then
 * unhooks itself and, for each Definition, clones the named vanilla model, builds crafting
 * requirements, zeroes the inherited food stats, retextures the clone, makes it placeable and
 * hands it to ItemManager. Every query goes through Get, which matches an id against the table.
 * Callers pass a drop-prefab name or a Player.Food m_name, and anything unknown or null gives
 * null, 0 or false. The skill and Eitr bonuses are sums over every food the player currently has
 * active.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Vampirizm.Items
{
    // Blood dishes cooked at the prep table and the cauldron. Each carries an amount of Blood and, while
    // the player is under it, raises a few skills; the jelly and the aspic also add Eitr and Eitr regen.
    internal static class VampireFoods
    {
        /// <summary>
        /// Get matches these with ordinal string equality against drop-prefab names and Player.Food
        /// m_name, so a lookup only succeeds when the name equals the id exactly.
        /// </summary>
        internal const string JerkyId = "VampirizmCrimsonJerky";
        internal const string TartareId = "VampirizmHuntersTartare";
        internal const string PuddingId = "VampirizmBlackBloodPudding";
        internal const string JellyId = "VampirizmSeekerBloodJelly";
        internal const string AspicId = "VampirizmSerpentBloodAspic";

        /// <summary>
        /// Added once for each active food whose Buffs contain the skill. With Crimson Jerky
        /// active, Run gets +15 and Swords gets 0.
        /// </summary>
        internal const float SkillBonus = 15f;

        /// <summary>
        /// One row of the food table. Ingredients[i] pairs with Amounts[i], and AddItems sizes the
        /// requirement array from Ingredients, so Amounts must be at least that long. Name and
        /// Description are localization keys without the leading '$', which AddItems adds. Model
        /// names the vanilla prefab that is cloned. Eitr and EitrRegen stay 0 when left unset, as
        /// for the first three foods.
        /// </summary>
        private sealed class Definition
        {
            internal string Id, Name, Description, Icon, Station, Model;
            internal Color Tint;
            internal KeyValuePair<string, string>[] Textures;
            internal float Blood;
            internal string[] Ingredients;
            internal int[] Amounts;
            internal global::Skills.SkillType[] Buffs;
            internal float Eitr;
            internal float EitrRegen;
        }

        /// <summary>
        /// Builds a pair of (vanilla texture name, replacement resource name) for
        /// ItemVisuals.Retexture.
        /// </summary>
        private static KeyValuePair<string, string> Tex(string vanilla, string resource)
        {
            return new KeyValuePair<string, string>(vanilla, resource);
        }

        /// <summary>
        /// Read by Get for every lookup and walked in order by AddItems at registration. Blood
        /// ranges from 20 (jerky) to 45 (jelly).
        /// </summary>
        private static readonly Definition[] Foods =
        {
            new Definition
            {
                Id = JerkyId,
                Name = "item_vampirizm_crimson_jerky",
                Description = "item_vampirizm_crimson_jerky_description",
                Icon = "crimson_jerky",
                Station = "piece_preptable",
                Blood = 20f,
                Model = "WolfJerky",
                Tint = new Color(0.9f, 0.3f, 0.35f),
                Textures = new[] { Tex("WolfJerky_d", "tex_crimson_jerky") },
                Ingredients = new[] { "DeerMeat", "Bloodbag" },
                Amounts = new[] { 2, 1 },
                Buffs = new[] { global::Skills.SkillType.Run },
            },
            new Definition
            {
                Id = TartareId,
                Name = "item_vampirizm_hunters_tartare",
                Description = "item_vampirizm_hunters_tartare_description",
                Icon = "hunters_tartare",
                Station = "piece_preptable",
                Blood = 30f,
                Model = "MinceMeatSauce",
                Tint = new Color(0.85f, 0.25f, 0.3f),
                Textures = new[] { Tex("MinceMeatSauce_d", "tex_hunters_tartare") },
                Ingredients = new[] { "WolfMeat", "Bloodbag" },
                Amounts = new[] { 1, 1, 1 },
                Buffs = new[]
                {
                    global::Skills.SkillType.Swords,
                    global::Skills.SkillType.Knives,
                    global::Skills.SkillType.Spears,
                    global::Skills.SkillType.Bows,
                },
            },
            new Definition
            {
                Id = PuddingId,
                Name = "item_vampirizm_black_blood_pudding",
                Description = "item_vampirizm_black_blood_pudding_description",
                Icon = "black_blood_pudding",
                Station = "piece_cauldron",
                Blood = 35f,
                Model = "BloodPudding",
                Tint = new Color(0.45f, 0.25f, 0.3f),
                Textures = new[] { Tex("bloodpudding_d", "tex_black_blood_pudding") },
                Ingredients = new[] { "GiantBloodSack", "BarleyFlour", "Cloudberry" },
                Amounts = new[] { 1, 2, 2 },
                Buffs = new[] { global::Skills.SkillType.Blocking },
            },
            new Definition
            {
                Id = JellyId,
                Name = "item_vampirizm_seeker_blood_jelly",
                Description = "item_vampirizm_seeker_blood_jelly_description",
                Icon = "seeker_blood_jelly",
                Station = "piece_cauldron",
                Blood = 45f,
                Model = "RoyalJelly",
                Tint = new Color(0.95f, 0.3f, 0.35f),
                Textures = new[]
                {
                    Tex("Jelly_d", "tex_seeker_blood_jelly"),
                    Tex("JellyOuter", "tex_seeker_blood_jelly_outer"),
                },
                Ingredients = new[] { "GiantBloodSack", "BugMeat", "RoyalJelly" },
                Amounts = new[] { 1, 2, 2 },
                Buffs = new[] { global::Skills.SkillType.BloodMagic, global::Skills.SkillType.Jump },
                Eitr = 20f,
                EitrRegen = 0.2f,
            },
            new Definition
            {
                Id = AspicId,
                Name = "item_vampirizm_serpent_blood_aspic",
                Description = "item_vampirizm_serpent_blood_aspic_description",
                Icon = "serpent_blood_aspic",
                Station = "piece_cauldron",
                Blood = 40f,
                Model = "SeekerAspic",
                Tint = new Color(0.9f, 0.25f, 0.3f),
                Textures = new[]
                {
                    Tex("Seeker Aspic_d", "tex_serpent_blood_aspic"),
                    Tex("JellyOuter", "tex_seeker_blood_jelly_outer"),
                },
                Ingredients = new[] { "SerpentMeat", "GiantBloodSack" },
                Amounts = new[] { 2, 1 },
                Buffs = new[] { global::Skills.SkillType.Swim },
                Eitr = 25f,
                EitrRegen = 0.2f,
            },
        };

        /// <summary>
        /// An item counts by its drop prefab's name. A null item, or one without a drop prefab,
        /// passes null to Get, which matches no Id, so the result is false.
        /// </summary>
        internal static bool IsFood(ItemDrop.ItemData item)
        {
            string name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return Get(name) != null;
        }

        /// <summary>
        /// Returns the table's Blood for a known id and 0 otherwise; PuddingId gives 35 and "Stone"
        /// gives 0.
        /// </summary>
        internal static float BloodFor(string id)
        {
            Definition food = Get(id);
            return food != null ? food.Blood : 0f;
        }

        internal static bool IsFoodId(string id)
        {
            return Get(id) != null;
        }

        // Skill levels added to `skill` by the vampire foods the player is currently under, SkillBonus for
        // each active food that buffs it.
        internal static float SkillLevelBonus(Player player, global::Skills.SkillType skill)
        {
            float bonus = 0f;
            foreach (Player.Food food in player.GetFoods())
            {
                // Vanilla foods are not in the table, so Get returns null, Buffs becomes null and
                // the food is skipped. With Hunter's Tartare active, Swords, Knives, Spears and
                // Bows each return 15.
                global::Skills.SkillType[] buffs = Get(food.m_name)?.Buffs;
                if (buffs != null && Array.IndexOf(buffs, skill) >= 0)
                {
                    bonus += SkillBonus;
                }
            }
            return bonus;
        }

        // Extra Eitr from vampire foods (a fixed flat bonus, not proportional to the base total).
        internal static float EitrBonus(Player player)
        {
            float bonus = 0f;
            foreach (Player.Food food in player.GetFoods())
            {
                // Foods without Eitr add 0. With the jelly and the aspic both active, the total is
                // 20 + 25 = 45.
                bonus += Get(food.m_name)?.Eitr ?? 0f;
            }
            return bonus;
        }

        // Extra passive Eitr regeneration (Eitr per second) from vampire foods.
        internal static float EitrRegenBonus(Player player)
        {
            float bonus = 0f;
            foreach (Player.Food food in player.GetFoods())
            {
                // With the jelly and the aspic both active, the total is 0.2 + 0.2 = 0.4.
                bonus += Get(food.m_name)?.EitrRegen ?? 0f;
            }
            return bonus;
        }

        /// <summary>
        /// Returns the definition's own array rather than a copy, so writing into the result
        /// changes the table. Non-foods give null.
        /// </summary>
        internal static global::Skills.SkillType[] BuffsFor(ItemDrop.ItemData item)
        {
            string name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return Get(name)?.Buffs;
        }

        /// <summary>
        /// Reads the value from the item's drop-prefab name and returns 0 for anything that is not
        /// a vampire food.
        /// </summary>
        internal static float EitrFor(ItemDrop.ItemData item)
        {
            string name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return Get(name)?.Eitr ?? 0f;
        }

        /// <summary>
        /// Works the same way as EitrFor, and gives 0.2 for the jelly and the aspic.
        /// </summary>
        internal static float EitrRegenFor(ItemDrop.ItemData item)
        {
            string name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return Get(name)?.EitrRegen ?? 0f;
        }

        // Registers the food items once the vanilla prefabs they are cloned from are available.
        internal static void Register()
        {
            // Must be subscribed before the event fires, because AddItems does no work until then.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        private static void AddItems()
        {
            // Unhooking first means a later raise of the event does not register the items a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;

            foreach (Definition definition in Foods)
            {
                RequirementConfig[] requirements = new RequirementConfig[definition.Ingredients.Length];
                for (int i = 0; i < requirements.Length; i++)
                {
                    // Passes the ingredient, its amount, 0 extra per upgrade level, and true so
                    // the ingredients can be recovered.
                    requirements[i] = new RequirementConfig(definition.Ingredients[i], definition.Amounts[i], 0, true);
                }

                // The same sprite serves as the inventory icon and is passed to FoodPlacement.
                Sprite icon = ItemVisuals.LoadIcon(definition.Icon);
                var config = new ItemConfig
                {
                    Name = "$" + definition.Name,
                    Description = "$" + definition.Description,
                    CraftingStation = definition.Station,
                    MinStationLevel = 1,
                    Amount = 1,
                    Weight = 1f,
                    StackSize = 20,
                    Icons = new[] { icon },
                    Requirements = requirements,
                };

                // Clones the vanilla Model prefab under the new id, so the item starts with that
                // food's stats, mesh and materials.
                var item = new CustomItem(definition.Id, definition.Model, config);
                var shared = item.ItemDrop.m_itemData.m_shared;
                // The cloned vanilla food values are cleared so eating gives no health, stamina,
                // Eitr or regen of its own. The food's effects come only from the bonus methods
                // above. The 1200-second burn time stays, which sets how long the food remains in
                // GetFoods and so how long those bonuses apply.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_food = 0f;
                shared.m_foodStamina = 0f;
                shared.m_foodEitr = 0f;
                shared.m_foodRegen = 0f;
                shared.m_foodBurnTime = 1200f;
                shared.m_consumeStatusEffect = null;

                // Tints and swaps textures on the clone, using the Textures pairs from the
                // definition.
                ItemVisuals.Retexture(item.ItemPrefab, definition.Tint, definition.Textures);
                FoodPlacement.MakePlaceable(item.ItemPrefab, icon);
                // Added last, after the shared data and visuals are final.
                ItemManager.Instance.AddItem(item);
            }
        }

        /// <summary>
        /// Does a linear scan over the five rows and returns the first exact Id match. A null or
        /// unknown id matches nothing and gives null.
        /// </summary>
        private static Definition Get(string id)
        {
            foreach (Definition definition in Foods)
            {
                if (definition.Id == id)
                {
                    return definition;
                }
            }
            return null;
        }
    }
}
