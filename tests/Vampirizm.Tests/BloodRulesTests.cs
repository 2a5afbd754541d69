/*
 * Pins the pure blood and eitr formulas to fixed numbers: capacity growth and its bounds,
 * clamping, the fullness tolerance, passive drain, the eitr unlock level and eitr growth and
 * regeneration per step.
 */
using Vampirizm.Core;
using Xunit;

namespace Vampirizm.Tests
{
    public class BloodRulesTests
    {
        [Fact]
        public void CapacityGrowsWithLevelAndHoldsItsBounds()
        {
            // 100 base plus 10 levels at 2 each gives 120.
            Assert.Equal(120f, BloodRules.Capacity(10f, 100f, 2f));
            // A NaN base falls back to 100.
            Assert.Equal(100f, BloodRules.Capacity(0f, float.NaN, 2f));
            // The expected sum reads as a floor of 1 plus 100 levels at 1000 each, so out-of-range
            // inputs are bounded rather than used as given.
            Assert.Equal(1f + 100f * 1000f, BloodRules.Capacity(500f, -5f, 5000f));
        }

        [Fact]
        public void ClampRefusesNonFiniteValuesAndMaxima()
        {
            Assert.Equal(0f, BloodRules.Clamp(float.NaN, 10f));
            Assert.Equal(0f, BloodRules.Clamp(5f, 0f));
            Assert.Equal(10f, BloodRules.Clamp(50f, 10f));
            // 99.995 of 100 already counts as full, while 99 does not.
            Assert.True(BloodRules.IsFull(99.995f, 100f));
            Assert.False(BloodRules.IsFull(99f, 100f));
        }

        [Fact]
        public void PassiveDrainScalesWithTimeAndRate()
        {
            // 6 × 10 / 60 = 1, the result of a per-minute rate over 6 seconds.
            Assert.Equal(1f, BloodRules.PassiveDrain(6f, 10f, 1f), 4);
            Assert.Equal(0f, BloodRules.PassiveDrain(6f, -10f, 1f));
        }

        [Fact]
        public void EitrUnlocksAtItsLevelAndGrowsPerStep()
        {
            Assert.Equal(-1, EitrRules.LevelsAboveUnlock(9.9f, 10f));
            // 12.7 is floored to two whole levels above the unlock at 10.
            Assert.Equal(2, EitrRules.LevelsAboveUnlock(12.7f, 10f));
            Assert.Equal(0f, EitrRules.MaxEitr(5f, 10f, 20f, 1f));
            // 20 at unlock plus 1 for each of the 2 levels above 10 gives 22.
            Assert.Equal(22f, EitrRules.MaxEitr(12f, 10f, 20f, 1f));
            Assert.Equal(3f + 2f * 0.5f, EitrRules.Regen(22f, 10f, 3f, 0.5f, 5f));
            Assert.Equal(10f / 1.5f, EitrRules.VanillaRegenBase(10f, 5f, 10f), 4);
        }
    }
}
