/*
 * Burns vampires who stand in harmful sunlight. Each tick it computes a sun intensity from weather
 * and biome multipliers. It decides whether the player is exposed, meaning it is a burning day and
 * the player is neither sheltered nor protected by slime. It then passes the result to a
 * SunExposure timer, which gives a warning on first exposure and a damage event every interval
 * after that. The damage is flat plus a share of maximum health, scaled by intensity and reduced
 * by the Ulv essence bonus.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Configuration;
using Vampirizm.Core;

namespace Vampirizm.Effects
{
    internal sealed class SunlightController
    {
        private const double WakeTimeSyncGraceSeconds = 3.0;
        private readonly SunExposure _exposure = new SunExposure();
        /// <summary>
        /// A field reference to Player's private roof flag, used as one of the two shelter tests.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> UnderRoof =
            AccessTools.FieldRefAccess<Player, bool>("m_underRoof");

        internal bool Exposed => _exposure.Exposed;

        internal static bool IsSheltered(Player player) => player.InInterior() || UnderRoof(player);

        internal void Tick(Player player, float dt)
        {
            VampireConfig settings = Plugin.Instance.Settings;
            float intensity = Intensity(player, settings);
            // Zero intensity never counts as exposure, so a multiplier set to 0 disables burning
            // for that weather or biome.
            bool harmful = intensity > 0f && SunExposure.IsExposed(
                IsBurningDay(player, settings), IsSheltered(player), SlimeProtection.IsActive(player));
            switch (_exposure.Update(harmful, dt, settings.SunWarning.Value, settings.SunInterval.Value))
            {
                case SunEvent.Warning:
                    player.Message(MessageHud.MessageType.Center, "$vampirizm_sun_warning");
                    break;
                case SunEvent.Damage:
                    // Intensity times flat plus fraction of max health. For example, intensity
                    // 1.5, flat 5, fraction 0.01 and 100 max health give 1.5 * (5 + 1) = 9.
                    float damage = intensity *
                        SunExposure.TickDamage(settings.SunDamage.Value, settings.SunDamageFraction.Value, player.GetMaxHealth());
                    // Ulv Essence's defensive bonus.
                    damage *= 1f - (Core.VampireController.Local?.EssenceBonus(Core.BloodEssenceKind.Ulv,
                        0.02f) ?? 0f);
                    if (damage <= 0f) break;
                    HitData hit = new HitData();
                    hit.m_damage.m_damage = damage;
                    hit.m_hitType = HitData.HitType.Burning;
                    hit.m_point = player.GetCenterPoint();
                    hit.m_dir = Vector3.down;
                    player.Damage(hit);
                    break;
            }
        }

        internal void Reset() => _exposure.Reset();

        private static bool IsBurningDay(Player player, VampireConfig settings)
        {
            EnvMan environment = EnvMan.instance;
            if (environment == null || !EnvMan.IsDay()) return false;
            // Mask latency after a dusk wake until the client has had time to receive
            // the server-owned time.
            float fraction = environment.GetDayFraction();
            ZNet net = ZNet.instance;
            if (net != null)
            {
                double time = net.GetTimeSeconds();
                // Once the server time has reached dusk, the day no longer burns.
                if (SleepRules.HasReachedDusk(time, environment.m_dayLengthSec)) return false;
                // Only on clients, a dusk wake-up suppresses burning for 3 seconds after
                // wakeupTime while the synced time arrives. A negative elapsed value gives no
                // grace.
                if (!net.IsServer() && SleepRules.IsDuskWake(fraction))
                {
                    double elapsed = time - player.m_wakeupTime;
                    if (elapsed >= 0.0 && elapsed < WakeTimeSyncGraceSeconds) return false;
                }
            }
            // The twilight margin at each end of the day is also harmless.
            return !SunExposure.IsTwilight(fraction, settings.SunTwilight.Value, environment.m_dayLengthSec);
        }

        private static float Intensity(Player player, VampireConfig settings)
        {
            EnvSetup environment = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            return SunExposure.Intensity(
                SunExposure.IsThunderstorm(environment?.m_name),
                EnvMan.IsWet(), settings.ThunderstormSunMultiplier.Value,
                settings.RainSunMultiplier.Value, BiomeMultiplier(player.GetCurrentBiome(), settings));
        }

        /// <summary>
        /// Only Swamp, Mistlands and AshLands have configurable multipliers; every other biome uses
        /// 1.
        /// </summary>
        private static float BiomeMultiplier(Heightmap.Biome biome, VampireConfig settings)
        {
            switch (biome)
            {
                case Heightmap.Biome.Swamp: return settings.SwampSunMultiplier.Value;
                case Heightmap.Biome.Mistlands: return settings.MistlandsSunMultiplier.Value;
                case Heightmap.Biome.AshLands: return settings.AshlandsSunMultiplier.Value;
                default: return 1f;
            }
        }
    }
}
