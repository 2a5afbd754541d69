/*
 * Routes the local player's input and body updates into the blood rage combat object while rage is
 * active. SetControls hands attack presses to Combat.Input and blanks them, and while Combat.Busy
 * it also blanks movement, blocking, jumping, crouching and dodging. Other patches stop vanilla
 * attacks, weapon equips and rotation from competing with the rage combat, report the player as
 * attacking, and substitute the rage blocker. Walking, fixed physics, jump triggers, freeze frames
 * and jump force are forwarded to the rage state or adjusted for it.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Abilities;
using Vampirizm.Core;
using Vampirizm.Effects;

namespace Vampirizm.Patches
{
    /// <summary>Connect local body and input state to the visual rage combat machine.</summary>
    [HarmonyPatch]
    internal static class BloodRagePatches
    {
        /// <summary>
        /// High priority makes this run before normal-priority prefixes, which then receive the
        /// blanked inputs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static void BeforeControls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer)
                return;
            var rage = __instance.GetComponent<VampireController>()?.BloodRage;
            if (rage == null || !rage.Active)
                return;
            // Attack inputs always go to the rage combat and are cleared, so vanilla never sees an
            // attack press during rage.
            rage.Combat.Input(attack, attackHold, secondaryAttack, secondaryAttackHold);
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            // The remaining inputs pass through unless the combat is busy.
            if (!rage.Combat.Busy)
                return;
            block = blockHold = jump = crouch = dodge = false;
            movedir = Vector3.zero;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "InAttack")]
        private static void AfterInAttack(Player __instance, ref bool __result)
        {
            // Vanilla code that checks InAttack treats a busy rage combat as an attack in
            // progress.
            if (__instance == Player.m_localPlayer &&
                __instance.GetComponent<VampireController>()?.BloodRage?.Combat.Busy == true)
                __result = true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "UpdateRotation")]
        private static bool BeforeRotation(Character __instance, ref float __result)
        {
            // While busy, the original rotation is skipped and 0 is reported.
            if (__instance != Player.m_localPlayer || __instance.GetComponent<VampireController>()?.BloodRage?.Combat.Busy != true)
                return true;
            __result = 0f;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAnimEvent), "UpdateLookat")]
        private static bool BeforeLookAt(Character ___m_character, Animator ___m_animator, ref float ___m_lookAtWeight)
        {
            // Applies to any player whose primary rage visuals are busy, not only the local one;
            // the look-at weight is forced to 0 on both the field and the animator, and the
            // original update is skipped.
            if (___m_character is Player player &&
                player.GetComponent<VampireController>()?.BloodRage?.Combat.PrimaryVisualBusy == true)
            {
                ___m_lookAtWeight = 0f;
                ___m_animator.SetLookAtWeight(0f);
                return false;
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static bool BeforeAttack(Humanoid __instance, ref bool __result)
        {
            // Refuses every StartAttack from the local player during rage, including calls that do
            // not come through SetControls.
            if (__instance != Player.m_localPlayer || __instance.GetComponent<VampireController>()?.BloodRage?.Active != true)
                return true;
            __result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static bool BeforeEquip(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || __instance.GetComponent<VampireController>()?.BloodRage?.Active != true)
                return true;
            if (item == null)
                return true;
            var type = item.m_shared.m_itemType;
            // Weapons, shields, tools and torches are refused during rage; other items and a null
            // item go to the original.
            if (!item.IsWeapon() && type != ItemDrop.ItemData.ItemType.Shield &&
                type != ItemDrop.ItemData.ItemType.Tool && type != ItemDrop.ItemData.ItemType.Torch)
                return true;
            __result = false;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "GetCurrentBlocker")]
        private static void AfterBlocker(Humanoid __instance, ref ItemDrop.ItemData __result)
        {
            if (__instance != Player.m_localPlayer)
                return;
            var rage = __instance.GetComponent<VampireController>()?.BloodRage;
            // When set, the rage combat's blocker item replaces whatever the vanilla equipment
            // supplies.
            if (rage?.Active == true && rage.Combat.Blocker != null)
                __result = rage.Combat.Blocker;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        private static void AfterWalking(Character __instance, float dt)
        {
            // Advances the rage combat after each walking update of the local player.
            if (__instance == Player.m_localPlayer)
                __instance.GetComponent<VampireController>()?.BloodRage?.Combat.PrimaryStep(dt);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static void AfterPhysics(Character __instance, float dt)
        {
            // Advances the rage combat after each fixed physics step of the local player.
            if (__instance == Player.m_localPlayer)
                __instance.GetComponent<VampireController>()?.BloodRage?.Combat.FixedStep(dt);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
        private static void AfterAnimationTrigger(ZSyncAnimation __instance, string name)
        {
            // Runs for any player whose animation receives the jump trigger RPC.
            if (name != "jump")
                return;
            __instance.GetComponentInParent<Player>()?.GetComponent<VampireController>()?.BloodRage?.OnJump();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "RPC_FreezeFrame")]
        private static void AfterFreezeFrame(Character __instance, float duration)
        {
            // Freeze frames on any player are forwarded to that player's rage combat with their
            // duration.
            if (__instance is Player player)
                player.GetComponent<VampireController>()?.BloodRage?.Combat.FreezeFrame(duration);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectJumpMods")]
        private static void AfterJumpMods(Character ___m_character, ref Vector3 jump)
        {
            // Only a positive upward jump of the local player, while the rage effect is active, is
            // changed.
            if (___m_character is not Player player || player != Player.m_localPlayer || !BloodRageEffect.IsActive(player) || jump.y <= 0f)
                return;
            // Scaling by sqrt(1.25), about 1.118, raises the peak of a ballistic jump by 25%,
            // since that peak grows with the square of upward speed; for example, 10 becomes about
            // 11.18.
            jump.y *= Mathf.Sqrt(1.25f);
        }
    }
}
