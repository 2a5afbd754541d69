/*
 * Lets an active vampire near a Heart of Darkness rest as if near a fire. The Bed.CheckFire prefix
 * answers true in that case and otherwise leaves vanilla in charge. The transpiler rewrites
 * Player.UpdateEnvStatusEffects so the fire flag used in the resting condition passes through
 * HasRestSource, which keeps a true flag and adds the Heart case. Both paths share CanRestHere.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Vampirizm.Building;
using Vampirizm.Core;

namespace Vampirizm.Patches;

[HarmonyPatch]
internal static class HeartOfDarknessPatches
{
    [HarmonyPatch(typeof(Bed), nameof(Bed.CheckFire))]
    [HarmonyPrefix]
    private static bool BeforeCheckFire(Bed __instance, Player human, ref bool __result)
    {
        // Bed fire checks pass for a vampire near the Heart, and otherwise vanilla CheckFire
        // decides.
        if (!CanRestHere(human, __instance.transform.position))
            return true;
        __result = true;
        return false;
    }

    // Valheim's resting test checks nothing but fire. Preserve its exact local and
    // call sequence, then let the Heart of Darkness satisfy that check.
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
    private static IEnumerable<CodeInstruction> AllowRestNearTheHeart(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var nearFireTimer = AccessTools.Field(typeof(Player), "m_nearFireTimer");
        var restingEffect = AccessTools.Field(typeof(SEMan), "s_statusEffectResting");

        // Searches for the near-fire comparison: a load of m_nearFireTimer followed by a float
        // constant, a less-than compare and a store to a local. That local holds the fire flag.
        int start = code.FindIndex(i => i.LoadsField(nearFireTimer));
        while (start >= 0 && start + 3 < code.Count)
        {
            if (code[start + 1].opcode == OpCodes.Ldc_R4 && code[start + 2].opcode == OpCodes.Clt && code[start + 3].IsStloc())
                break;
            start = code.FindIndex(start + 1, i => i.LoadsField(nearFireTimer));
        }

        if (start >= 0 && start + 3 < code.Count)
        {
            int fireLocal = LocalIndex(code[start + 3]);
            // Finds where the flag enters the resting condition: the flag is loaded, ANDed, and
            // stored and reloaded. A branch-if-false follows, then a load of this, a field, and
            // the resting status effect.
            var match = new CodeMatcher(code)
                .MatchStartForward(
                    new CodeMatch(i => i.IsLdloc() && LocalIndex(i) == fireLocal),
                    new CodeMatch(OpCodes.And),
                    new CodeMatch(i => i.IsStloc()),
                    new CodeMatch(i => i.IsLdloc()),
                    new CodeMatch(i => i.opcode == OpCodes.Brfalse || i.opcode == OpCodes.Brfalse_S),
                    new CodeMatch(OpCodes.Ldarg_0),
                    new CodeMatch(OpCodes.Ldfld),
                    new CodeMatch(i => i.LoadsField(restingEffect)));
            // The store and the reload must use the same local, or the match is not the expected
            // condition.
            if (match.IsValid && LocalIndex(code[match.Pos + 2]) == LocalIndex(code[match.Pos + 3]))
            {
                // Inserted right after the flag load. With ldarg.0 the stack holds (flag, this),
                // which matches HasRestSource(bool, Player), and its result replaces the flag
                // before the AND.
                code.InsertRange(match.Pos + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    CodeInstruction.Call(typeof(HeartOfDarknessPatches), nameof(HasRestSource))
                });
                return code;
            }
        }

        // With no match, the method is returned unchanged after a warning.
        Plugin.Warn("Could not locate Valheim's resting fire check for Heart of Darkness");
        return code;
    }

    /// <summary>
    /// Reads the local slot from a LocalBuilder operand, from the short opcodes for slots 0 to 3,
    /// or else from a numeric operand. For example, ldloc.s with operand 5 gives 5.
    /// </summary>
    static int LocalIndex(CodeInstruction instruction)
    {
        if (instruction.operand is LocalBuilder local)
            return local.LocalIndex;
        var opcode = instruction.opcode;
        if (opcode == OpCodes.Ldloc_0 || opcode == OpCodes.Stloc_0) return 0;
        if (opcode == OpCodes.Ldloc_1 || opcode == OpCodes.Stloc_1) return 1;
        if (opcode == OpCodes.Ldloc_2 || opcode == OpCodes.Stloc_2) return 2;
        if (opcode == OpCodes.Ldloc_3 || opcode == OpCodes.Stloc_3) return 3;
        return Convert.ToInt32(instruction.operand);
    }

    /// <summary>
    /// Called from the patched IL, and its parameter order follows the stack, flag first.
    /// </summary>
    static bool HasRestSource(bool nearFire, Player player)
    {
        return nearFire || CanRestHere(player, player.transform.position);
    }
    /// <summary>
    /// True only for a non-null player whose controller is an active vampire and whose point is
    /// near a Heart of Darkness.
    /// </summary>
    static bool CanRestHere(Player player, Vector3 point)
    {
        return player != null && (player.GetComponent<VampireController>()?.IsActiveVampire ?? false) && HeartOfDarkness.IsNear(point);
    }
}
