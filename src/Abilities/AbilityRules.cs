/*
 * Pure rule checks for abilities: whether a level meets a requirement, which reason blocks a use,
 * and how far a dash may go before an obstacle.
 */
using Vampirizm.Core;

namespace Vampirizm.Abilities;

public static class AbilityRules
{
    /// <summary>
    /// Non-finite inputs never unlock, and a negative requirement counts as zero, so level 0
    /// unlocks when required is -5.
    /// </summary>
    public static bool IsUnlocked(float level, float required) => BloodRules.IsFinite(level) && BloodRules.IsFinite(required) && level >= System.Math.Max(0f, required);

    public static AbilityBlock Check(bool isVampire, float level, float required, bool busy, float now, float readyAt, float blood, float cost)
    {
        if (!isVampire) return AbilityBlock.NotVampire;
        if (!IsUnlocked(level, required)) return AbilityBlock.Locked;
        if (busy) return AbilityBlock.Busy;
        if (now < readyAt) return AbilityBlock.Cooldown;
        // Checks run in order and only the first failing reason is returned; a non-finite cost
        // becomes float.MaxValue, which blocks any smaller blood.
        float safeCost = BloodRules.IsFinite(cost) ? System.Math.Max(0f, cost) : float.MaxValue;
        return !BloodRules.IsFinite(blood) || blood < safeCost ? AbilityBlock.NoBlood : AbilityBlock.None;
    }

    /// <summary>Distance before an obstacle, less the clearance; no obstacle allows the full distance.</summary>
    public static float DashDistance(float maxDistance, float obstacle, float clearance)
    {
        if (!BloodRules.IsFinite(maxDistance) || maxDistance <= 0f || float.IsNaN(obstacle)) return 0f;
        // Example: max 10, obstacle 4, clearance 0.5 gives 3.5; obstacle 0.2 gives a negative
        // limit, clamped to 0.
        float limit = float.IsPositiveInfinity(obstacle) ? maxDistance : obstacle - System.Math.Max(0f, clearance);
        return System.Math.Max(0f, System.Math.Min(maxDistance, limit));
    }
}
