/*
 * Classifies times of day for sleeping and finds the next dusk.
 */
using System;

namespace Vampirizm.Core
{
    public static class SleepRules
    {
        public const float MorningFraction = 0.15f;
        public const float NightFraction = 0.75f;
        public const float DuskFraction = 0.76f;
        public static bool IsDaySleep(float dayFraction) { return dayFraction >= MorningFraction && dayFraction < NightFraction; }
        public static bool IsDuskWake(float dayFraction) { return dayFraction >= 0.5f; }
        public static bool HasReachedDusk(double now, double dayLength) { return dayLength > 0d && now >= DuskTimeOfDay(now, dayLength); }
        public static double DuskTime(double now, double dayLength)
        {
            // A non-positive or NaN day length, or a non-finite now, returns now unchanged.
            if (!(dayLength > 0d) || double.IsNaN(now) || double.IsInfinity(now)) return now;
            double dusk = DuskTimeOfDay(now, dayLength);
            // Example: day length 1000 at time 2800 gives 3760, because today's dusk at 2760 has
            // passed.
            return dusk > now ? dusk : dusk + dayLength;
        }
        /// <summary>
        /// Example: day length 1000 at time 2300 gives (2 + 0.76) × 1000 = 2760.
        /// </summary>
        static double DuskTimeOfDay(double now, double dayLength) { return (Math.Floor(now / dayLength) + DuskFraction) * dayLength; }
    }
}
