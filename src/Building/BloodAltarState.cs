/*
 * Keeps the record of one trophy offering at a blood altar, stored as JSON, and moves it through
 * its stages in order: gold is paid in confirmed payments, a kill commits the ritual, and the
 * reward or a refund is delivered and acknowledged. BloodAltarRules answers pure questions about
 * allowances and kills. BloodAltarTransaction changes the state, checking the stage and any
 * pending operation first and returning false without change when they do not fit. Each change
 * raises Revision, so calls carrying an older revision are refused where revisions are compared.
 */
using Newtonsoft.Json;
using System;
using Vampirizm.Configuration;
using Vampirizm.Core;

namespace Vampirizm.Building;
public static class BloodAltarRules
{
    /// <summary>
    /// A request matches only with the record's current revision and ritual id; a null state is
    /// compared as revision -1, which Read never lets a record hold.
    /// </summary>
    public static bool MatchesRequest(BloodAltarState state, string ritual, int revision)
        => revision == (state?.Revision ?? -1) && string.Equals(ritual, state?.RitualId ?? "", StringComparison.Ordinal);
    /// <summary>
    /// Zero when the altar is off, the trophy has no recipe or is excluded, or a non-repeatable
    /// recipe is done. Otherwise the batch limit, the remaining per-type count and the stat's cap
    /// check bound it, floored at zero: batch limit 10, per-type limit 5 and 3 completed give at
    /// most 2.
    /// </summary>
    public static int Allowance(SacrificeProgression progress, BloodAltarConfig config, string trophy)
    {
        if (!config.Enabled || !config.Recipes.TryGetValue(trophy, out var recipe) || config.ExcludedTrophies.Contains(trophy)) return 0;
        // Recipes sharing a CountKey share one completed count and one per-type limit.
        var key = recipe.CountKey ?? trophy;
        if (!config.Repeatable && progress.Completed(key) > 0) return 0;
        var byCount = Math.Min(config.MaxTrophiesPerBatch, config.Progression.MaxTrophiesPerType - progress.Completed(key));
        config.Progression.Caps.TryGetValue(recipe.Reward.Stat, out float? cap);
        return Math.Max(0, Math.Min(byCount, SacrificeBonusRules.FitsCap(progress.Bonus(recipe.Reward.Stat), recipe.Reward.PerTrophy, cap)));
    }
    public static bool CanOffer(SacrificeProgression progress, BloodAltarConfig config, string trophy, int count)
        => progress.ActiveRitual == null && count >= 1 && count <= Allowance(progress, config, trophy);
    /// <summary>
    /// With 40 of 50 paid, a stack of 30 gives 10; an overpaid record gives 0.
    /// </summary>
    public static int Payment(int stack, int paid, int required) => Math.Max(0, Math.Min(stack, required - paid));
    /// <summary>
    /// Only the recipient's own kill within the radius counts; squared distances are compared, and
    /// a NaN or negative distance is refused.
    /// </summary>
    public static bool CanSacrifice(BloodAltarState s, long killer, float distanceSquared, float radius)
        => s != null && s.Stage == SacrificeStage.AwaitingBlood && s.GoldPaid == s.GoldRequired && s.Recipient == killer
        && BloodRules.IsFinite(distanceSquared) && distanceSquared >= 0 && distanceSquared <= radius * radius;
}
public sealed class BloodAltarState
{
    public int Version { get; set; } = 1;
    public string RitualId { get; set; }
    public long WorldId { get; set; }
    public string AltarId { get; set; }
    public long Recipient { get; set; }
    public string RecipientName { get; set; }
    public string Trophy { get; set; }
    public string CountKey { get; set; }
    public int Count { get; set; }
    public string Currency { get; set; }
    public int GoldRequired { get; set; }
    public int GoldPaid { get; set; }
    public string Stat { get; set; }
    public float Reward { get; set; }
    public string ConfigurationRevision { get; set; }
    public SacrificeStage Stage { get; set; }
    public int Revision { get; set; }
    public string Operation { get; set; }
    public int Payment { get; set; }
    public string Victim { get; set; }
    public double StartedAt { get; set; }
    public AltarRitualConfig Ritual { get; set; }
    /// <summary>
    /// BeginRefund refuses these stages.
    /// </summary>
    public bool Committed => Stage == SacrificeStage.RitualPlaying || Stage == SacrificeStage.RewardPending || Stage == SacrificeStage.Complete;
    public string Serialize() => JsonConvert.SerializeObject(this);
    public static BloodAltarState Read(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        // Oversized input is rejected before it is parsed.
        if (raw.Length > 16384) throw new FormatException("Oversized offering record.");
        var s = JsonConvert.DeserializeObject<BloodAltarState>(raw);
        // A bad field throws instead of returning null, so a damaged record stays distinct from no
        // record, which only null or empty input gives.
        if (s == null || s.Version != 1 || !Guid.TryParseExact(s.RitualId, "N", out _) || s.Recipient == 0
            || string.IsNullOrEmpty(s.AltarId) || !BloodAltarConfigLoader.Id(s.Trophy) || !BloodAltarConfigLoader.Id(s.CountKey)
            || !BloodAltarConfigLoader.Id(s.Currency) || s.Count < 1 || s.Count > 10 || s.GoldRequired < 1
            || s.GoldPaid < 0 || s.GoldPaid > s.GoldRequired || !SacrificeBonusRules.Stats.Contains(s.Stat ?? "")
            || !BloodRules.IsFinite(s.Reward) || s.Reward <= 0 || s.Reward > 100000 || (s.Operation != null && !Guid.TryParseExact(s.Operation, "N", out _))
            || !Enum.IsDefined(typeof(SacrificeStage), s.Stage) || s.Revision < 0 || s.Payment < 0 || s.Payment > s.GoldRequired
            || s.Ritual == null || !BloodRules.IsFinite(s.Ritual.Duration) || s.Ritual.Duration <= 0 || s.Ritual.Duration > 120
            || !BloodRules.IsFinite(s.Ritual.ModelLiftM) || s.Ritual.ModelLiftM < 0 || s.Ritual.ModelLiftM > 2
            || double.IsNaN(s.StartedAt) || double.IsInfinity(s.StartedAt))
            throw new FormatException("Invalid offering record; preserved for recovery.");
        return s;
    }
}
public static class BloodAltarTransaction
{
    public const float StartDelaySeconds = 1f;
    /// <summary>
    /// Only one payment may be pending, and it may not exceed what is still owed; GoldPaid grows
    /// only when ConfirmConsumption reports the gold consumed.
    /// </summary>
    public static bool BeginPayment(BloodAltarState s, string operation, int amount)
    {
        if (s == null || s.Stage != SacrificeStage.AwaitingGold || s.Operation != null
            || amount < 1 || amount > s.GoldRequired - s.GoldPaid || !Guid.TryParseExact(operation, "N", out _)) return false;
        s.Operation = operation; s.Payment = amount; s.Revision++; return true;
    }
    /// <summary>
    /// A repeated confirm with the old revision fails, because a successful one raises Revision.
    /// </summary>
    public static bool ConfirmConsumption(BloodAltarState s, string operation, int revision, bool consumed, bool recovery, out bool clear)
    {
        clear = false;
        if (s == null || s.Operation == null || s.Operation != operation || s.Revision != revision
            || (s.Stage != SacrificeStage.Preparing && s.Stage != SacrificeStage.AwaitingGold)) return false;
        // When nothing was consumed while still Preparing, the state is left untouched and the caller
        // is told to clear the record.
        if (!consumed && s.Stage == SacrificeStage.Preparing) { clear = true; return true; }
        // With 40 of 50 paid and a consumed payment of 10, 50 is paid and the stage becomes
        // AwaitingBlood; consumption reported while Preparing adds nothing, and recovery sends the
        // record to Refunding whatever was paid.
        if (consumed && s.Stage == SacrificeStage.AwaitingGold) s.GoldPaid += s.Payment;
        s.Stage = recovery ? SacrificeStage.Refunding : s.GoldPaid == s.GoldRequired ? SacrificeStage.AwaitingBlood : SacrificeStage.AwaitingGold;
        s.Payment = 0; s.Operation = null; s.Revision++; return true;
    }
    public static bool BeginRefund(BloodAltarState s)
    {
        if (s == null || s.Operation != null || (s.Stage != SacrificeStage.AwaitingGold && s.Stage != SacrificeStage.AwaitingBlood)) return false;
        s.Stage = SacrificeStage.Refunding; s.Revision++; return true;
    }
    public static bool CommitDeath(BloodAltarState s, string victim, double time)
    {
        if (s == null || s.Stage != SacrificeStage.AwaitingBlood || s.Operation != null || s.GoldPaid != s.GoldRequired
            || string.IsNullOrEmpty(victim) || double.IsNaN(time) || double.IsInfinity(time) || time < 0) return false;
        // The ritual clock starts StartDelaySeconds after the kill time.
        s.Victim = victim; s.StartedAt = time + StartDelaySeconds; s.Stage = SacrificeStage.RitualPlaying; s.Revision++; return true;
    }
    /// <summary>
    /// A kill at 100 s starts the ritual at 101 s, so with StrikeAt 3 the reward is released from
    /// 104 s.
    /// </summary>
    public static bool BeginRewardDelivery(BloodAltarState s, double now)
    {
        if (s == null || s.Stage != SacrificeStage.RitualPlaying || now - s.StartedAt < s.Ritual.StrikeAt) return false;
        s.Stage = SacrificeStage.RewardPending; s.Revision++; return true;
    }
    /// <summary>
    /// Ends both the reward and the refund path, given the revision left by the step that began it.
    /// </summary>
    public static bool AcknowledgeDelivery(BloodAltarState s, int revision)
    {
        if (s == null || s.Revision != revision || (s.Stage != SacrificeStage.RewardPending && s.Stage != SacrificeStage.Refunding)) return false;
        s.Stage = SacrificeStage.Complete; s.Revision++; return true;
    }
}
