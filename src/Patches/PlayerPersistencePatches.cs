/*
 * Attaches a VampireController to the local player. It loads the controller's state after the
 * vanilla player load, and lets the controller save just before the vanilla save.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Feeding;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class PlayerPersistencePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
        private static void AfterSetLocalPlayer(Player __instance)
        {
            VampireController.Ensure(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        private static void AfterLoad(Player __instance)
        {
            // Ensure runs again here because Load can come before SetLocalPlayer. The food is
            // rewrapped only after the state has loaded.
            VampireController.Ensure(__instance).LoadState();
            VampireFood.Rewrap(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        private static void BeforeSave(Player __instance)
        {
            // Saving skips players that never got a controller instead of creating one.
            var controller = __instance.GetComponent<VampireController>();
            if (controller != null)
            {
                controller.SaveState();
            }
        }
    }
}
