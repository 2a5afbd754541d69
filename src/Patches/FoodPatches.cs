/*
 * Routes the local player's item use, consumption and eating through the vampire systems. Runes go
 * to the conversion ritual, while blood items and vampire foods go to BloodFeeding and slime items
 * to SlimeProtection whenever the player is an active vampire. Stew and vampire foods are refused
 * with a message to anyone who is not an active vampire. A blocked vanilla call reports through
 * ref __result and skips the original. It also adds the vampire's food, eitr and skill modifiers
 * to vanilla totals, ticks the controller's food on non-forced updates, and appends essence
 * progress and feeding lines to item tooltips.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Conversion;
using Vampirizm.Core;
using Vampirizm.Effects;
using Vampirizm.Feeding;
using Vampirizm.Items;

namespace Vampirizm.Patches;

[HarmonyPatch]
internal static class FoodPatches
{
    /// <summary>
    /// Returns the controller only when the character is the local player and that controller
    /// reports an active vampire. It returns null otherwise, remote players included, so callers
    /// act on the local vampire alone.
    /// </summary>
    static VampireController ActiveVampire(Character character)
    {
        if (character is not Player player || player != Player.m_localPlayer)
            return null;
        var controller = player.GetComponent<VampireController>();
        return controller != null && controller.IsActiveVampire ? controller : null;
    }

    /// <summary>
    /// Shows a center message and returns true when the item is stew or a vampire food and the
    /// player is not an active vampire. Returns false for every other case, so callers carry on.
    /// </summary>
    static bool RefuseVampireFood(Player player, ItemDrop.ItemData item)
    {
        if (!BloodyStew.IsStew(item) && !VampireFoods.IsFood(item))
            return false;

        var controller = player.GetComponent<VampireController>();
        if (controller != null && controller.IsActiveVampire)
            return false;

        player.Message(MessageHud.MessageType.Center, "$vampirizm_food_vampire_only");
        return true;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    [HarmonyPrefix]
    private static bool BeforeUseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item,
        bool fromInventoryGui)
    {
        // Returning true lets vanilla UseItem run and returning false skips it. Any use that is
        // not by the local player passes through untouched.
        if (item == null || Plugin.Instance == null || __instance is not Player player || player != Player.m_localPlayer)
            return true;
        if (RefuseVampireFood(player, item))
            return false;
        // At most one flag is set, checked in the order rune, blood item, slime. Blood and slime
        // handling need an active vampire, while runes do not.
        bool rune = VampireRune.IsRune(item);
        bool bloodItem = !rune && ActiveVampire(player) != null && BloodItemRegistry.IsBloodItem(item);
        bool slime = !rune && !bloodItem && ActiveVampire(player) != null && SlimeProtection.GetDuration(item) > 0f;
        if (!rune && !bloodItem && !slime) return true;
        if (inventory == null) inventory = player.GetInventory();
        // An item that is not in the given inventory falls through to vanilla.
        if (!inventory.ContainsItem(item)) return true;
        if (!fromInventoryGui)
        {
            var hover = player.GetHoverObject();
            // Chest contents must open normally. Never feed from or block world containers.
            if (hover != null && hover.GetComponentInParent<Interactable>() != null) return true;
        }
        // A successful handler skips vanilla use, while a failed attempt lets the vanilla UseItem
        // run as usual.
        if (rune) return !VampireConversion.TryRitual(player, inventory, item);
        if (!bloodItem) return !SlimeProtection.TryApply(player, inventory, item);
        return !BloodFeeding.TryDrink(player, inventory, item);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem))]
    [HarmonyPrefix]
    private static bool BeforeCanConsumeItem(Player __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Refusal is checked first and applies to whichever player this is called on.
        if (RefuseVampireFood(__instance, item))
        {
            __result = false;
            return false;
        }
        if (item == null || ActiveVampire(__instance) == null)
            return true;
        // Blood items are always consumable for an active vampire, and forbidden consumables are
        // refused with a message. Any other item keeps the vanilla answer.
        if (BloodItemRegistry.IsBloodItem(item))
        {
            __result = true;
            return false;
        }
        if (!BloodItemRegistry.IsForbiddenConsumable(item))
            return true;
        __instance.Message(MessageHud.MessageType.Center, "$vampirizm_food_forbidden");
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    [HarmonyPrefix]
    private static bool BeforeConsumeItem(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
    {
        // Stew is not regular food: drinking it yourself must never hit the vanilla eater.
        if (!BloodyStew.IsStew(item) && !VampireFoods.IsFood(item)) return true;
        // __result starts false, so every early exit reports nothing consumed. For stew and
        // vampire foods, the vanilla ConsumeItem is skipped on every path.
        __result = false;
        if (RefuseVampireFood(__instance, item) || ActiveVampire(__instance) == null || Plugin.Instance == null)
            return false;
        if (inventory == null) inventory = __instance.GetInventory();
        if (!inventory.ContainsItem(item)) return false;
        // Success is judged from the inventory rather than from TryDrink's return value. A stack
        // shrinking, for example from 3 to 2, or the item leaving the inventory counts as
        // consumed.
        int before = item.m_stack;
        BloodFeeding.TryDrink(__instance, inventory, item);
        __result = item.m_stack < before || !inventory.ContainsItem(item);
        return false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
    [HarmonyPrefix]
    private static bool BeforeEatFood(Player __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (RefuseVampireFood(__instance, item)) { __result = false; return false; }
        // For an active vampire, vanilla EatFood never runs: only blood items can be eaten,
        // through TryDrink, and any other item reports false.
        if (item == null || ActiveVampire(__instance) == null) return true;
        __result = BloodItemRegistry.IsBloodItem(item) && BloodFeeding.TryDrink(__instance, __instance.GetInventory(), item);
        return false;
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Eat))]
    [HarmonyPrefix]
    private static bool BeforeDropEat(ItemDrop __instance, ref bool __result)
    {
        var item = __instance.m_itemData;
        // For stew or vampire food eaten from a placed ItemDrop, an active vampire may proceed
        // only if CanDrinkPlaced allows it. Anyone else, and any other item, goes straight to
        // vanilla.
        if (!BloodyStew.IsStew(item) && !VampireFoods.IsFood(item)) return true;
        var player = Player.m_localPlayer;
        if (player == null || ActiveVampire(player) == null) return true;
        if (BloodFeeding.CanDrinkPlaced(player, item)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Eat))]
    [HarmonyPostfix]
    private static void AfterDropEat(ItemDrop __instance, bool __result)
    {
        // Acts only after a successful Eat of stew or vampire food, and hands that item to
        // BloodFeeding.DrinkPlaced for the local player.
        if (!__result) return;
        var item = __instance.m_itemData;
        if (!BloodyStew.IsStew(item) && !VampireFoods.IsFood(item)) return;
        var player = Player.m_localPlayer;
        if (player != null) BloodFeeding.DrinkPlaced(player, item);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    [HarmonyPostfix]
    private static void AfterGetTotalFoodValue(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        // ApplyFoodValues edits the three totals in place for the local active vampire, while
        // everyone else keeps the vanilla values.
        ActiveVampire(__instance)?.ApplyFoodValues(ref hp, ref stamina, ref eitr);
    }

    /// <summary>
    /// Priority.Last runs this after the other GetTotalFoodValue postfixes, so the multiplier
    /// scales eitr that is already adjusted. For example, 40 eitr with a multiplier of 1.5 becomes
    /// 60, and a non-vampire gets a multiplier of 1.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void AfterGetTotalEitr(Player __instance, ref float eitr)
    {
        eitr *= ActiveVampire(__instance)?.EssenceEitrMultiplier ?? 1f;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
    [HarmonyPostfix]
    private static void AfterUpdateFood(Player __instance, float dt, bool forceUpdate)
    {
        // TickFood advances only on normal timed updates by dt, never on forced ones.
        if (!forceUpdate)
            ActiveVampire(__instance)?.TickFood(dt);
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySkillLevel))]
    [HarmonyPostfix]
    private static void AfterModifySkillLevel(Character ___m_character, global::Skills.SkillType skill, ref float level)
    {
        // ___m_character is SEMan's private character field, injected by Harmony. The Player casts
        // match ActiveVampire, which is non-null only for the local Player. The food bonus always
        // adds to the level, and the blood rage bonus adds only while it is active and only for
        // skills it buffs.
        if (ActiveVampire(___m_character) != null)
        {
            level += VampireFoods.SkillLevelBonus((Player)___m_character, skill);
            if (BloodRageEffect.IsActive((Player)___m_character) && BloodRageEffect.Buffs(skill))
                level += BloodRageEffect.SkillBonus;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    [HarmonyPostfix]
    private static void AfterGetTooltip(ItemDrop.ItemData item, ref string __result)
    {
        // For an essence item, shows the local active vampire's collected count of that kind
        // against the progression limit, for example 3 of 10.
        if (BloodEssences.TryGetKind(item, out var kind))
        {
            var controller = VampireController.Local;
            if (controller != null && controller.IsActiveVampire)
                __result += "\n" + global::Localization.instance.Localize("$vampirizm_essence_progress",
                    controller.State.Essences.Count(kind).ToString(), BloodEssenceProgression.Limit.ToString());
        }
        // A null line from BloodFeeding.Tooltip adds nothing to the tooltip.
        string line = BloodFeeding.Tooltip(item);
        if (line != null)
            __result += "\n" + line;
    }
}
