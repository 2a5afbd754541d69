/*
 * Checks the orb's pure rule functions with plain values and no game running. CheckCast decides
 * whether a cast goes ahead or which refusal wins when several apply. The other functions turn
 * skill, quality and settings into costs, bat counts, times and shares.
 */
using System;
using Vampirizm.Abilities.Orb;
using Xunit;

namespace Vampirizm.Tests
{
    /// <summary>The orb's pure rules: the cast checks and its numbers.</summary>
    public class OrbRulesTests
    {
        [Fact]
        public void CastChecksFollowTheOrderOfTheirMessages()
        {
            // The defaults describe a cast that is allowed. Each case below changes only the
            // arguments it names.
            OrbBlock Check(bool vampire = true, bool busy = false, SwarmMode mode = SwarmMode.None, bool secondary = false,
                float durability = 10f, bool useDurability = true, float eitr = 100f, float maxEitr = 100f, float cost = 55f)
                => OrbRules.CheckCast(vampire, busy, mode, secondary, durability, useDurability, eitr, maxEitr, cost);

            Assert.Equal(OrbBlock.Allowed, Check());
            // Refusals are ranked. Not being a vampire beats all the others, then a busy swarm,
            // then a busy player, then a broken orb, then having no eitr bar, then too little
            // eitr.
            Assert.Equal(OrbBlock.NotVampire, Check(vampire: false, busy: true, mode: SwarmMode.Attack, secondary: true, durability: 0f, eitr: 0f));
            // A second cast while an attack swarm flies is refused. A plain attack cast during an
            // attack, or a secondary cast during a shield, is allowed.
            Assert.Equal(OrbBlock.SwarmBusy, Check(busy: true, mode: SwarmMode.Attack, secondary: true, durability: 0f));
            Assert.Equal(OrbBlock.Allowed, Check(mode: SwarmMode.Attack));
            Assert.Equal(OrbBlock.Allowed, Check(mode: SwarmMode.Shield, secondary: true));
            Assert.Equal(OrbBlock.Busy, Check(busy: true, durability: 0f, maxEitr: 0f));
            Assert.Equal(OrbBlock.Broken, Check(durability: 0f, maxEitr: 0f));
            // With durability not in use, a durability of zero does not block the cast.
            Assert.Equal(OrbBlock.Allowed, Check(durability: 0f, useDurability: false));
            Assert.Equal(OrbBlock.NoEitrBar, Check(eitr: 0f, maxEitr: 0f));
            // With no eitr bar, only a cast that costs nothing is allowed. With a bar, 55 eitr is
            // enough and 54.9 is not.
            Assert.Equal(OrbBlock.Allowed, Check(eitr: 0f, maxEitr: 0f, cost: 0f));
            Assert.Equal(OrbBlock.NoEitr, Check(eitr: 54.9f));
            Assert.Equal(OrbBlock.Allowed, Check(eitr: 55f));
        }

        [Fact]
        public void CostsCountsAndTimesFollowSkillAndQuality()
        {
            // The cost falls by the given fraction times the skill, with the skill capped at 1.
            // For example, 55 × (1 − 0.33 × 0.5) = 45.925, and a skill of 2 gives the same as 1:
            // 55 × 0.67 = 36.85. A negative base gives 0.
            Assert.Equal(55f, OrbRules.EitrCost(55f, 0f, 0.33f), 3);
            Assert.Equal(45.925f, OrbRules.EitrCost(55f, 0.5f, 0.33f), 3);
            Assert.Equal(36.85f, OrbRules.EitrCost(55f, 2f, 0.33f), 3);
            Assert.Equal(0f, OrbRules.EitrCost(-5f, 0.5f, 0.33f));
            // The count is the base plus the step for each quality above 1, with quality 0 treated
            // as 1. So quality 3 gives 7 + 2 × 2 = 11.
            Assert.Equal(new[] { 7, 7, 11 }, Array.ConvertAll(new[] { 0, 1, 3 }, q => OrbRules.BatCount(q, 7, 2)));
            // The shield lasts the base plus the step for each quality above 1. Quality 3 gives
            // 200 + 25 × 2 = 250.
            Assert.Equal(new[] { 200f, 250f }, Array.ConvertAll(new[] { 1, 3 }, q => OrbRules.ShieldDuration(q, 200f, 25f)));
            // Delays are spread over the interval by index modulo the count: 3 / 4 × (5 mod 4) =
            // 0.75. A count of 0 gives 0.
            Assert.Equal(new[] { 0f, 0.75f, 2.25f, 0.75f }, Array.ConvertAll(new[] { 0, 1, 3, 5 }, i => OrbRules.FirstDiveDelay(i, 4, 3f)));
            Assert.Equal(0f, OrbRules.FirstDiveDelay(2, 0, 3f));
            // The blood is the bat count times the blood per bat, 7 × 3 = 21. A negative count or
            // amount gives 0.
            Assert.Equal(new[] { 21f, 0f, 0f }, new[] { OrbRules.ReturnBlood(7, 3f), OrbRules.ReturnBlood(-2, 3f), OrbRules.ReturnBlood(7, -3f) });
            // The share of a hit that reaches the player is 1 minus the absorbed share, held
            // between 0 and 1.
            Assert.Equal(0f, OrbRules.PassThrough(1f));
            Assert.Equal(0.25f, OrbRules.PassThrough(0.75f), 4);
            Assert.Equal(1f, OrbRules.PassThrough(-1f));
            Assert.True(OrbRules.ConvertsShield(SwarmMode.Shield, false));
            Assert.False(OrbRules.ConvertsShield(SwarmMode.Attack, false));
        }
    }
}
