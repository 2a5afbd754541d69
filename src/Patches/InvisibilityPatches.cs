/*
 * Hides players whom VampireNetwork reports invisible. For remote invisible players, the model
 * stays hidden, hover name and targeting are suppressed, and the crosshair ignores them. For any
 * invisible player, AI can neither sense, see nor hear them, nor keep them as a target. Any item
 * use by the local player ends their invisibility. Character.Awake calls VampireController.Ensure
 * for every Player.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Networking;

namespace Vampirizm.Patches;

[HarmonyPatch]
internal static class InvisibilityPatches
{
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals))]
    [HarmonyPrefix]
    private static void BeforeEquipmentVisuals(VisEquipment __instance)
    {
        // m_playerComponent may be null, so the Player is looked up on the same object instead.
        // Its invisibility hook then runs before each equipment visuals update.
        var player = __instance.m_playerComponent;
        if (player == null)
            player = __instance.GetComponent<Player>();
        if (player != null)
            player.GetComponent<VampireController>()?.Invisibility?.BeforeEquipmentUpdate();
    }

    // Do not let Valheim re-enable another invisible player's model.
    [HarmonyPatch(typeof(Character), nameof(Character.SetVisible))]
    [HarmonyPrefix]
    private static void BeforeSetVisible(Character __instance, ref bool visible)
    {
        if (__instance is Player player && player != Player.m_localPlayer && VampireNetwork.IsInvisible(player))
            visible = false;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    [HarmonyPostfix]
    private static void AfterCharacterAwake(Character __instance)
    {
        if (__instance is Player player)
            VampireController.Ensure(player);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    [HarmonyPrefix]
    private static void BeforeUseItem(Humanoid __instance)
    {
        // Any deliberate weapon/item use restores the visible mode.
        if (__instance is Player player && player == Player.m_localPlayer)
            player.GetComponent<VampireController>()?.Invisibility.End(true);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    [HarmonyPrefix]
    private static bool BeforeGetHoverName(Player __instance, ref string __result)
    {
        // A remote invisible player gets an empty hover name and vanilla is skipped, while
        // everyone else keeps the vanilla name.
        if (__instance == Player.m_localPlayer || !VampireNetwork.IsInvisible(__instance))
            return true;
        __result = "";
        return false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnTargeted))]
    [HarmonyPrefix]
    private static bool BeforeOnTargeted(Player __instance)
    {
        // Returning false skips vanilla OnTargeted for remote invisible players only.
        return __instance == Player.m_localPlayer || !VampireNetwork.IsInvisible(__instance);
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
    [HarmonyPrefix]
    private static void BeforeUpdateCrosshair(ref Player __0)
    {
        // __0 is the player passed to the crosshair update, and a null value leaves an invisible
        // remote player out of the crosshair.
        if (__0 != null && __0 != Player.m_localPlayer && VampireNetwork.IsInvisible(__0))
            __0 = null;
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSenseTarget), typeof(Character))]
    [HarmonyPrefix]
    private static bool BeforeCanSenseTarget(Character target, ref bool __result)
    {
        // Unlike the display patches, the three sense checks apply to every invisible player, the
        // local one included.
        return NotInvisible(target, ref __result);
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), typeof(Character))]
    [HarmonyPrefix]
    private static bool BeforeCanSeeTarget(Character target, ref bool __result)
    {
        return NotInvisible(target, ref __result);
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanHearTarget), typeof(Character))]
    [HarmonyPrefix]
    private static bool BeforeCanHearTarget(Character target, ref bool __result)
    {
        return NotInvisible(target, ref __result);
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.GetTargetCreature))]
    [HarmonyPostfix]
    private static void AfterGetBaseTarget(ref Character __result)
    {
        // Vanilla may still pick an invisible player, so the result is cleared afterwards.
        if (__result is Player player && VampireNetwork.IsInvisible(player))
            __result = null;
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.GetTargetCreature))]
    [HarmonyPostfix]
    private static void AfterGetMonsterTarget(ref Character __result)
    {
        if (__result is Player player && VampireNetwork.IsInvisible(player))
            __result = null;
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetTarget))]
    [HarmonyPrefix]
    private static bool BeforeSetMonsterTarget(Character attacker)
    {
        // An invisible player's attack never makes a monster retarget, while non-player attackers
        // pass through.
        return attacker is not Player player || !VampireNetwork.IsInvisible(player);
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    [HarmonyPostfix]
    private static void AfterMonsterAi(MonsterAI __instance)
    {
        // On each UpdateAI, a monster locked onto an invisible player drops it through a reflected
        // SetTarget call. The call gets a one-element array whose entry is null, and then the
        // monster stops moving.
        var target = MonsterTarget(__instance) as Player;
        if (target == null || !VampireNetwork.IsInvisible(target))
            return;
        ClearMonsterTarget.Invoke(__instance, new object[1]);
        __instance.StopMoving();
    }

    [HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
    [HarmonyPostfix]
    private static void AfterAnimalAi(AnimalAI __instance)
    {
        var target = AnimalTarget(__instance) as Player;
        if (target == null || !VampireNetwork.IsInvisible(target))
            return;
        // AnimalAI's target is cleared by writing through the field ref, and then the animal
        // stops.
        AnimalTarget(__instance) = null;
        __instance.StopMoving();
    }

    /// <summary>
    /// Shared by the three sense checks: an invisible player yields false and skips vanilla, while
    /// any other target runs the original.
    /// </summary>
    static bool NotInvisible(Character target, ref bool result)
    {
        if (target is Player player && VampireNetwork.IsInvisible(player))
        {
            result = false;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Field refs to the private AI target fields, read and written by the UpdateAI postfixes
    /// above. ClearMonsterTarget is looked up by its name alone.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> MonsterTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<AnimalAI, Character> AnimalTarget = AccessTools.FieldRefAccess<AnimalAI, Character>("m_target");
    private static readonly System.Reflection.MethodInfo ClearMonsterTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget");
}
