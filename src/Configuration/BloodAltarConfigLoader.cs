/*
 * Defines the YAML schema for the blood altar and turns text into a validated object graph. Parse
 * rejects blank or oversized input, deserializes with underscored key names and duplicate-key
 * checking, then runs Validate, which throws InvalidDataException at the first broken rule.
 * Validate pins many policy fields to a single accepted value (initiator participation, one kill
 * per batch, ten trophies per type, every retention and persistence flag true) and range-checks
 * the rest. Serialize writes the same naming convention back out, and DefaultYaml reads the
 * embedded default document.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Vampirizm.Core;

namespace Vampirizm.Configuration
{
    public sealed class BloodAltarConfig
    {
        public int Version { get; set; }
        public bool Enabled { get; set; }
        public string CurrencyPrefab { get; set; }
        public float InteractionDistanceM { get; set; }
        public bool Repeatable { get; set; }
        public int MaxTrophiesPerBatch { get; set; }
        public bool ExcludeBossTrophies { get; set; }
        public ParticipationConfig Participation { get; set; }
        public BloodSacrificeConfig BloodSacrifice { get; set; }
        public ProgressionConfig Progression { get; set; }
        public OfferingPersistenceConfig Persistence { get; set; }
        public System.Collections.Generic.List<string> ExcludedTrophies { get; set; }
        public AltarRitualConfig Ritual { get; set; }
        public System.Collections.Generic.Dictionary<string, SacrificeRecipe> Recipes { get; set; }
    }

    public sealed class ParticipationConfig
    {
        public string Payer { get; set; }
        public string Killer { get; set; }
        public string Recipient { get; set; }
    }

    public sealed class BloodSacrificeConfig
    {
        public float RadiusM { get; set; }
        public int KillsPerBatch { get; set; }
        public string Eligibility { get; set; }
        public bool AllowTamed { get; set; }
    }

    public sealed class ProgressionConfig
    {
        public int MaxTrophiesPerType { get; set; }
        public bool RetainOnDeath { get; set; }
        public bool RetainOnWorldChange { get; set; }
        public bool RetainOnCure { get; set; }
        public bool ActiveOnlyWhileVampire { get; set; }
        /// <summary>
        /// Keys must be names in SacrificeBonusRules.Stats; a null value passes validation with no
        /// range check, and every recipe's reward stat must appear here as a key.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, float?> Caps { get; set; }
    }

    public sealed class OfferingPersistenceConfig
    {
        public bool PreserveUnfinishedOnWorldSave { get; set; }
        public bool ResumeUnfinishedOnWorldLoad { get; set; }
    }

    public sealed class AltarRitualConfig
    {
        public float ChargeSeconds { get; set; }
        public float LiftSeconds { get; set; }
        public float ConvergeSeconds { get; set; }
        public float SettleSeconds { get; set; }
        public float ModelLiftM { get; set; }
        /// <summary>
        /// StrikeAt is the end of the charge, lift and converge phases, so 1 + 2 + 0.5 gives 3.5
        /// seconds, and Duration adds SettleSeconds, so a 1 second settle gives 4.5. YamlIgnore
        /// keeps both out of parsing and serialized output.
        /// </summary>
        [YamlIgnore] public float StrikeAt { get { return ChargeSeconds + LiftSeconds + ConvergeSeconds; } }
        [YamlIgnore] public float Duration { get { return StrikeAt + SettleSeconds; } }
    }

    public sealed class SacrificeRecipe
    {
        public string CountKey { get; set; }
        public int GoldPerTrophy { get; set; }
        public SacrificeReward Reward { get; set; }
    }

    public sealed class SacrificeReward
    {
        public string Stat { get; set; }
        public float PerTrophy { get; set; }
    }

    public static class BloodAltarConfigLoader
    {
        /// <summary>
        /// The limit is 262144 bytes; Parse applies it to the UTF-8 byte count of the text, and the
        /// configuration service applies it to the file length before reading.
        /// </summary>
        public const int MaxYamlBytes = 256 * 1024;

        public static string DefaultYaml
        {
            get
            {
                // The resource name must match the manifest name of the embedded defaults file; a
                // missing resource throws rather than yielding empty text.
                using (var stream = typeof(BloodAltarConfigLoader).Assembly.GetManifestResourceStream("Vampirizm.Configuration.blood_altar.defaults.yaml"))
                {
                    if (stream == null) throw new InvalidOperationException("Missing embedded blood altar configuration.");
                    using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
                }
            }
        }

        public static BloodAltarConfig Parse(string yaml)
        {
            // The size is counted in UTF-8 bytes, so characters that take several bytes count
            // several times toward the limit.
            Require(!string.IsNullOrWhiteSpace(yaml) && Encoding.UTF8.GetByteCount(yaml) <= MaxYamlBytes, "Empty or oversized YAML.");
            // The underscored convention maps InteractionDistanceM to interaction_distance_m.
            // Duplicate-key checking makes a repeated key a parse error instead of letting a later
            // value replace an earlier one.
            var deserializer = new DeserializerBuilder().WithNamingConvention(UnderscoredNamingConvention.Instance).WithDuplicateKeyChecking().Build();
            var config = deserializer.Deserialize<BloodAltarConfig>(yaml);
            Validate(config);
            return config;
        }

        public static string Serialize(BloodAltarConfig config)
        {
            return new SerializerBuilder().WithNamingConvention(UnderscoredNamingConvention.Instance).IgnoreFields().Build().Serialize(config);
        }

        public static void Validate(BloodAltarConfig c)
        {
            // Each section is null-checked before its members are read, and the rule order depends
            // on this: Progression is checked before its Caps, and ExcludedTrophies before the
            // recipe loop reads it.
            Require(c != null && (c.Version == 1 || c.Version == 2), "Unsupported altar schema.");
            Require(Id(c.CurrencyPrefab) && Range(c.InteractionDistanceM, .5f, 10f), "Invalid currency/distance.");
            // ExcludeBossTrophies must be true, so a configuration that sets it to false is
            // rejected, not just left unapplied.
            Require(c.MaxTrophiesPerBatch >= 1 && c.MaxTrophiesPerBatch <= 10 && c.ExcludeBossTrophies, "Invalid batch or boss policy.");
            Require(c.Participation != null && c.Participation.Payer == "initiator" && c.Participation.Killer == "initiator" && c.Participation.Recipient == "initiator", "Only initiator participation is supported.");
            Require(c.BloodSacrifice != null && Range(c.BloodSacrifice.RadiusM, .1f, 20f) && c.BloodSacrifice.KillsPerBatch == 1 && c.BloodSacrifice.Eligibility == "feeding_donors", "Invalid donor policy.");
            Require(c.Progression != null && c.Progression.MaxTrophiesPerType == 10 && c.Progression.RetainOnDeath && c.Progression.RetainOnWorldChange && c.Progression.RetainOnCure && c.Progression.ActiveOnlyWhileVampire, "Progression must persist with a lifetime ten-per-type limit.");
            Require(c.Progression.Caps != null, "Missing caps.");
            // Each cap key must be a known stat, and a non-null value must be finite and between 0
            // and 100000 inclusive.
            foreach (var cap in c.Progression.Caps) Require(SacrificeBonusRules.Stats.Contains(cap.Key) && (!cap.Value.HasValue || Range(cap.Value.Value, 0, 100000)), "Invalid cap: " + cap.Key);
            Require(c.Persistence != null && c.Persistence.PreserveUnfinishedOnWorldSave && c.Persistence.ResumeUnfinishedOnWorldLoad, "Offering persistence is required.");
            Require(c.ExcludedTrophies != null, "Missing excluded trophies.");
            foreach (var id in c.ExcludedTrophies) Require(Id(id), "Invalid excluded trophy.");
            Require(c.Ritual != null && Range(c.Ritual.ChargeSeconds, .1f, 30) && Range(c.Ritual.LiftSeconds, .1f, 30) && Range(c.Ritual.ConvergeSeconds, .1f, 30) && Range(c.Ritual.SettleSeconds, .1f, 30) && Range(c.Ritual.ModelLiftM, 0, 2), "Invalid ritual timing/lift.");
            Require(c.Recipes != null && c.Recipes.Count > 0 && c.Recipes.Count <= 2048, "Missing/oversized recipe catalogue.");
            foreach (var item in c.Recipes)
            {
                var r = item.Value;
                Require(Id(item.Key) && r != null && (r.CountKey == null || Id(r.CountKey)), "Invalid recipe ID.");
                // At the maximum price, ten trophies (the batch limit) cost 2147483640, just below
                // int.MaxValue. A recipe key that also appears in the excluded list fails here.
                Require(!c.ExcludedTrophies.Contains(item.Key) && r.GoldPerTrophy > 0 && r.GoldPerTrophy <= 214748364, "Excluded trophy or invalid price: " + item.Key);
                Require(r.Reward != null && r.Reward.Stat != null && SacrificeBonusRules.Stats.Contains(r.Reward.Stat) && Range(r.Reward.PerTrophy, 0.000001f, 10000), "Invalid reward: " + item.Key);
                // A reward stat with no key in Caps fails even if the stat itself is known.
                Require(c.Progression.Caps.ContainsKey(r.Reward.Stat), "Each reward stat needs a cap (null permits unlimited): " + item.Key);
            }
        }

        /// <summary>
        /// Accepts 1 to 128 characters made of letters, digits, underscore or hyphen;
        /// char.IsLetterOrDigit also accepts non-ASCII letters and digits.
        /// </summary>
        internal static bool Id(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 128) return false;
            foreach (char c in value) if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-')) return false;
            return true;
        }

        /// <summary>
        /// NaN and infinities fail the BloodRules.IsFinite check before the inclusive bounds are
        /// compared.
        /// </summary>
        private static bool Range(float n, float min, float max) { return BloodRules.IsFinite(n) && n >= min && n <= max; }
        private static void Require(bool valid, string message) { if (!valid) throw new InvalidDataException(message); }
    }
}
