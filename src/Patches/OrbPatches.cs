/*
 * Keeps the orb item under this code's control. When the orb is hidden in the right hand, its back
 * visual is cleared. When the local player attacks with it, the attack goes to the player's
 * VampireController and the vanilla attack never runs. The local player's incoming damage is first
 * offered to the orb to intercept. The orb recipe's required station level is capped at the
 * highest level that the station's extensions could give.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Items;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class OrbPatches
    {
        /// <summary>
        /// Reads the private m_hiddenRightItem field, the item holstered from the right hand, which
        /// SetupVisEquipment does not pass in.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
        private static void AfterSetupVisEquipment(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            // Ragdolls are skipped, as is any case where the holstered item is not the orb.
            if (isRagdoll || visEq == null || !VampireOrb.IsOrb(HiddenRightItem(__instance)))
            {
                return;
            }

            visEq.SetRightBackItem(0, 0);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool BeforeStartAttack(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Only the local player is handled, and only while the plugin is loaded. Other
            // characters keep the vanilla attack.
            if (__instance != Player.m_localPlayer || Plugin.Instance == null)
            {
                return true;
            }

            var item = __instance.RightItem;
            if (!VampireOrb.IsOrb(item))
            {
                return true;
            }

            var controller = __instance.GetComponent<VampireController>();
            // Skipping the original means the cast result alone decides __result. A missing
            // controller counts as a failed attack.
            __result = controller != null && controller.Orb.TryCast(item, secondaryAttack);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static bool BeforeRpcDamage(Character __instance, HitData hit)
        {
            if (__instance != Player.m_localPlayer || Plugin.Instance == null)
            {
                return true;
            }

            var controller = __instance.GetComponent<VampireController>();
            // Damage that the orb intercepts is dropped by skipping the original. With no
            // controller, the damage passes through.
            return controller == null || !controller.Orb.Intercept(hit);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
        private static void AfterGetRequiredStationLevel(Recipe __instance, ref int __result)
        {
            // Only the recipe whose item prefab name matches exactly is capped. Every other recipe
            // keeps the vanilla level.
            if (__instance == null || __instance.m_item == null || __instance.m_item.name != "VampirizmOrb")
            {
                return;
            }

            // Never require a level beyond what the station's extensions can reach.
            __result = Mathf.Min(__result, MaxStationLevel(__instance.m_craftingStation));
        }

        private static string _capStation;
        private static int _capLevel;

        /// <summary>
        /// Counts the prefabs whose StationExtension points at a station with this name. If any of
        /// them stacks, the cap is unlimited; otherwise it is 1 + count, so 3 non-stacking
        /// extensions give 4. A null station or a missing scene also means no cap.
        /// </summary>
        private static int MaxStationLevel(CraftingStation station)
        {
            if (station == null || ZNetScene.instance == null)
            {
                return int.MaxValue;
            }

            // The cache holds one station name at a time. Asking about a different station rescans
            // the prefabs and replaces the cached entry.
            if (_capStation == station.m_name)
            {
                return _capLevel;
            }

            var pieces = 0;
            var hasStack = false;
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var extension = prefab != null ? prefab.GetComponent<StationExtension>() : null;
                if (extension == null || extension.m_craftingStation == null || extension.m_craftingStation.m_name != station.m_name)
                {
                    continue;
                }

                pieces++;
                hasStack |= extension.m_stack;
            }

            _capStation = station.m_name;
            _capLevel = hasStack ? int.MaxValue : 1 + pieces;
            return _capLevel;
        }
    }
}
