/*
 * Brackets Player.UpdateStats by saving m_eiterRegen in the prefix's __state and writing it back
 * in the postfix, so no change made to it during that call persists. Separately, after each
 * non-forced UpdateFood of the local player, an active vampire's controller applies its eitr
 * regen.
 */
using HarmonyLib;
using Vampirizm.Core;

namespace Vampirizm.Patches;

[HarmonyPatch]
internal static class EitrPatches
{
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), typeof(float))]
    [HarmonyPrefix]
    private static void BeforeUpdateStats(Player __instance, out float __state)
    {
        __state = __instance.m_eiterRegen;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
    [HarmonyPostfix]
    private static void AfterUpdateFood(Player __instance, bool forceUpdate)
    {
        // Forced food updates and other players' updates are skipped.
        if (forceUpdate || __instance != Player.m_localPlayer)
            return;

        var controller = __instance.GetComponent<VampireController>();
        if (controller != null && controller.IsActiveVampire)
            controller.ApplyEitrRegen();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), typeof(float))]
    [HarmonyPostfix]
    private static void AfterUpdateStats(Player __instance, float __state)
    {
        __instance.m_eiterRegen = __state;
    }
}
