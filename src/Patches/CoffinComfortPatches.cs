/*
 * Removes coffins and the heart from the comfort pieces counted for a player, depending on whether
 * that player is a vampire and whether the heart is placed. CalculateComfortLevel records its
 * player in a thread-static field for the duration of the call. The GetNearbyComfortPieces postfix
 * filters for that player, or for the local player when no calculation is in progress.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Vampirizm.Building;
using Vampirizm.Networking;

namespace Vampirizm.Patches
{
    /// <summary>Hides coffins from non-vampires' comfort, and the heart unless it is placed and the player is a vampire.</summary>
    [HarmonyPatch]
    internal static class CoffinComfortPatches
    {
        /// <summary>
        /// Per-thread; the prefix saves the previous value in __state and the finalizer restores
        /// it, so nested or failing calls leave it as it was.
        /// </summary>
        [ThreadStatic]
        private static Player _comfortPlayer;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), typeof(Player))]
        private static void BeforeCalculateComfort(Player player, out Player __state)
        {
            __state = _comfortPlayer;
            _comfortPlayer = player;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), typeof(Player))]
        private static void AfterCalculateComfort(Player __state) => _comfortPlayer = __state;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.GetNearbyComfortPieces))]
        private static void AfterGetNearbyComfortPieces(List<Piece> __result)
        {
            var player = _comfortPlayer != null ? _comfortPlayer : Player.m_localPlayer;
            var vampire = player != null && VampireNetwork.IsVampire(player);
            // Walks backwards so RemoveAt does not shift entries not yet visited. The heart is
            // dropped unless the player is a vampire and it is placed, coffins are dropped for
            // non-vampires, and null entries stay.
            for (var i = __result.Count - 1; i >= 0; i--)
            {
                var piece = __result[i];
                if (piece == null)
                    continue;
                var isHeart = piece.TryGetComponent(out HeartOfDarkness heart) && (!vampire || !heart.IsPlaced);
                var isCoffin = !vampire && piece.GetComponent<CoffinBed>() != null;
                if (isHeart || isCoffin)
                    __result.RemoveAt(i);
            }
        }
    }
}
