/*
 * Harmony hooks that pass the local player's input and physics to the vampire abilities on
 * VampireController. After input is read, bat form and blood rage combat learn whether input is
 * allowed. Before controls are applied, they are masked by the altar ritual lock, bat form or
 * dash. After walking updates, the dash, bat form and drain advance their fixed steps.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Core;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class AbilityPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
        private static void AfterTakeInput(PlayerController __instance, bool __result)
        {
            if (__instance == null) return;
            var player = __instance.GetComponent<Player>();
            // Remote players run the same methods, but only the local player's own abilities are
            // driven here.
            if (player != Player.m_localPlayer) return;
            var vampire = player.GetComponent<VampireController>();
            // The original TakeInput result is passed on, so the abilities see false whenever the
            // game itself refuses input. The null-conditional skips players that have no
            // VampireController.
            vampire?.BatForm.SetInputAllowed(__result);
            vampire?.BloodRage.Combat.SetInputAllowed(__result);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void BeforeSetControls(
            Player __instance,
            ref Vector3 movedir,
            ref bool attack,
            ref bool attackHold,
            ref bool secondaryAttack,
            ref bool secondaryAttackHold,
            ref bool block,
            ref bool blockHold,
            ref bool jump,
            ref bool crouch,
            ref bool run,
            ref bool autoRun,
            ref bool dodge)
        {
            if (__instance != Player.m_localPlayer) return;
            var vampire = __instance.GetComponent<VampireController>();
            if (vampire == null) return;
            // The altar ritual lock takes precedence over every ability: all movement and actions
            // are zeroed and the ability branches below are skipped.
            if (Building.BloodAltarRitualEffect.Locked)
            {
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold =
                    block = blockHold = false;
                jump = crouch = run = autoRun = dodge = false;
                return;
            }
            if (vampire.BatForm.Active)
            {
                // Bat form receives the raw movedir and run before run is cleared. Secondary
                // attack is left intact so the bite prefix in BitePatches can still read it.
                vampire.BatForm.SetControls(movedir, run);
                attack = attackHold = false;
                block = blockHold = false;
                dodge = run = autoRun = false;
                jump = crouch = false;
            }
            else if (vampire.Dash.Active)
            {
                // During a dash every control, secondary attack included, is cleared, so no player
                // input runs alongside the dash.
                movedir = Vector3.zero;
                attack = attackHold = false;
                secondaryAttack = secondaryAttackHold = false;
                block = blockHold = false;
                jump = crouch = run = autoRun = dodge = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
        private static void AfterUpdateWalking(Character __instance, float dt)
        {
            if (__instance != Player.m_localPlayer) return;
            var vampire = __instance.GetComponent<VampireController>();
            if (vampire == null) return;
            // Dash steps first. The rigidbody velocity is read only while draining and is zero
            // otherwise. Bat form and drain then step in that order.
            vampire.Dash.FixedStep(dt);
            var velocity = vampire.Drain.Active
                ? __instance.GetComponent<Rigidbody>().linearVelocity
                : Vector3.zero;
            vampire.BatForm.FixedStep();
            vampire.Drain.FixedStep(dt, velocity);
        }
    }
}
