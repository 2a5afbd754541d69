/*
 * Takes over the AI of creatures whose network data marks them as blood hunt targets, and changes
 * what happens when they die and what they drop. A BloodHuntMovement component is attached on
 * Awake. The UpdateAI prefixes then let that component handle ownership, virtual travel, fighting
 * and movement, falling back to BaseAI's own update instead of the species' logic. FindEnemy and
 * OnDamaged limit whom a target will pursue. On death the owner stops saving the target and
 * broadcasts it, and GenerateDropList forces the trophy to drop, restores the original chances in
 * a finalizer, and may add one essence.
 */
using HarmonyLib;
using Vampirizm.Hunts;
using UnityEngine;

namespace Vampirizm.Patches
{
    /// <summary>Drives hunt targets' movement and drops; land targets fight back when a player attacks them.</summary>
    [HarmonyPatch]
    internal static class BloodHuntCreaturePatches
    {
        /// <summary>
        /// Bound with virtualCall false, so it runs BaseAI's own UpdateAI body rather than the
        /// MonsterAI or AnimalAI override; that skips the species' targeting and attack logic and
        /// does not re-enter the UpdateAI prefixes below.
        /// </summary>
        private static readonly System.Func<BaseAI, float, bool> BaseUpdate =
            AccessTools.MethodDelegate<System.Func<BaseAI, float, bool>>(AccessTools.Method(typeof(BaseAI), "UpdateAI"), null, false, new[] { typeof(BaseAI), typeof(float) });
        /// <summary>
        /// Delegate to the non-public MonsterAI.Wakeup, used to rouse sleeping land targets.
        /// </summary>
        private static readonly System.Action<MonsterAI> Wakeup =
            AccessTools.MethodDelegate<System.Action<MonsterAI>>(AccessTools.Method(typeof(MonsterAI), "Wakeup"));

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void Attach(Character __instance, ZNetView ___m_nview)
        {
            // Only hunt targets get the movement component; the UpdateAI prefixes fall back to
            // vanilla AI when it is absent.
            if (BloodHuntServer.IsTarget(___m_nview?.GetZDO()))
                __instance.gameObject.AddComponent<BloodHuntMovement>();
        }

        /// <summary>Sea hunt targets may seek the nearest player anywhere; other hunt species never look for enemies.</summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
        private static bool FindEnemy(BaseAI __instance, ZNetView ___m_nview, ref Character __result)
        {
            var zdo = ___m_nview?.GetZDO();
            // Non-targets run the original enemy search.
            if (!BloodHuntServer.IsTarget(zdo))
                return true;

            __result = null;
            // The hunt type stored on the ZDO is used directly as an index into
            // HuntDefinition.All, so it must be a valid index into that table.
            var definition = HuntDefinition.All[zdo.GetInt("vampirizm_hunt_type")];
            // Land targets, sea targets heading back to sea, and worlds with the NoMap global key
            // never pick an enemy; returning false skips the vanilla search, so __result stays
            // null.
            if (!definition.Sea ||
                __instance.GetComponent<BloodHuntMovement>()?.ReturningToSea == true ||
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap))
                return false;

            var distance = float.MaxValue;
            // Picks the nearest eligible player by horizontal distance, with the cheap distance
            // test first and ties keeping the earlier player; for example, with sensed players at
            // 30 and 12 metres, the one at 12 ends up as the result.
            foreach (var player in Player.GetAllPlayers())
            {
                var candidateDistance = Utils.DistanceXZ(player.transform.position, __instance.transform.position);
                if (candidateDistance >= distance || player.IsDead() || player.IsTeleporting() || player.m_aiSkipTarget ||
                    !__instance.IsEnemy(player) || !__instance.CanSenseTarget(player))
                    continue;
                distance = candidateDistance;
                __result = player;
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
        private static void Damage(MonsterAI __instance, ZNetView ___m_nview, ref Character attacker)
        {
            var zdo = ___m_nview?.GetZDO();
            if (!BloodHuntServer.IsTarget(zdo))
                return;
            // Non-player attackers are cleared before the original OnDamaged runs, so other
            // creatures hitting a target are not treated as its attacker.
            if (!(attacker is Player player))
            {
                attacker = null;
                return;
            }

            var definition = HuntDefinition.All[zdo.GetInt("vampirizm_hunt_type")];
            // Only land targets fight back, and only on the owning peer, which is the one running
            // their AI below.
            if (!definition.Sea && ___m_nview.IsOwner())
                __instance.GetComponent<BloodHuntMovement>()?.Retaliate(zdo, player);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static bool MoveMonster(MonsterAI __instance, float dt, ZNetView ___m_nview, Character ___m_character,
            ref Character ___m_targetCreature, ref StaticTarget ___m_targetStatic, ref bool __result)
        {
            var zdo = ___m_nview?.GetZDO();
            if (!BloodHuntServer.IsTarget(zdo))
                return true;
            var movement = __instance.GetComponent<BloodHuntMovement>();
            if (movement == null)
                return true;

            // Called before the owner check, so the component is told the current ownership on
            // every peer, including one that is no longer the owner.
            movement.CheckOwnership(___m_nview.IsOwner());
            if (!___m_nview.IsOwner())
                return true;
            // While the target is travelling virtually, the AI does nothing else this frame and
            // reports false.
            if (movement.UpdateVirtualTravel(__instance, zdo))
            {
                __result = false;
                return false;
            }

            var definition = HuntDefinition.All[zdo.GetInt("vampirizm_hunt_type")];
            // Hunt targets never attack player-built objects.
            __instance.m_attackPlayerObjects = false;
            if (definition.Sea)
            {
                // Sea targets keep only a player as their creature target. If ReturnToSea returns
                // false, the full MonsterAI update runs and can chase the player found by
                // FindEnemy; otherwise the scripted movement below takes over.
                if (___m_targetCreature != null && !___m_targetCreature.IsPlayer())
                    ___m_targetCreature = null;
                if (!movement.ReturnToSea(zdo))
                    return true;
            }
            else
            {
                // A fall-asleep distance of 0 and the Wakeup call keep land targets awake.
                __instance.m_fallAsleepDistance = 0f;
                if (__instance.IsSleeping())
                    Wakeup(__instance);
                movement.LeaveTrack(___m_character, zdo);
                // While Fight yields a target, it becomes the AI's creature target and vanilla
                // MonsterAI handles the combat; otherwise the fight state is ended and the target
                // moves on its own.
                if (movement.Fight(zdo, out var target))
                {
                    ___m_targetCreature = target;
                    return true;
                }
                movement.EndFight();
            }

            // Targets are cleared so the base update has nothing to pursue, and Move runs only
            // when that update returned true.
            ___m_targetCreature = null;
            ___m_targetStatic = null;
            __result = BaseUpdate(__instance, dt);
            if (__result)
                movement.Move(__instance, zdo, definition.Sea);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        private static bool MoveAnimal(AnimalAI __instance, float dt, ZNetView ___m_nview, Character ___m_character, ref bool __result)
        {
            var zdo = ___m_nview?.GetZDO();
            if (!BloodHuntServer.IsTarget(zdo))
                return true;
            var movement = __instance.GetComponent<BloodHuntMovement>();
            if (movement == null)
                return true;

            movement.CheckOwnership(___m_nview.IsOwner());
            if (!___m_nview.IsOwner())
                return true;
            if (movement.UpdateVirtualTravel(__instance, zdo))
            {
                __result = false;
                return false;
            }

            // Animals have no combat branch: after the base update succeeds they leave tracks and
            // move as land targets.
            __result = BaseUpdate(__instance, dt);
            if (__result)
            {
                movement.LeaveTrack(___m_character, zdo);
                movement.Move(__instance, zdo, false);
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Death(ZNetView ___m_nview)
        {
            var zdo = ___m_nview?.GetZDO();
            // Only the owning peer stops saving the target and broadcasts its death.
            if (!BloodHuntServer.IsTarget(zdo) || !___m_nview.IsOwner())
                return;
            BloodHuntServer.StopSavingTarget(zdo);
            BloodHuntNetwork.Death(zdo);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static void GuaranteeTrophy(CharacterDrop __instance,
            ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<CharacterDrop.Drop, float>> __state)
        {
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (!BloodHuntServer.IsTarget(zdo))
                return;

            // Every drop whose prefab name equals the hunt's trophy is forced to chance 1, and its
            // previous chance is kept in __state, which Harmony shares with this class's finalizer
            // on the same method.
            var trophy = HuntDefinition.All[zdo.GetInt("vampirizm_hunt_type")].Trophy;
            foreach (var drop in __instance.m_drops)
            {
                if (drop.m_prefab == null || drop.m_prefab.name != trophy)
                    continue;
                // The list is created only when a trophy entry exists, so __state stays null
                // otherwise.
                __state ??= new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<CharacterDrop.Drop, float>>();
                __state.Add(new System.Collections.Generic.KeyValuePair<CharacterDrop.Drop, float>(drop, drop.m_chance));
                drop.m_chance = 1f;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static void AddLegacyEssenceDrop(CharacterDrop __instance,
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
        {
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            // Skipped when the ZDO flag says the essence is given on claim instead; otherwise one
            // essence is added after the vanilla list is built, provided its prefab is registered
            // in ZNetScene.
            if (!BloodHuntServer.IsTarget(zdo) || zdo.GetBool("vampirizm_hunt_essence_on_claim", false))
                return;
            var definition = HuntDefinition.All[zdo.GetInt("vampirizm_hunt_type")];
            var essence = ZNetScene.instance?.GetPrefab(definition.Essence);
            if (essence != null)
                __result.Add(new System.Collections.Generic.KeyValuePair<GameObject, int>(essence, 1));
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static void RestoreDropChances(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<CharacterDrop.Drop, float>> __state)
        {
            // Runs even if GenerateDropList throws, so the shared drop definitions never keep the
            // forced chance of 1.
            if (__state == null)
                return;
            foreach (var entry in __state)
                entry.Key.m_chance = entry.Value;
        }
    }
}
