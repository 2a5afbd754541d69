/*
 * When Hud awakens, adds BloodHud and AbilityHud to its object, each only if it is missing, so no
 * duplicate is added.
 */
using HarmonyLib;
using Vampirizm.UI;

namespace Vampirizm.Patches;

[HarmonyPatch]
internal static class HudPatches
{
    [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
    [HarmonyPostfix]
    private static void AfterHudAwake(Hud __instance)
    {
        if (__instance.GetComponent<BloodHud>() == null)
            __instance.gameObject.AddComponent<BloodHud>();
        if (__instance.GetComponent<AbilityHud>() == null)
            __instance.gameObject.AddComponent<AbilityHud>();
    }
}
