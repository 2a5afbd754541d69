using System;
using Vampirizm.Core;

namespace Vampirizm.Abilities.Orb
{
    /// <summary>
    /// The orb's numbers and cast checks, free of the game so they can be tested alone. Quality
    /// starts at 1; each level above it adds the per-level amount.
    /// </summary>
    public static class OrbRules
    {
        /// <summary>
        /// The skill removes up to the reduction share of the base cost, linearly: base 55,
        /// reduction 0.33 and skill factor 0.5 give about 45.9. A negative base counts as free.
        /// </summary>
        public static float EitrCost(float baseCost, float skillFactor, float reduction)
        {
            if (!BloodRules.IsFinite(baseCost) || baseCost <= 0f)
            {
                return 0f;
            }

            float cut = Clamp01(skillFactor) * Clamp01(reduction);
            return baseCost * (1f - cut);
        }

        /// <summary>
        /// Checks in the order the refusals are reported: the vampire first, then the swarm, the
        /// caster, the orb's durability and last the eitr. A secondary cast while an attack swarm
        /// hunts is refused; a primary cast on a running attack sends a fresh wave. A free cast
        /// needs no eitr bar.
        /// </summary>
        public static OrbBlock CheckCast(bool isVampire, bool busy, SwarmMode mode, bool secondary,
            float durability, bool useDurability, float eitr, float maxEitr, float cost)
        {
            if (!isVampire) return OrbBlock.NotVampire;
            if (secondary && mode == SwarmMode.Attack) return OrbBlock.SwarmBusy;
            if (busy) return OrbBlock.Busy;
            if (useDurability && !(durability > 0f)) return OrbBlock.Broken;
            if (!(cost > 0f)) return OrbBlock.Allowed;
            if (!(maxEitr > 0f)) return OrbBlock.NoEitrBar;
            return eitr >= cost ? OrbBlock.Allowed : OrbBlock.NoEitr;
        }

        /// <summary>
        /// Share of an intercepted hit that still reaches the wearer: absorb 1 leaves nothing,
        /// 0.75 leaves a quarter.
        /// </summary>
        public static float PassThrough(float absorb)
        {
            return BloodRules.IsFinite(absorb) ? 1f - Clamp01(absorb) : 1f;
        }

        public static float ShieldDuration(int quality, float baseDuration, float perLevel)
        {
            float seconds = baseDuration + perLevel * Levels(quality);
            return BloodRules.IsFinite(seconds) ? Math.Max(0f, seconds) : 0f;
        }

        public static int BatCount(int quality, int baseBats, int perLevel)
        {
            return Math.Max(0, baseBats + perLevel * Levels(quality));
        }

        /// <summary>
        /// A primary cast on a shield turns its bats into the attack, unless a fresh wave is asked
        /// for.
        /// </summary>
        public static bool ConvertsShield(SwarmMode mode, bool newBats)
        {
            return mode == SwarmMode.Shield && !newBats;
        }

        /// <summary>
        /// Spreads the first dives over one interval, so the bats do not strike together: with 4
        /// bats and 3 s, bat 0 waits 0 s, bat 1 0.75 s, bat 3 2.25 s.
        /// </summary>
        public static float FirstDiveDelay(int index, int count, float interval)
        {
            if (count <= 0 || !BloodRules.IsFinite(interval) || interval <= 0f)
            {
                return 0f;
            }

            int slot = ((index % count) + count) % count;
            return interval * slot / count;
        }

        /// <summary>
        /// Blood the returning bats bring back; negative inputs bring nothing.
        /// </summary>
        public static float ReturnBlood(int bats, float perBat)
        {
            if (bats <= 0 || !BloodRules.IsFinite(perBat) || perBat <= 0f)
            {
                return 0f;
            }

            return bats * perBat;
        }

        // Levels above the base quality; quality 0 or less counts as the base.
        private static int Levels(int quality) => Math.Max(0, quality - 1);

        private static float Clamp01(float value) => BloodRules.IsFinite(value) ? Math.Max(0f, Math.Min(1f, value)) : 0f;
    }
}
