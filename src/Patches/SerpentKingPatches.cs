/*
 * Adjusts serpent creatures through their SerpentHydra component and transformed state.
 * Transformed serpents get scaled maximum health, no regeneration and no despawn. A hydra's
 * cooldowns are synced before it picks a weapon. A breath attack can be vetoed before it starts,
 * then reported and aimed at the AI's target. An intro phase halts the AI.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Audio;
using Vampirizm.Creatures;

namespace Vampirizm.Patches
{
    [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase))]
    internal static class SerpentHealthPatch
    {
        /// <summary>
        /// Scales the base maximum health by SerpentHalloween.Health only for transformed
        /// characters.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
        {
            if (SerpentHalloween.IsTransformed(__instance))
            {
                __result *= SerpentHalloween.Health;
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipBestWeapon))]
    internal static class SerpentCooldownPatch
    {
        private static void Prefix(Humanoid __instance)
        {
            // Cooldowns are synced before the weapon is chosen.
            __instance.GetComponent<SerpentHydra>()?.SyncCooldowns();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class SerpentBreathPatch
    {
        /// <summary>
        /// __state carries the chosen weapon to the postfix. It stays null for non-hydras, so the
        /// postfix does nothing for them.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result, out ItemDrop.ItemData __state)
        {
            __state = null;
            var hydra = __instance.GetComponent<SerpentHydra>();
            if (hydra == null)
            {
                return true;
            }

            __state = __instance.GetCurrentWeapon();
            SerpentSounds.ApplyTaunt(__instance, __state);
            // When the hydra refuses the breath, the original is skipped and the attack reports
            // failure.
            if (hydra.CanBreathe(__state))
            {
                return true;
            }

            __result = false;
            return false;
        }

        private static void Postfix(Humanoid __instance, bool __result, ItemDrop.ItemData __state)
        {
            // Only an attack that actually started is reported, with the weapon captured in the
            // prefix.
            if (__result && __state != null)
            {
                __instance.GetComponent<SerpentHydra>()?.AttackStarted(__state);
            }
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.GetMeleeAttackDir))]
    internal static class SerpentBreathAimPatch
    {
        private static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, Transform originJoint, ref Vector3 attackDir)
        {
            // Applies only to hydra weapons that have a cooldown key and a valid origin joint.
            if (SerpentHalloween.CooldownKey(___m_weapon) == null || originJoint == null || ___m_character.GetComponent<SerpentHydra>() == null)
            {
                return;
            }

            var ai = ___m_character.GetComponent<MonsterAI>();
            var target = ai.GetTargetCreature();
            var point = ai.GetStaticTarget();
            if (target == null && point == null)
            {
                return;
            }

            // Aims from the origin joint to the target creature's centre, or to a static target's
            // centre when there is no creature.
            var direction = (target != null ? target.GetCenterPoint() : point.GetCenter()) - originJoint.position;
            // A near-zero vector would normalize badly, so the vanilla direction is kept.
            if (direction.sqrMagnitude > 0.001f)
            {
                attackDir = direction.normalized;
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    internal static class SerpentIntroPatch
    {
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            var hydra = __instance.GetComponent<SerpentHydra>();
            if (hydra == null || !hydra.UpdateIntro())
            {
                return true;
            }

            // While UpdateIntro reports the intro running, the creature stops and the whole AI
            // update is skipped.
            __instance.StopMoving();
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.SetAlerted))]
    internal static class SerpentAlertPatch
    {
        private static void Postfix(BaseAI __instance, bool alert)
        {
            if (alert)
            {
                __instance.GetComponent<SerpentHydra>()?.Alerted();
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateRegeneration))]
    internal static class SerpentKingRegenerationPatch
    {
        private static bool Prefix(BaseAI __instance)
        {
            // Regeneration is suppressed for transformed serpents.
            return !SerpentHalloween.IsTransformed(__instance.GetComponent<Character>());
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveAwayAndDespawn))]
    internal static class SerpentKingDespawnPatch
    {
        private static bool Prefix(BaseAI __instance)
        {
            // Transformed serpents never take the move-away-and-despawn path.
            return !SerpentHalloween.IsTransformed(__instance.GetComponent<Character>());
        }
    }
}
