/*
 * Prefixes that stop a local player in bat form from using items, interacting or placing builds,
 * and make bat form ignore equipped armour. Body armour becomes only the status-effect armour
 * modifiers, and armour damage mods and durability loss are skipped. A prefix returning false
 * skips the game's method.
 */
using HarmonyLib;
using Vampirizm.Core;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class BatFormPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool BeforeUseItem(Humanoid __instance)
            => __instance is not Player player
               || player != Player.m_localPlayer
               || player.GetComponent<VampireController>()?.BatForm.Active != true;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
        private static bool BeforeInteract(Player __instance)
            => __instance != Player.m_localPlayer
               || __instance.GetComponent<VampireController>()?.BatForm.Active != true;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        private static bool BeforeUpdatePlacement(Player __instance)
            => __instance != Player.m_localPlayer
               || __instance.GetComponent<VampireController>()?.BatForm.Active != true;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
        private static bool BeforeGetBodyArmor(Player __instance, ref float __result)
        {
            // Unlike the prefixes above, these armour checks apply to any Player passed in, not
            // only the local one. Starting from 0 instead of the gear total leaves only what
            // ApplyArmorMods contributes.
            if (!Networking.VampireNetwork.IsBatForm(__instance)) return true;
            __result = 0f;
            __instance.GetSEMan().ApplyArmorMods(ref __result);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
        private static bool BeforeApplyArmorDamageMods(Player __instance)
            => !Networking.VampireNetwork.IsBatForm(__instance);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
        private static bool BeforeDamageArmorDurability(Player __instance)
            => !Networking.VampireNetwork.IsBatForm(__instance);
    }
}
