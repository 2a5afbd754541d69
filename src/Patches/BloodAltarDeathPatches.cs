/*
 * Detects kills that count as blood sacrifices. The prefix stores an eligible victim's health, id,
 * killer and position in Harmony's __state. The postfix reports a fatal hit to the nearest altar
 * that may accept it. Two more patches let an altar's object be destroyed only when
 * TransferRecovery returns true.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using Vampirizm.Building;
using Vampirizm.Configuration;
using Vampirizm.Feeding;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class BloodAltarDeathPatches
    {
        /// <summary>
        /// Passed from prefix to postfix by value. The default has Eligible false, so the postfix
        /// ignores any hit the prefix rejected.
        /// </summary>
        internal struct FatalCandidate
        {
            internal bool Eligible;
            internal float Health;
            internal ZDOID Victim;
            internal Player Killer;
            internal Vector3 Point;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static void BeforeDamage(Character __instance, HitData hit, out FatalCandidate __state)
        {
            __state = default;
            var view = __instance.GetComponent<ZNetView>();
            // Only the peer owning the victim's ZDO, hit by a Player attacker, builds a candidate.
            if (view == null || !view.IsValid() || !view.IsOwner() || hit?.GetAttacker() is not Player killer) return;

            BloodAltarConfig settings = Plugin.Instance.AltarSettings.Current;
            if (!DonorRegistry.IsEligibleDonor(__instance, settings.BloodSacrifice.AllowTamed)) return;

            __state = new()
            {
                Eligible = true,
                Health = __instance.GetHealth(),
                Victim = view.GetZDO().m_uid,
                Killer = killer,
                Point = __instance.transform.position
            };
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static void AfterDamage(Character __instance, FatalCandidate __state)
        {
            // Health above zero before the hit and at or below zero after marks this hit as the
            // fatal one, so a victim already at zero does not count again.
            if (!__state.Eligible || __state.Health <= 0f || __instance.GetHealth() > 0f ||
                __state.Killer == null) return;

            Vector3 point = __state.Point;
            BloodAltarConfig settings = Plugin.Instance.AltarSettings.Current;
            long killer = __state.Killer.GetPlayerID();
            // Candidates are altars not in recovery that CanSacrifice accepts for this killer at
            // this squared distance. The closest wins, and ties fall back to ordinal AltarId so
            // the pick is deterministic. For example, with accepting altars at 3 m and 5 m, the 3
            // m altar gets the death.
            BloodAltarInteraction altar = BloodAltarInteraction.Instances
                .Where(a => a != null && !a.Recovery && BloodAltarRules.CanSacrifice(
                    a.State,
                    killer,
                    (a.transform.position - point).sqrMagnitude,
                    settings.BloodSacrifice.RadiusM))
                .OrderBy(a => (a.transform.position - point).sqrMagnitude)
                .ThenBy(a => a.State.AltarId, StringComparer.Ordinal)
                .FirstOrDefault();
            altar?.ReportDeath(__state.Victim, __state.Killer, point);
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
    internal static class BloodAltarDestructionPatch
    {
        /// <summary>
        /// Without an altar component, destruction proceeds; with one, it proceeds only if
        /// TransferRecovery returns true.
        /// </summary>
        private static bool Prefix(WearNTear __instance)
            => !__instance.TryGetComponent(out BloodAltarInteraction altar) || altar.TransferRecovery();
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy), new[] { typeof(GameObject) })]
    internal static class BloodAltarNetworkDestructionPatch
    {
        private static bool Prefix(GameObject go)
            => go == null || !go.TryGetComponent(out BloodAltarInteraction altar) ||
               altar.TransferRecovery();
    }
}
