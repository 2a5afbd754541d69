/*
 * Tracks altar sacrifices: earned stat bonuses, completed counts per key, and one receipt per
 * ritual. A ritual goes Reserve, then Grant, then Finish. ActiveRitual allows only one unresolved
 * ritual at a time. Validate checks deserialized data against fixed limits before it is used.
 */
using System;
using System.Collections.Generic;
using Vampirizm.Building;
using Vampirizm.Configuration;

namespace Vampirizm.Core
{
    public sealed class SacrificeReceipt
    {
        public BloodAltarState Offering { get; set; } = null!;
        public bool TrophyConsumed { get; set; }
        public Dictionary<string, int> Payments { get; set; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, string> PaymentItems { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public string? TrophyItem { get; set; }
        public int TrophiesReturned { get; set; }
        public int GoldReturned { get; set; }
        public string? Outcome { get; set; }
        /// <summary>
        /// Uses checked addition, so an overflowing total throws instead of wrapping.
        /// </summary>
        public int Paid { get { int paid = 0; foreach (var value in Payments.Values) paid = checked(paid + value); return paid; } }
    }

    public sealed class SacrificeProgression
    {
        public Dictionary<string, float> Bonuses { get; set; } = new Dictionary<string, float>(StringComparer.Ordinal);
        public Dictionary<string, int> Counts { get; set; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, SacrificeReceipt> Receipts { get; set; } = new Dictionary<string, SacrificeReceipt>(StringComparer.Ordinal);
        public HashSet<string> RejectedOperations { get; set; } = new HashSet<string>(StringComparer.Ordinal);
        public string? ActiveRitual { get; set; }
        public float Bonus(string stat) { return Bonuses.TryGetValue(stat, out var value) ? value : 0f; }
        public int Completed(string key) { return Counts.TryGetValue(key, out var value) ? value : 0; }
        /// <summary>
        /// Repeat calls for the same unresolved ritual at the same altar and world return true
        /// again without a second receipt.
        /// </summary>
        public bool Reserve(BloodAltarState offer)
        {
            if (ActiveRitual != null && ActiveRitual != offer.RitualId) return false;
            if (Receipts.TryGetValue(offer.RitualId, out var existing)) return existing.Outcome == null && existing.Offering.AltarId == offer.AltarId && existing.Offering.WorldId == offer.WorldId;
            // Each count key is capped at 10: 8 completed plus an offer of 3 is rejected.
            if (Completed(offer.CountKey) + offer.Count > 10) return false;
            // Stores a serialized round-trip copy so later changes to offer cannot alter the
            // receipt.
            Receipts.Add(offer.RitualId, new SacrificeReceipt { Offering = BloodAltarState.Read(offer.Serialize()) });
            ActiveRitual = offer.RitualId;
            return true;
        }
        public bool Grant(BloodAltarState offer)
        {
            if (!Receipts.TryGetValue(offer.RitualId, out var receipt)) return false;
            // A resolved ritual returns its earlier outcome, true only if it was granted.
            if (receipt.Outcome != null) return receipt.Outcome == "granted";
            var expected = receipt.Offering;
            // Granting requires the consumed trophy, exact gold, an offer matching the stored
            // snapshot, nothing returned, and room under the cap.
            if (ActiveRitual != offer.RitualId || !offer.Committed || !receipt.TrophyConsumed || receipt.Paid != expected.GoldRequired || offer.Trophy != expected.Trophy || offer.Count != expected.Count || offer.Stat != expected.Stat || offer.Reward != expected.Reward || Completed(expected.CountKey) + expected.Count > 10 || receipt.TrophiesReturned != 0 || receipt.GoldReturned != 0) return false;
            Bonuses[expected.Stat] = Bonus(expected.Stat) + expected.Reward;
            Counts[expected.CountKey] = Completed(expected.CountKey) + expected.Count;
            receipt.Outcome = "granted";
            return true;
        }
        public void Finish(string ritual)
        {
            // Clears the active ritual only once the receipt has an outcome.
            if (Receipts.TryGetValue(ritual, out var receipt) && receipt.Outcome != null && ActiveRitual == ritual) ActiveRitual = null;
        }
        public bool Validate()
        {
            // Rejects nulls and oversized collections before looking at their entries.
            if (RejectedOperations == null || RejectedOperations.Count > 100000 || Bonuses == null || Counts == null || Receipts == null || Bonuses.Count > SacrificeBonusRules.Stats.Count || Counts.Count > 64 * 64 || Receipts.Count > 100000) return false;
            foreach (var operation in RejectedOperations) if (!Guid.TryParseExact(operation, "N", out _)) return false;
            foreach (var bonus in Bonuses) if (!SacrificeBonusRules.Stats.Contains(bonus.Key) || !BloodRules.IsFinite(bonus.Value) || bonus.Value < 0f || bonus.Value > 1000f * 10000f) return false;
            foreach (var count in Counts) if (!BloodAltarConfigLoader.Id(count.Key) || count.Value < 0 || count.Value > 10) return false;
            foreach (var kvp in Receipts)
            {
                var receipt = kvp.Value;
                if (receipt?.Offering == null || receipt.PaymentItems == null || receipt.Payments == null || receipt.Payments.Count > 10000 || receipt.Offering.RitualId != kvp.Key || receipt.Outcome is not (null or "granted" or "refunded")) return false;
                // A receipt whose offering cannot round-trip through Serialize and Read fails
                // validation instead of throwing.
                try { BloodAltarState.Read(receipt.Offering.Serialize()); if (receipt.Paid > receipt.Offering.GoldRequired) return false; } catch { return false; }
                if (receipt.TrophyItem != null && receipt.TrophyItem.Length > 262144) return false;
                foreach (var payment in receipt.PaymentItems) if (!receipt.Payments.ContainsKey(payment.Key) || payment.Value == null || payment.Value.Length > 262144) return false;
                foreach (var payment in receipt.Payments) if (!Guid.TryParseExact(payment.Key, "N", out _) || payment.Value < 1) return false;
                // Trophies may be returned only when consumed, up to the offered count; returned
                // gold cannot exceed what was paid.
                if (receipt.TrophiesReturned < 0 || receipt.TrophiesReturned > (receipt.TrophyConsumed ? receipt.Offering.Count : 0) || receipt.GoldReturned < 0 || receipt.GoldReturned > receipt.Paid) return false;
            }
            // An active ritual must have a receipt.
            return ActiveRitual == null || Receipts.ContainsKey(ActiveRitual);
        }
    }
}
