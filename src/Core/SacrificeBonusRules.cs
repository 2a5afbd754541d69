/*
 * Lists the stat names a sacrifice may raise and converts percent bonuses into multipliers,
 * resistance values and cap fits.
 */
using System;
using System.Collections.Generic;

namespace Vampirizm.Core
{
    public static class SacrificeBonusRules
    {
        public static readonly string[] DamageTypes = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };
        public static readonly HashSet<string> Stats = CreateStats();
        static HashSet<string> CreateStats()
        {
            var values = new HashSet<string>(StringComparer.Ordinal) { "run_speed_percent", "jump_height_percent", "drain_damage_percent", "unarmed_damage_percent", "max_health_flat", "max_stamina_flat", "max_blood_flat", "max_eitr_flat", "eitr_regen_flat", "parry_bonus_percent", "swim_speed_percent" };
            // Adds a damage and a resist stat for each of the 8 types, giving 27 stats with the 11
            // fixed ones.
            foreach (var type in DamageTypes) { values.Add("damage_" + type + "_percent"); values.Add("resist_" + type + "_percent"); }
            return values;
        }
        /// <summary>
        /// Negative percents count as 0: 25 gives 1.25.
        /// </summary>
        public static float Multiplier(float percent) { return 1f + Math.Max(0f, percent) / 100f; }
        /// <summary>
        /// Square root of the multiplier: 44 percent gives 1.2.
        /// </summary>
        public static float JumpMultiplier(float percent) { return (float)Math.Sqrt(Multiplier(percent)); }
        /// <summary>
        /// Example: normal 1, before 1, percent 25 gives 0.75; the result never drops below 0.
        /// </summary>
        public static float Resist(float before, float normal, float percent) { return Math.Max(0f, normal - Math.Max(0f, before) * Math.Max(0f, percent) / 100f); }
        /// <summary>
        /// A null cap means unlimited. Cap 10, earned 4 and perTrophy 2 give 3; the small epsilon
        /// keeps an exact fit from rounding down.
        /// </summary>
        public static int FitsCap(float earned, float perTrophy, float? cap) { return cap is null ? int.MaxValue : Math.Max(0, (int)Math.Min(int.MaxValue, Math.Floor((cap.Value - earned + .00001) / perTrophy))); }
    }
}
