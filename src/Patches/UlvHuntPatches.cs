/*
 * Makes an Ulv hunter go after its assigned quarry. On the owning peer, a quarry id stored in the
 * creature's ZDO overrides enemy selection and the player-hunting result, as long as that player
 * still qualifies; otherwise vanilla targeting applies.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Creatures;
using Vampirizm.Networking;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class UlvHuntPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindEnemy))]
        private static bool BeforeFindEnemy(BaseAI __instance, ZNetView ___m_nview, ref Character __result)
        {
            // Creatures without a quarry, or not owned here, use the vanilla enemy search.
            if (!TryGetQuarryId(___m_nview, out var id))
            {
                return true;
            }

            var quarry = ResolveQuarry(__instance, id);
            // A quarry that no longer qualifies falls back to the vanilla search rather than
            // forcing no target.
            if (quarry == null)
            {
                return true;
            }

            __result = quarry;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.HuntPlayer))]
        private static void AfterHuntPlayer(MonsterAI __instance, ZNetView ___m_nview, ref bool __result)
        {
            if (TryGetQuarryId(___m_nview, out var id))
            {
                // With a quarry id set, the hunt state follows only whether the quarry still
                // qualifies, overriding the vanilla result either way.
                __result = ResolveQuarry(__instance, id) != null;
            }
        }

        private static bool TryGetQuarryId(ZNetView view, out ZDOID id)
        {
            id = ZDOID.None;
            // Only the ZDO owner reads the key, because only the owner runs the AI.
            if (Plugin.Instance == null || view == null || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }

            id = view.GetZDO().GetZDOID(UlvEncounters.QuarryKey);
            return id != ZDOID.None;
        }

        private static Player ResolveQuarry(BaseAI hunter, ZDOID id)
        {
            // With the boss-spawn global key set, no quarry is returned, which disables the
            // override.
            if (ZNetScene.instance == null || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossSpawn))
            {
                return null;
            }

            var instance = ZNetScene.instance.FindInstance(id);
            var player = instance != null ? instance.GetComponent<Player>() : null;
            // The quarry must be a live, reachable, visible vampire player that the hunter treats
            // as an enemy. Failing any of these checks returns null.
            if (player == null || player.IsDead() || player.IsTeleporting() || player.InIntro() || player.InGhostMode()
                || player.InDebugFlyMode() || !VampireNetwork.IsVampire(player) || VampireNetwork.IsInvisible(player) || !hunter.IsEnemy(player))
            {
                return null;
            }

            return player;
        }
    }
}
