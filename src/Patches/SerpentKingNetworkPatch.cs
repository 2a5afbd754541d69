/*
 * Registers the serpent king network handlers each time the zone system starts.
 */
using HarmonyLib;
using Vampirizm.Networking;

namespace Vampirizm.Patches
{
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Start))]
    internal static class SerpentKingNetworkPatch
    {
        private static void Postfix()
        {
            SerpentKingNetwork.Register();
        }
    }
}
