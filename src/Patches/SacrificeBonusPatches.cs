/*
 * Applies sacrifice and blood-essence bonuses to movement, parry and damage. Run, jump, parry and
 * swim bonuses apply only to the local player. Outgoing damage is scaled per type for any attacker
 * that is a vampire player. A transpiler sends Character.RPC_Damage's resistance step through
 * ApplyResistance, so a local vampire's resist bonuses act on the damage that resistances leave.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Vampirizm.Audio;
using Vampirizm.Building;
using Vampirizm.Core;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class SacrificeBonusPatches
    {
        /// <summary>
        /// Holds the previous swim-tracking values across UpdateSwimming, so that a nested or
        /// reentrant call puts back the outer call's state.
        /// </summary>
        private struct SwimScope
        {
            internal Character Character;
            internal bool Pending;
        }

        /// <summary>
        /// The character whose UpdateSwimming is running. Swim uses it to recognise the speed
        /// calculation made during swimming.
        /// </summary>
        [System.ThreadStatic]
        private static Character _swimming;

        /// <summary>
        /// Set on entry to UpdateSwimming and cleared by the first matching speed-mod call, so the
        /// swim bonus is applied once per swim update.
        /// </summary>
        [System.ThreadStatic]
        private static bool _swimSpeedPending;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
        private static void Run(Player __instance, ref float __result)
        {
            __result *= SacrificeBonusRules.Multiplier(LocalBonus(__instance, "run_speed_percent"));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectJumpMods))]
        private static void Jump(Character ___m_character, ref Vector3 jump)
        {
            // Zero or downward jump vectors are left alone.
            if (jump.y <= 0f)
            {
                return;
            }

            jump.y *= SacrificeBonusRules.JumpMultiplier(LocalBonus(___m_character, "jump_height_percent"));
            // The square root softens the essence factor. An essence bonus of 0.1 scales the
            // vertical component by sqrt(1.1), about 1.049.
            jump.y *= Mathf.Sqrt(1f + LocalEssenceBonus(___m_character, BloodEssenceKind.Ulv, 0.02f));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyTimedBlockBonus))]
        private static void Parry(Character ___m_character, ref float timedBlockBonus)
        {
            timedBlockBonus *= SacrificeBonusRules.Multiplier(LocalBonus(___m_character, "parry_bonus_percent"));
            timedBlockBonus *= 1f + LocalEssenceBonus(___m_character, BloodEssenceKind.Berserker, 0.01f);
        }

        /// <summary>
        /// Any character other than the local player, or one without a controller, gets 0, which
        /// leaves the value unscaled.
        /// </summary>
        private static float LocalBonus(Character character, string stat)
        {
            return character != null && character == Player.m_localPlayer
                ? character.GetComponent<VampireController>()?.Bonus(stat) ?? 0f
                : 0f;
        }

        /// <summary>
        /// The character check matches LocalBonus, but the bonus itself comes from the static local
        /// controller, not from the character's own component.
        /// </summary>
        private static float LocalEssenceBonus(Character character, BloodEssenceKind kind, float perJar)
        {
            return character != null && character == Player.m_localPlayer
                ? VampireController.Local?.EssenceBonus(kind, perJar) ?? 0f
                : 0f;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        private static void BeforeSwimming(Character __instance, out SwimScope __state)
        {
            // The outer values are saved before being overwritten. The finalizer restores them.
            __state = new SwimScope { Character = _swimming, Pending = _swimSpeedPending };
            _swimming = __instance;
            _swimSpeedPending = true;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        private static System.Exception AfterSwimming(System.Exception __exception, SwimScope __state)
        {
            // A finalizer runs even when UpdateSwimming throws, so the flags never leak into later
            // speed calculations. Returning __exception rethrows it unchanged.
            _swimming = __state.Character;
            _swimSpeedPending = __state.Pending;
            return __exception;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        private static void Swim(Character ___m_character, ref float speed)
        {
            // Speed-mod calls made outside UpdateSwimming, or for another character, get no swim
            // bonus.
            if (_swimming != ___m_character || !_swimSpeedPending)
            {
                return;
            }

            _swimSpeedPending = false;
            speed *= SacrificeBonusRules.Multiplier(LocalBonus(___m_character, "swim_speed_percent"));
            speed *= 1f + LocalEssenceBonus(___m_character, BloodEssenceKind.Serpent, 0.05f);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Outgoing(ref HitData hit)
        {
            // Only hits from players flagged as vampires are scaled. A null hit falls through the
            // pattern match and returns here.
            if (hit?.GetAttacker() is not Player player || !Networking.VampireNetwork.IsVampire(player))
            {
                return;
            }

            // Through the ref parameter, Damage goes on with a cloned hit, so the caller's own
            // HitData is not scaled.
            hit = hit.Clone();
            // The damage values are edited in a local and assigned back in one step at the end.
            var damage = hit.m_damage;
            damage.m_blunt *= Factor(player, "blunt");
            damage.m_slash *= Factor(player, "slash");
            damage.m_pierce *= Factor(player, "pierce");
            damage.m_fire *= Factor(player, "fire");
            damage.m_frost *= Factor(player, "frost");
            damage.m_lightning *= Factor(player, "lightning");
            damage.m_poison *= Factor(player, "poison");
            damage.m_spirit *= Factor(player, "spirit");
            hit.m_damage = damage;
        }

        private static float Factor(Player player, string type)
        {
            // Builds keys such as "damage_fire_percent". The bonus is read through the network
            // layer, so it works for attackers who are not the local player.
            return SacrificeBonusRules.Multiplier(Networking.VampireNetwork.Bonus(player, "damage_" + type + "_percent"));
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static IEnumerable<CodeInstruction> Resistance(IEnumerable<CodeInstruction> instructions)
        {
            var target = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyResistance));
            var replacement = AccessTools.Method(typeof(SacrificeBonusPatches), nameof(ApplyResistance));
            var found = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(target))
                {
                    found++;
                    var character = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels move to the inserted load so that branches which targeted the old
                    // call still land at the start of the new sequence.
                    character.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return character;
                    yield return new CodeInstruction(OpCodes.Call, replacement);
                }
                else
                {
                    yield return instruction;
                }
            }

            // Anything other than exactly one call site throws, so patching fails instead of
            // silently leaving resistances unhooked.
            if (found != 1)
            {
                throw new System.InvalidOperationException("Expected one final Character.RPC_Damage resistance call; found " + found);
            }
        }

        private static void ApplyResistance(HitData hit, HitData.DamageModifiers mods, out HitData.DamageModifier significant, Character victim)
        {
            // Damage is captured before the vanilla resistances run, so each type can be compared
            // before and after.
            var before = hit.m_damage;
            hit.ApplyResistance(mods, out significant);
            if (victim != Player.m_localPlayer)
            {
                return;
            }

            var controller = victim.GetComponent<VampireController>();
            // Non-vampires, or a missing controller, keep the vanilla result unchanged.
            if (controller?.IsActiveVampire != true)
            {
                return;
            }

            var after = hit.m_damage;
            after.m_blunt = Reduce(before.m_blunt, after.m_blunt, controller, "blunt");
            after.m_slash = Reduce(before.m_slash, after.m_slash, controller, "slash");
            after.m_pierce = Reduce(before.m_pierce, after.m_pierce, controller, "pierce");
            after.m_fire = Reduce(before.m_fire, after.m_fire, controller, "fire");
            after.m_frost = Reduce(before.m_frost, after.m_frost, controller, "frost");
            after.m_lightning = Reduce(before.m_lightning, after.m_lightning, controller, "lightning");
            after.m_poison = Reduce(before.m_poison, after.m_poison, controller, "poison");
            after.m_spirit = Reduce(before.m_spirit, after.m_spirit, controller, "spirit");
            hit.m_damage = after;
        }

        private static float Reduce(float before, float after, VampireController c, string type)
        {
            // Passes both the pre-resistance and post-resistance amounts to Resist with a bonus
            // key such as "resist_slash_percent".
            return SacrificeBonusRules.Resist(before, after, c.Bonus("resist_" + type + "_percent"));
        }
    }
}
