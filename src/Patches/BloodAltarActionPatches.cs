/*
 * While the local player is locked by the blood altar ritual, these prefixes cancel attacks, item
 * use, jumps and dodges, and InAttack reads true. Locked compares against Player.m_localPlayer, so
 * other characters pass through unchanged.
 */
using HarmonyLib;
using Vampirizm.Building;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class BloodAltarActionPatches
    {
        private static bool Locked(UnityEngine.Component component)
            => component == Player.m_localPlayer && BloodAltarRitualEffect.Locked;

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool Attack(Humanoid __instance, ref bool __result)
        {
            if (!Locked(__instance)) return true;
            __result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool Use(Humanoid __instance) => !Locked(__instance);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
        private static bool Jump(Character __instance) => !Locked(__instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.InAttack))]
        private static void InAttack(Player __instance, ref bool __result)
        {
            // Only a false result is ever overwritten; an unlocked player keeps the game's own
            // value.
            if (Locked(__instance)) __result = true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.Dodge))]
        private static bool Dodge(Player __instance) => !Locked(__instance);
    }
}
