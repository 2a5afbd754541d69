/*
 * Ties the blood hunt systems to the game's network lifecycle. Handlers register when ZNet wakes.
 * Each ZNet update ticks the server side on the server and the client side on any non-dedicated
 * instance. World and profile saves persist hunt data, and destroying ZNet resets both sides. It
 * also blocks skipping to morning while the server holds the night, and lets the hunt menu handle
 * Escape.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Hunts;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class BloodHuntLifecyclePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static void RegisterRpc()
        {
            BloodHuntNetwork.Register();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
        private static void Tick(ZNet __instance)
        {
            // A host that is both server and non-dedicated ticks both sides in the same update.
            if (__instance.IsServer()) BloodHuntServer.Tick();
            if (!__instance.IsDedicated()) BloodHuntClient.Tick();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
        private static void WorldSave()
        {
            BloodHuntServer.Save();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        private static void Reset()
        {
            BloodHuntClient.Reset();
            BloodHuntServer.Reset();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
        private static void ProfileSaved(PlayerProfile __instance, bool __result)
        {
            // Only a successful profile save is passed on to the client.
            if (__result) BloodHuntClient.ProfileSaved(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SkipToMorning))]
        private static bool SkipNight() => !BloodHuntServer.HoldsNight;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        private static bool CloseWithEscape()
        {
            // While the hunt menu is open, the game menu's Update is skipped every frame. Escape
            // then closes the hunt menu, and the game's own menu handling does not run.
            if (!BloodHuntMenu.IsOpen) return true;
            if (Input.GetKeyDown(KeyCode.Escape)) BloodHuntMenu.Close();
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        private static void Inventory()
        {
            BloodHuntMenu.Inventory();
        }
    }
}
