/*
 * Pins the edges of the SleepRules functions: the half-open day-sleep window, the point where a
 * dusk wake counts, and how DuskTime finds the next dusk in seconds. It also covers what DuskTime
 * returns for a bad day length or time, and the span in which HasReachedDusk holds.
 */
using Vampirizm.Core;
using Xunit;

namespace Vampirizm.Tests
{
    public class SleepRulesTests
    {
        [Fact]
        public void DaySleepAndDuskWakeHoldTheirBoundaries()
        {
            // Day sleep runs from 0.15 inclusive up to 0.75 exclusive.
            Assert.True(SleepRules.IsDaySleep(0.15f));
            Assert.True(SleepRules.IsDaySleep(0.7499f));
            Assert.False(SleepRules.IsDaySleep(0.1499f));
            Assert.False(SleepRules.IsDaySleep(0.75f));
            Assert.True(SleepRules.IsDuskWake(0.5f));
            Assert.False(SleepRules.IsDuskWake(0.4999f));
        }

        [Fact]
        public void DuskTimeGivesTodaysDuskUntilItPassesThenTomorrows()
        {
            // With a 1200 s day, 1500 s is fraction 0.25 of day 1, and dusk falls at 2112 = 1200 +
            // 0.76 × 1200. From 2200 that dusk has passed, so the next one is 2400 + 912 = 3312.
            Assert.Equal(2112d, SleepRules.DuskTime(1500d, 1200d), 3);
            Assert.Equal(3312d, SleepRules.DuskTime(2200d, 1200d), 3);
            double dusk = SleepRules.DuskTime(1500d, 1200d);
            // At dusk exactly, DuskTime already returns the next day's dusk.
            Assert.Equal(dusk + 1200d, SleepRules.DuskTime(dusk, 1200d));
        }

        [Fact]
        public void DuskTimeReturnsNowForInvalidInput()
        {
            // A day length of zero, below zero or NaN gives back the current time unchanged. A NaN
            // or infinite current time passes straight through.
            Assert.Equal(500d, SleepRules.DuskTime(500d, 0d));
            Assert.Equal(500d, SleepRules.DuskTime(500d, -1200d));
            Assert.Equal(500d, SleepRules.DuskTime(500d, double.NaN));
            Assert.True(double.IsNaN(SleepRules.DuskTime(double.NaN, 1200d)));
            Assert.Equal(double.PositiveInfinity, SleepRules.DuskTime(double.PositiveInfinity, 1200d));
        }

        [Fact]
        public void DuskIsReachedFromTodaysDuskOnlyWithAValidDay()
        {
            // Dusk counts as reached from 2112 until the day ends at 2400, and never when the day
            // length is zero.
            Assert.False(SleepRules.HasReachedDusk(2111d, 1200d));
            Assert.True(SleepRules.HasReachedDusk(2112d, 1200d));
            Assert.True(SleepRules.HasReachedDusk(2399d, 1200d));
            Assert.False(SleepRules.HasReachedDusk(2400d, 1200d));
            Assert.False(SleepRules.HasReachedDusk(2112d, 0d));
        }
    }
}
