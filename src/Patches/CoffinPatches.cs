/*
 * Limits coffin beds to active vampires and shows the coffin piece's localized name on hover; beds
 * without a CoffinBed component keep vanilla behaviour in every patch.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Building;
using Vampirizm.Core;

namespace Vampirizm.Patches
{
    /// <summary>Restricts coffin use to active vampires and adds the coffin name to hover text.</summary>
    [HarmonyPatch]
    internal static class CoffinPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
        private static bool BeforeInteract(Bed __instance, Humanoid human, bool repeat, ref bool __result)
        {
            if (__instance.GetComponent<CoffinBed>() == null)
                return true;
            // Active vampires fall through to the normal bed interaction.
            var controller = human.GetComponent<VampireController>();
            if (controller != null && controller.IsActiveVampire)
                return true;
            // The refusal message shows only on the first press, not on repeats while the key is
            // held; the interaction then reports false without running the original.
            if (!repeat)
                human.Message(MessageHud.MessageType.Center, "$vampirizm_coffin_vampire_only");
            __result = false;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverName))]
        private static void AfterHoverName(Bed __instance, ref string __result)
        {
            if (__instance.GetComponent<CoffinBed>() != null)
                __result = global::Localization.instance.Localize(__instance.GetComponent<Piece>().m_name);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
        private static void AfterHoverText(Bed __instance, ref string __result)
        {
            // The localized piece name becomes a first line above the vanilla bed text.
            if (__instance.GetComponent<CoffinBed>() != null)
                __result = global::Localization.instance.Localize(__instance.GetComponent<Piece>().m_name) + "\n" + __result;
        }
    }
}
