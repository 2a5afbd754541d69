using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Vampirizm.Building;

// Private-area access for any player. PrivateArea.CheckAccess only evaluates
// the local player, so remote players are checked against each area directly.
internal static class BloodAltarAccess
{
    private static readonly Func<PrivateArea, bool> Enabled =
        AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));

    private static readonly Func<PrivateArea, Vector3, float, bool> Inside =
        AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));

    private static readonly Func<PrivateArea, long, bool> Permitted =
        AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));

    private static readonly FieldInfo Areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");

    // Whether the player may be affected at a point: allowed unless an enabled
    // area covering the point neither was built by nor permits the player.
    internal static bool Check(Player player, Vector3 point)
    {
        if (player == null)
        {
            return false;
        }
        if (player == Player.m_localPlayer)
        {
            // The local player goes through the game's own check.
            return PrivateArea.CheckAccess(point, 0f, false, false);
        }

        bool denied = false;
        // m_allAreas is static, so no instance is passed.
        foreach (var area in (List<PrivateArea>)Areas.GetValue(null))
        {
            if (area == null || !Enabled(area) || !Inside(area, point, 0f))
            {
                continue;
            }
            // The builder always has access.
            if (area.GetComponent<Piece>()?.GetCreator() == player.GetPlayerID()
                || Permitted(area, player.GetPlayerID()))
            {
                // One covering area that grants access is enough, even if another covering area
                // denies it.
                return true;
            }
            // Covering areas that deny are only remembered, so a later area can still grant
            // access.
            denied = true;
        }
        // A point covered by no enabled area is open to everyone.
        return !denied;
    }
}
