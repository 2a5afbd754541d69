using System;
using Vampirizm.Core;

namespace Vampirizm.Combat;

/// <summary>
/// Whole multiplies the entire hit; Spirit multiplies only its spirit damage. Both at 1 leaves the
/// hit unchanged.
/// </summary>
public readonly struct DamageScale
{
    public readonly float Whole;
    public readonly float Spirit;

    public DamageScale(float whole, float spirit)
    {
        Whole = whole;
        Spirit = spirit;
    }

    public bool IsIdentity => Whole == 1f && Spirit == 1f;
}

public static class VampireDamageRules
{
    // Which damage class the hit is scaled in.
    //
    //   silver                    whole hit
    //   spirit, WholeHit          whole hit
    //   spirit, SpiritOnly        spirit damage only
    //   anything else             unchanged
    public static DamageScale Scale(bool silver, bool hasSpirit, SpiritRule rule, float multiplier)
    {
        // The multiplier is kept within 1..100 so scaling never lowers damage. 0.5 becomes 1, 250
        // becomes 100, and NaN or infinity becomes 1.
        float applied = BloodRules.IsFinite(multiplier) ? Math.Max(1f, Math.Min(multiplier, 100f)) : 1f;
        if (silver || (hasSpirit && rule == SpiritRule.WholeHit))
        {
            return new DamageScale(applied, 1f);
        }
        if (hasSpirit)
        {
            return new DamageScale(1f, applied);
        }
        return new DamageScale(1f, 1f);
    }

    // Linear from 1 at level 0 to the capped maximum at level 100.
    public static float UnarmedMultiplier(float level, float maxMultiplier)
    {
        float maximum = BloodRules.IsFinite(maxMultiplier) ? Math.Max(1f, Math.Min(maxMultiplier, 100f)) : 1f;
        // With a maximum of 3, level 50 gives 1 + 2 × 50 / 100 = 2.
        return 1f + (maximum - 1f) * BloodRules.Clamp(level, 100f) / 100f;
    }

    // Linear from 1 at level 1 to the maximum at level 100.
    private static float AbilityMultiplier(float level, float maximum)
    {
        // Levels 0 and 1 both give 1. With a maximum of 5, level 50.5 gives 1 + 4 × 49.5 / 99 = 3.
        return 1f + (maximum - 1f) * Math.Max(0f, BloodRules.Clamp(level, 100f) - 1f) / 99f;
    }

    public static float OrbMultiplier(float bloodMagicLevel)
    {
        return AbilityMultiplier(bloodMagicLevel, 5f);
    }

    public static float BloodRageMultiplier(float vampirismLevel, float bloodMagicLevel)
    {
        // The factors multiply, so both levels at 100 give 3 × 3 = 9.
        return AbilityMultiplier(vampirismLevel, 3f) * AbilityMultiplier(bloodMagicLevel, 3f);
    }

    public static float DrainMultiplier(float vampirismLevel, float bloodMagicLevel)
    {
        // Both levels at 100 give 5 × 2 = 10.
        return AbilityMultiplier(vampirismLevel, 5f) * AbilityMultiplier(bloodMagicLevel, 2f);
    }
}
