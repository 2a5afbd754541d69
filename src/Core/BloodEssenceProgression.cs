/*
 * Tracks, per essence kind, how many jars a player has drunk, capped at Limit, and turns Bear and
 * Ulv counts into attack damage and speed multipliers. Read rebuilds an instance from a dictionary
 * keyed by enum names, and Save writes one back in the same form, so counts round-trip through
 * those names.
 */
using System;
using System.Collections.Generic;

namespace Vampirizm.Core
{
    internal sealed class BloodEssenceProgression
    {
        internal const int Limit = 10;
        internal int Count(BloodEssenceKind kind)
            => _counts[(int)kind];
        internal bool CanDrink(BloodEssenceKind kind)
            => Count(kind) < Limit;
        internal void RecordDrink(BloodEssenceKind kind)
        {
            // At Limit the call does nothing, so extra drinks are dropped rather than pushing a
            // count past the cap.
            if (CanDrink(kind)) _counts[(int)kind]++;
        }
        internal static int ClampCount(int count) => Math.Min(Limit, Math.Max(0, count));
        /// <summary>
        /// Outside rage each jar counts half: 4 jars at 0.05 give 0.2 in rage but 0.1 otherwise.
        /// </summary>
        internal static float Bonus(int count, float perJar, bool rage)
            => count * perJar * (rage ? 1f : 0.5f);
        internal float Bonus(BloodEssenceKind kind, float perJar, bool rage)
            => Bonus(Count(kind), perJar, rage);
        /// <summary>
        /// Rage lowers the base to 0.5 but grants the full bonus: 10 Bear jars give 0.5 + 0.5 = 1.0
        /// in rage and 1 + 0.25 = 1.25 otherwise.
        /// </summary>
        internal float AttackDamage(bool rage)
            => (rage ? 0.5f : 1f) + Bonus(BloodEssenceKind.Bear, 0.05f, rage);
        internal float AttackSpeed(bool rage)
            => (rage ? 0.5f : 1f) + Bonus(BloodEssenceKind.Ulv, 0.05f, rage);

        internal static readonly BloodEssenceKind[] Kinds
            = (BloodEssenceKind[])Enum.GetValues(typeof(BloodEssenceKind));
        private readonly int[] _counts = new int[Kinds.Length];

        internal static BloodEssenceProgression Read(Dictionary<string, int> saved)
        {
            var progression = new BloodEssenceProgression();
            // Kinds absent from the dictionary stay at zero, and saved values are clamped into
            // 0..Limit, so a negative or oversized count cannot break the cap.
            if (saved == null) return progression;
            foreach (BloodEssenceKind kind in Kinds)
                if (saved.TryGetValue(kind.ToString(), out int count))
                    progression._counts[(int)kind] = ClampCount(count);
            return progression;
        }
        internal Dictionary<string, int> Save()
        {
            var values = new Dictionary<string, int>();
            // Zero counts are omitted, so an untouched progression saves as an empty dictionary.
            foreach (BloodEssenceKind kind in Kinds)
                if (Count(kind) > 0)
                    values.Add(kind.ToString(), Count(kind));
            return values;
        }
    }
}
