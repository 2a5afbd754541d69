/*
 * Occasionally sends a pack of Ulv after a vampire player. Update counts down active play time
 * and, every 1200 seconds, rolls a 5% chance. On success, SpawnPack picks up to three ground
 * points 20 to 35 meters away, checked by IsSpawnPoint, and tags each spawned Ulv with the
 * vampire's ZDOID under QuarryKey. Load and Save keep the countdown in a string dictionary between
 * sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Vampirizm.Networking;

namespace Vampirizm.Creatures
{
    internal sealed class UlvEncounters
    {
        /// <summary>
        /// Hashed key pair under which a ZDOID is stored on each spawned Ulv.
        /// </summary>
        internal static readonly KeyValuePair<int, int> QuarryKey
            = ZDO.GetHashZDOID("com.syrizo.vampirizm.ulv.quarry");
        private const string TimerKey = "com.syrizo.vampirizm.ulv.remaining";
        private const float RollInterval = 1200f;
        private const float RollChance = 0.05f;
        private const float MinDistance = 20f;
        private const float MaxDistance = 35f;
        private const float GroupRadius = 6f;
        private const int SpawnAttempts = 20;
        private float _remaining = RollInterval;

        internal void Load(Dictionary<string, string> data)
        {
            _remaining = RollInterval;
            // Missing, unparsable or out-of-range values, including zero or anything above 1200,
            // restore the full interval.
            if (data.TryGetValue(TimerKey, out string value)
                && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float saved)
                && saved > 0f && saved <= RollInterval)
                _remaining = saved;
        }
        /// <summary>
        /// The round-trip format with invariant culture lets Load parse the exact float back.
        /// </summary>
        internal void Save(Dictionary<string, string> data)
            => data[TimerKey] = _remaining.ToString("R", CultureInfo.InvariantCulture);
        internal void Update(Player vampire, float dt)
        {
            // The countdown pauses while the vampire is dead, in the intro or teleporting.
            if (vampire.IsDead() || vampire.InIntro() || vampire.IsTeleporting())
                return;
            _remaining -= dt;
            if (_remaining > 0f) return;
            // Adding rather than resetting keeps the overshoot: 0.5 left with dt 2 gives 1198.5.
            _remaining += RollInterval;
            // A failed roll, disabled spawning or being indoors uses up the interval without
            // spawning.
            if (UnityEngine.Random.value >= RollChance || SpawnSystem.m_nospawn || vampire.InInterior())
                return;
            ZoneSystem zoneSystem = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;
            if (zoneSystem == null || scene == null)
                return;
            GameObject prefab = scene.GetPrefab("Ulv");
            if (prefab == null)
                return;
            SpawnPack(vampire, zoneSystem, prefab);
        }

        private static bool IsSpawnPoint(Vector3 origin, ZoneSystem zone, ref Vector3 point)
        {
            Heightmap.Biome biome; Heightmap.BiomeArea biomeArea;
            zone.GetGroundData(ref point, out Vector3 normal, out biome, out biomeArea,
                out Heightmap heightmap);
            // GetGroundData moves point onto the ground, so the distance and height checks use the
            // grounded position.
            float distanceSqr = (point - origin).sqrMagnitude;
            // Rejects steep ground, points outside the 20 to 35 m ring, points more than 10 m
            // above or below the vampire, heights at or below 30, lava, points under liquid, and
            // blocked points.
            if (heightmap == null || normal.y < 0.7f
                || distanceSqr < MinDistance * MinDistance || distanceSqr > MaxDistance * MaxDistance
                || Mathf.Abs(point.y - origin.y) > 10f
                || point.y <= 30f || heightmap.IsLava(point, 0.6f)
                || point.y <= Floating.GetLiquidLevel(point, 1f, LiquidType.All)
                || zone.IsBlocked(point))
                return false;
            foreach (Player other in Player.GetAllPlayers()) {
                if (other == null || other.IsDead()) continue;
                float otherSqr = (other.transform.position - point).sqrMagnitude;
                // Any living player within 12 m rules a point out, and non-vampires rule it out up
                // to 35 m.
                if (otherSqr < 144f || otherSqr < 1225f && !VampireNetwork.IsVampire(other))
                    return false;
            }
            return true;
        }

        private static void SpawnPack(Player vampire, ZoneSystem zone, GameObject prefab)
        {
            Vector3 origin = vampire.transform.position;
            // The upper bound is exclusive, so the pack has 1 to 3 members.
            int count = UnityEngine.Random.Range(1, 4);
            var positions = new List<Vector3>(count);
            for (int attempt = 0; attempt < SpawnAttempts && positions.Count < count; attempt++) {
                // The first point is sought within 35 m of the vampire and later ones within 6 m
                // of the first, so the pack lands together.
                Vector2 offset = UnityEngine.Random.insideUnitCircle
                    * (positions.Count == 0 ? MaxDistance : GroupRadius);
                Vector3 center = positions.Count == 0 ? origin : positions[0];
                Vector3 point = center + new Vector3(offset.x, 0f, offset.y);
                // Points closer than 2 m to an accepted one are skipped; after 20 attempts, fewer
                // Ulv than rolled, possibly none, may spawn.
                if (IsSpawnPoint(origin, zone, ref point)
                    && !positions.Exists(other => (other - point).sqrMagnitude < 4f))
                    positions.Add(point);
            }
            ZDOID quarry = vampire.GetZDOID();
            foreach (Vector3 position in positions) {
                var instance = UnityEngine.Object.Instantiate(prefab,
                    position + Vector3.up * 0.1f, Quaternion.identity)
                    .GetComponent<ZNetView>();
                // Only the owner of the new object writes the quarry.
                if (instance != null && instance.IsValid() && instance.IsOwner())
                    instance.GetZDO().Set(QuarryKey, quarry);
            }
        }
    }
}
