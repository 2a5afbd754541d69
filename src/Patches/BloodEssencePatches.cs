/*
 * Gates and records blood essence drinking, and scales the local vampire's attack speed.
 * CanConsumeItem and ConsumeItem are intercepted for essence items. A successful drink from
 * inventory or from a placed item is counted in the vampire's essence state and saved. While blood
 * rage is off, attack animations use the essence attack speed.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Items;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class BloodEssencePatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem))]
        private static bool CanConsume(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!BloodEssences.TryGetKind(item, out BloodEssenceKind kind)) return true;
            // Non-essence items fall through to the game. For essences, a refusal forces false and
            // skips the original, while approval still runs the original check.
            if (CanDrink(__instance, kind)) return true;
            __result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static bool Consume(Player __instance, Inventory inventory,
            ItemDrop.ItemData item, bool checkWorldLevel, ref bool __result)
        {
            if (!BloodEssences.TryGetKind(item, out BloodEssenceKind kind)) return true;
            // For essences this replaces ConsumeItem entirely. One item is removed only after
            // CanConsumeItem, and with it the patch above, approves. The drink is recorded only on
            // success, and the original never runs.
            inventory ??= __instance.GetInventory();
            __result = inventory != null && __instance.CanConsumeItem(item, checkWorldLevel)
                && inventory.RemoveOneItem(item);
            if (__result) RecordDrink(kind);
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Eat))]
        private static void AfterPlacedDrink(ItemDrop __instance, bool __result)
        {
            // A placed item is consumed through Eat, not ConsumeItem, so the drink is recorded
            // here after a successful Eat.
            if (__result && BloodEssences.TryGetKind(__instance.m_itemData, out BloodEssenceKind kind))
                RecordDrink(kind);
        }

        private static bool CanDrink(Player player, BloodEssenceKind kind)
        {
            // Remote players are refused silently. The local player must be an active vampire,
            // able to change and under the essence limit. The first and last refusals show a
            // centred message.
            if (player != Player.m_localPlayer) return false;
            VampireController vampire = VampireController.Local;
            if (vampire?.IsActiveVampire != true)
            {
                player.Message(MessageHud.MessageType.Center, "$vampirizm_food_vampire_only");
                return false;
            }
            if (!vampire.CanChange) return false;
            if (vampire.State.Essences.CanDrink(kind)) return true;
            player.Message(MessageHud.MessageType.Center, "$vampirizm_essence_limit");
            return false;
        }

        private static void RecordDrink(BloodEssenceKind kind)
        {
            // Saving right after RecordDrink stores the new count with the vampire's state.
            VampireController vampire = VampireController.Local;
            vampire.State.Essences.RecordDrink(kind);
            vampire.SaveState();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void AfterStartAttack(Humanoid __instance, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer) return;
            float speed = NormalAttackSpeed();
            // A speed of exactly 1 means no change, so the animator speed is set only when
            // essences modify it.
            if (speed != 1f) __instance.GetZAnim().SetSpeed(speed);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
        private static void BeforeAnimationSpeed(Character ___m_character, ref float speedScale)
        {
            // Animation speed events during an attack are scaled by the same factor. For example,
            // a speedScale of 0.8 with an essence speed of 1.25 becomes 1.0.
            if (___m_character == Player.m_localPlayer && ___m_character != null &&
                ___m_character.InAttack())
                speedScale *= NormalAttackSpeed();
        }

        private static float NormalAttackSpeed()
        {
            VampireController vampire = VampireController.Local;
            // An active vampire outside blood rage gets AttackSpeed(false). Blood rage and
            // non-vampires get 1, which leaves animation speed unchanged.
            return vampire?.IsActiveVampire == true && !vampire.BloodRage.Active
                ? vampire.State.Essences.AttackSpeed(false) : 1f;
        }
    }
}
