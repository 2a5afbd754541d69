/*
 * Before Player.OnDeath runs, passes the death to that player's VampireController, if the player
 * has one.
 */
using HarmonyLib;
using Vampirizm.Core;

namespace Vampirizm.Patches;

[HarmonyPatch]
internal static class DeathPatches
{
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    [HarmonyPrefix]
    private static void BeforeDeath(Player __instance)
    {
        __instance.GetComponent<VampireController>()?.OnDeath();
    }
}
