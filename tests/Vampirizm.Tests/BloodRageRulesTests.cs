/*
 * Checks two blood rage rules: only ending an active rage starts its cooldown, and the attack
 * ledger takes a new attack once the cancel of the previous one arrives, however late that cancel
 * comes.
 */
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
            // Ending a rage that never began sets no cooldown, so ReadyAt stays 0.
            rage.End(50f);
            Assert.Equal(0f, rage.ReadyAt);

            rage.Begin();
            Assert.True(rage.Active);
            rage.End(100f);
            Assert.False(rage.Active);
            // The rage ended at 100 and is ready at 160, so the cooldown runs 60 s from the end.
            Assert.Equal(160f, rage.ReadyAt);

            // A second End on an inactive rage does not move ReadyAt further out.
            rage.End(130f);
            Assert.Equal(160f, rage.ReadyAt);
        }

        [Fact]
        public void AnAttackStartedRightAfterACancelIsAcceptedWhateverTheCancelsDelay()
        {
            var ledger = new BloodRageAttackLedger();
            ledger.Begin(1, 100d);
            Assert.True(ledger.Attack(1, 1, 0, 1f, 100d, 100.1d));
            // Attack 2 is refused while attack 1 is still open.
            Assert.False(ledger.Attack(1, 2, 1, 1f, 100.2d, 100.3d));
            // The client cancels at 100.2 and starts the next attack at once; the cancel arrives 0.1 s later.
            Assert.True(ledger.Cancel(1, 1));
            Assert.True(ledger.Attack(1, 2, 1, 1f, 100.2d, 100.3d));
        }
    }
}
