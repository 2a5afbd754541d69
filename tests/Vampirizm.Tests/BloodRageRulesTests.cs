using Vampirizm.Abilities;
using Xunit;

namespace Vampirizm.Tests
{
    public class BloodRageRulesTests
    {
        [Fact]
        public void OnlyTheFirstEndOfAnActiveRageStartsTheCooldown()
        {
            var rage = new BloodRageRules();
            rage.End(50f);
            Assert.Equal(0f, rage.ReadyAt);

            rage.Begin();
            Assert.True(rage.Active);
            rage.End(100f);
            Assert.False(rage.Active);
            Assert.Equal(160f, rage.ReadyAt);

            rage.End(130f);
            Assert.Equal(160f, rage.ReadyAt);
        }
    }
}
