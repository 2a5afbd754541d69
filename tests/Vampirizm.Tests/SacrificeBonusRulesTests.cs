/*
 * Checks the plain arithmetic behind sacrifice bonuses: which stat keys exist, and how percents
 * become multipliers, resist factors and trophy counts.
 */
using Vampirizm.Core;
using Xunit;

namespace Vampirizm.Tests
{
    public class SacrificeBonusRulesTests
    {
        [Fact]
        public void StatsHoldTheFlatStatsAndBothPercentsOfEveryDamageType()
        {
            // Eleven other stats plus an outgoing and an incoming percent for each damage type.
            // The lowercase key is present and a differently cased one is not, so membership is
            // case-sensitive.
            Assert.Equal(11 + 2 * SacrificeBonusRules.DamageTypes.Length, SacrificeBonusRules.Stats.Count);
            Assert.Contains("damage_spirit_percent", SacrificeBonusRules.Stats);
            Assert.Contains("resist_blunt_percent", SacrificeBonusRules.Stats);
            Assert.Contains("max_blood_flat", SacrificeBonusRules.Stats);
            Assert.DoesNotContain("Max_Blood_Flat", SacrificeBonusRules.Stats);
        }

        [Fact]
        public void MultipliersIgnoreNegativePercentsAndJumpTakesTheSquareRoot()
        {
            // A percent p gives 1 + p/100, and a negative percent gives 1.
            Assert.Equal(1.25f, SacrificeBonusRules.Multiplier(25f));
            Assert.Equal(1f, SacrificeBonusRules.Multiplier(-10f));
            // Jump uses the square root: 44 % gives sqrt(1.44) = 1.2.
            Assert.Equal(1.2f, SacrificeBonusRules.JumpMultiplier(44f), 5);
            Assert.Equal(1f, SacrificeBonusRules.JumpMultiplier(-44f));
        }

        [Fact]
        public void ResistTreatsNegativeInputsAsZeroAndNeverDropsBelowZero()
        {
            Assert.Equal(0.5f, SacrificeBonusRules.Resist(2f, 1f, 25f));
            Assert.Equal(1f, SacrificeBonusRules.Resist(-2f, 1f, 25f));
            Assert.Equal(1f, SacrificeBonusRules.Resist(2f, 1f, -25f));
            Assert.Equal(0f, SacrificeBonusRules.Resist(2f, 1f, 90f));
        }

        [Fact]
        public void FitsCapCountsWholeTrophiesUnderTheCap()
        {
            // (10 - 4) / 2 = 3 whole trophies fit. A value of 12, already past 10, gives 0 rather
            // than a negative count.
            Assert.Equal(3, SacrificeBonusRules.FitsCap(4f, 2f, 10f));
            // 0.7f - 0.1f is a hair under 3 * 0.2f in float; the epsilon lets the exact fit count.
            Assert.Equal(3, SacrificeBonusRules.FitsCap(0.1f, 0.2f, 0.7f));
            Assert.Equal(0, SacrificeBonusRules.FitsCap(12f, 2f, 10f));
            Assert.Equal(int.MaxValue, SacrificeBonusRules.FitsCap(4f, 2f, null));
            // The count would be 1e10 / 1e-6 = 1e16, which is beyond int, so it ends at
            // int.MaxValue just like the no-cap case.
            Assert.Equal(int.MaxValue, SacrificeBonusRules.FitsCap(0f, 0.000001f, 100000f * 100000f));
        }
    }
}
