/*
 * Pure numeric rules for blood capacity, stat bonuses, passive drain and eitr, which replace
 * non-finite or out-of-range inputs with zero or fixed defaults instead of passing them on.
 * EitrRules gates each eitr value on LevelsAboveUnlock, which returns -1 below the unlock level,
 * and MaxEitr and Regen then return 0.
 */
using System;

namespace Vampirizm.Core
{
    public static class BloodRules
    {
        public static bool IsFinite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);

        public static float Clamp(float value, float maximum)
        {
            // Any NaN or infinity, or a non-positive maximum, yields 0 rather than a bounded
            // value.
            if (!IsFinite(value) || !IsFinite(maximum) || maximum <= 0f)
                return 0f;
            return Math.Max(0f, Math.Min(value, maximum));
        }

        public static float Capacity(float level, float baseCapacity, float perLevel)
        {
            // Non-finite inputs fall back to 100 and 2, and level is clamped to 0..100, so level
            // 10 with base 100 and 2 per level gives 120.
            float bounded = IsFinite(baseCapacity)
                ? Math.Max(1f, Math.Min(baseCapacity, 10000f)) : 100f;
            float increment = IsFinite(perLevel)
                ? Math.Max(0f, Math.Min(perLevel, 1000f)) : 2f;
            return bounded + Clamp(level, 100f) * increment;
        }

        public static float StatBonus(float blood, float capacity, float bonusPerBlood)
            => Clamp(blood, capacity) * Clamp(bonusPerBlood, 100f);

        /// <summary>
        /// The 0.01 tolerance absorbs float drift; a zero, negative or non-finite capacity makes
        /// both sides 0, so it counts as full.
        /// </summary>
        public static bool IsFull(float blood, float capacity)
            => Clamp(blood, capacity) >= Clamp(capacity, float.MaxValue) - 0.01f;

        public static float PassiveDrain(float perMinute, float seconds, float rate)
        {
            if (!IsFinite(perMinute) || !IsFinite(seconds) || !IsFinite(rate))
                return 0f;
            // 6 per minute over 10 seconds at rate 1 drains 1; negative inputs act as 0.
            return Math.Max(0f, perMinute) / 60f * Math.Max(0f, seconds) * Math.Max(0f, rate);
        }
    }

    public static class EitrRules
    {
        public static int LevelsAboveUnlock(float level, float unlockLevel)
        {
            if (!BloodRules.IsFinite(level) || !BloodRules.IsFinite(unlockLevel))
                return -1;
            float unlock = Math.Max(0f, Math.Min(unlockLevel, 100f));
            float current = (float)Math.Floor(BloodRules.Clamp(level, 100f));
            // Level is floored and the unlock rounded up: level 12.7 with unlock 10 gives 2, while
            // 10.6 with unlock 10.5 gives -1 because the floored 10 is below 10.5.
            return current >= unlock ? (int)(current - (float)Math.Ceiling(unlock)) : -1;
        }

        public static float MaxEitr(float level, float unlockLevel, float baseEitr, float perLevel)
        {
            int levels = LevelsAboveUnlock(level, unlockLevel);
            if (levels < 0) return 0f;
            return Clamp(baseEitr, 1000f) + levels * Clamp(perLevel, 100f);
        }

        public static float Regen(float level, float unlockLevel, float baseRegen, float bonus, float levelsPerBonus)
        {
            int levels = LevelsAboveUnlock(level, unlockLevel);
            if (levels < 0) return 0f;
            // Bonuses come in whole steps of at least 1 level, 5 by default: 12 levels with a step
            // of 5 earn 2 bonuses.
            float step = BloodRules.IsFinite(levelsPerBonus) ? Math.Max(1f, levelsPerBonus) : 5f;
            return Clamp(baseRegen, 100f) + (float)Math.Floor(levels / step) * Clamp(bonus, 100f);
        }

        public static float VanillaRegenBase(float regen, float eitr, float maxEitr)
        {
            if (!BloodRules.IsFinite(regen) || regen <= 0f || !BloodRules.IsFinite(maxEitr) || maxEitr <= 0f)
                return 0f;
            // A non-finite eitr is treated as full. With regen 3 the result is 1.5 when empty and
            // 3 when full, so multiplying by 2 - ratio gives regen back.
            float ratio = BloodRules.IsFinite(eitr) ? Math.Max(0f, Math.Min(eitr / maxEitr, 1f)) : 1f;
            return regen / (2f - ratio);
        }

        /// <summary>
        /// Unlike BloodRules.Clamp, a non-positive maximum is not rejected here; only non-finite
        /// values become 0.
        /// </summary>
        private static float Clamp(float value, float maximum)
        {
            if (!BloodRules.IsFinite(value)) return 0f;
            return Math.Max(0f, Math.Min(value, maximum));
        }
    }
}
