/*
 * Checks the blood altar's YAML layer: that the embedded defaults parse and hold the expected
 * values, that Serialize output parses back, and that Parse refuses empty, oversized,
 * duplicate-key and unknown-key input. Validate is tested in pairs, with each rule broken on a
 * fresh copy of the defaults and then each boundary value shown to still pass. The Id check for
 * names is tested on its own at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Vampirizm.Configuration;
using Xunit;

namespace Vampirizm.Tests
{
    public class BloodAltarConfigLoaderTests
    {
        /// <summary>
        /// Parses the embedded YAML again on every call, so each mutation below works on its own
        /// copy and cannot affect another case.
        /// </summary>
        static BloodAltarConfig Defaults() => BloodAltarConfigLoader.Parse(BloodAltarConfigLoader.DefaultYaml);

        [Fact]
        public void EmbeddedDefaultsLoadAndValidate()
        {
            var c = Defaults();
            Assert.Equal(1, c.Version);
            Assert.Equal("Coins", c.CurrencyPrefab);
            Assert.Equal(3f, c.InteractionDistanceM);
            Assert.Equal("feeding_donors", c.BloodSacrifice.Eligibility);
            Assert.Equal(7, c.Recipes.Count);
            Assert.Equal("run_speed_percent", c.Recipes["TrophyUlv"].Reward.Stat);
            Assert.Equal(1f, c.Recipes["TrophyUlv"].Reward.PerTrophy);
            Assert.Equal(20f, c.Progression.Caps["max_health_flat"]);
            Assert.Empty(c.ExcludedTrophies);
            // StrikeAt and Duration are computed values. The next test shows that Serialize leaves
            // them out.
            Assert.Equal(2f, c.Ritual.StrikeAt);
            Assert.Equal(3f, c.Ritual.Duration);
        }

        [Fact]
        public void SerializeWritesUnderscoredKeysWithoutComputedOnesAndRoundTrips()
        {
            string yaml = BloodAltarConfigLoader.Serialize(Defaults());
            Assert.Contains("interaction_distance_m:", yaml);
            // Neither computed key may appear in the output, while stored keys keep their
            // underscored names.
            Assert.DoesNotContain("strike_at", yaml);
            Assert.DoesNotContain("duration", yaml);
            var again = BloodAltarConfigLoader.Parse(yaml);
            Assert.Equal(7, again.Recipes.Count);
            // The serialized text has to parse again into the same seven recipes and model lift.
            Assert.Equal(0.5f, again.Ritual.ModelLiftM);
        }

        [Fact]
        public void ParseRefusesEmptyAndOversizedYamlMeasuredInUtf8()
        {
            // The appended "#" opens a comment line, so the padding added after it keeps the YAML
            // valid and only its size varies.
            string yaml = BloodAltarConfigLoader.DefaultYaml + "\n#";
            int room = BloodAltarConfigLoader.MaxYamlBytes - Encoding.UTF8.GetByteCount(yaml);
            // Padding to exactly MaxYamlBytes parses, while one more byte throws.
            BloodAltarConfigLoader.Parse(yaml + new string('x', room));
            Assert.Throws<InvalidDataException>(() => BloodAltarConfigLoader.Parse(yaml + new string('x', room + 1)));
            // Each é is two bytes in UTF-8, so room / 2 + 1 of them exceed the limit while being
            // fewer characters than room. For example, with room 100, 51 é are 102 bytes but only
            // 51 characters. This shows the limit counts bytes, not characters.
            Assert.Throws<InvalidDataException>(() => BloodAltarConfigLoader.Parse(yaml + new string('\u00e9', room / 2 + 1)));
            Assert.Throws<InvalidDataException>(() => BloodAltarConfigLoader.Parse(null));
            // Both null and whitespace-only text count as empty.
            Assert.Throws<InvalidDataException>(() => BloodAltarConfigLoader.Parse(" \n\t"));
        }

        [Fact]
        public void ParseRefusesDuplicateAndUnknownKeys()
        {
            // A second top-level version key is a duplicate. The colour key is one the schema does
            // not know.
            Assert.Throws<YamlDotNet.Core.YamlException>(() => BloodAltarConfigLoader.Parse(BloodAltarConfigLoader.DefaultYaml + "\nversion: 1\n"));
            Assert.Throws<YamlDotNet.Core.YamlException>(() => BloodAltarConfigLoader.Parse(BloodAltarConfigLoader.DefaultYaml + "\ncolour: red\n"));
        }

        /// <summary>
        /// A minimal valid recipe that rewards max_health_flat, which the defaults cap.
        /// </summary>
        static SacrificeRecipe Recipe(string stat = "max_health_flat") => new SacrificeRecipe { GoldPerTrophy = 1, Reward = new SacrificeReward { Stat = stat, PerTrophy = 1f } };

        /// <summary>
        /// Builds count recipes keyed Trophy0 to Trophy{count-1}. It is used for the 2048 and 2049
        /// limits.
        /// </summary>
        static Dictionary<string, SacrificeRecipe> Recipes(int count)
        {
            var recipes = new Dictionary<string, SacrificeRecipe>();
            for (int i = 0; i < count; i++) recipes["Trophy" + i] = Recipe();
            return recipes;
        }

        [Fact]
        public void ValidateRefusesEachBrokenRule()
        {
            // Each entry breaks exactly one rule in a fresh copy of the defaults, and its key
            // names the case in a failure message.
            var breaks = new Dictionary<string, Action<BloodAltarConfig>>
            {
                ["version 3"] = c => c.Version = 3,
                ["version 0"] = c => c.Version = 0,
                ["bad currency"] = c => c.CurrencyPrefab = "Gold Coins",
                ["near distance"] = c => c.InteractionDistanceM = 0.49f,
                ["far distance"] = c => c.InteractionDistanceM = 10.01f,
                ["NaN distance"] = c => c.InteractionDistanceM = float.NaN,
                ["empty batch"] = c => c.MaxTrophiesPerBatch = 0,
                ["large batch"] = c => c.MaxTrophiesPerBatch = 11,
                ["boss trophies"] = c => c.ExcludeBossTrophies = false,
                ["no participation"] = c => c.Participation = null,
                ["other recipient"] = c => c.Participation.Recipient = "killer",
                ["no sacrifice"] = c => c.BloodSacrifice = null,
                ["wide radius"] = c => c.BloodSacrifice.RadiusM = 20.5f,
                ["two kills"] = c => c.BloodSacrifice.KillsPerBatch = 2,
                ["any donor"] = c => c.BloodSacrifice.Eligibility = "any",
                ["no progression"] = c => c.Progression = null,
                ["nine per type"] = c => c.Progression.MaxTrophiesPerType = 9,
                ["lost on cure"] = c => c.Progression.RetainOnCure = false,
                ["always active"] = c => c.Progression.ActiveOnlyWhileVampire = false,
                ["no caps"] = c => c.Progression.Caps = null,
                ["unknown cap"] = c => c.Progression.Caps["fly_speed_percent"] = 5f,
                ["negative cap"] = c => c.Progression.Caps["max_health_flat"] = -1f,
                ["huge cap"] = c => c.Progression.Caps["max_health_flat"] = 100001f,
                ["no persistence"] = c => c.Persistence = null,
                ["not resumed"] = c => c.Persistence.ResumeUnfinishedOnWorldLoad = false,
                ["no exclusions"] = c => c.ExcludedTrophies = null,
                ["bad exclusion"] = c => c.ExcludedTrophies.Add("Trophy Troll"),
                ["no ritual"] = c => c.Ritual = null,
                ["short charge"] = c => c.Ritual.ChargeSeconds = 0.05f,
                ["long settle"] = c => c.Ritual.SettleSeconds = 31f,
                ["high lift"] = c => c.Ritual.ModelLiftM = 2.5f,
                ["no recipes"] = c => c.Recipes = null,
                ["empty recipes"] = c => c.Recipes.Clear(),
                ["2049 recipes"] = c => c.Recipes = Recipes(2049),
                ["bad recipe id"] = c => c.Recipes["Trophy.Troll"] = Recipe(),
                ["null recipe"] = c => c.Recipes["TrophyTroll"] = null,
                ["bad count key"] = c => c.Recipes["TrophyUlv"].CountKey = "Trophy Ulv",
                ["excluded recipe"] = c => c.ExcludedTrophies.Add("TrophyUlv"),
                ["free recipe"] = c => c.Recipes["TrophyUlv"].GoldPerTrophy = 0,
                ["overpriced recipe"] = c => c.Recipes["TrophyUlv"].GoldPerTrophy = 214748365,
                ["no reward"] = c => c.Recipes["TrophyUlv"].Reward = null,
                ["no reward stat"] = c => c.Recipes["TrophyUlv"].Reward.Stat = null,
                ["unknown reward stat"] = c => c.Recipes["TrophyUlv"].Reward.Stat = "fly_speed_percent",
                ["zero reward"] = c => c.Recipes["TrophyUlv"].Reward.PerTrophy = 0f,
                ["huge reward"] = c => c.Recipes["TrophyUlv"].Reward.PerTrophy = 10001f,
                ["uncapped reward stat"] = c => c.Progression.Caps.Remove("run_speed_percent"),
            };
            Assert.Throws<InvalidDataException>(() => BloodAltarConfigLoader.Validate(null));
            foreach (var item in breaks)
            {
                var config = Defaults();
                item.Value(config);
                // Record.Exception gives null when nothing is thrown. Testing for
                // InvalidDataException, rather than using Assert.Throws, lets the message name the
                // failing case, and any other exception type also fails the test.
                Assert.True(Record.Exception(() => BloodAltarConfigLoader.Validate(config)) is InvalidDataException, item.Key);
            }
        }

        [Fact]
        public void ValidateAcceptsEdgeValuesInsideTheRules()
        {
            // Each value sits on the accepted side of a rule that the table above refuses just
            // beyond, such as 0.5 against 0.49 and 2048 against 2049 recipes.
            var edges = new Dictionary<string, Action<BloodAltarConfig>>
            {
                ["version 2"] = c => c.Version = 2,
                ["nearest distance"] = c => c.InteractionDistanceM = 0.5f,
                ["farthest distance"] = c => c.InteractionDistanceM = 10f,
                ["single batch"] = c => c.MaxTrophiesPerBatch = 1,
                ["uncapped stat"] = c => c.Progression.Caps["run_speed_percent"] = null,
                ["largest cap"] = c => c.Progression.Caps["max_health_flat"] = 100000f,
                ["flat lift"] = c => c.Ritual.ModelLiftM = 0f,
                ["2048 recipes"] = c => c.Recipes = Recipes(2048),
                ["count key"] = c => c.Recipes["TrophyUlv"].CountKey = "Trophy_Ulv-2",
                ["highest price"] = c => c.Recipes["TrophyUlv"].GoldPerTrophy = 214748364,
                ["other exclusion"] = c => c.ExcludedTrophies.Add("TrophyTroll"),
            };
            foreach (var item in edges)
            {
                var config = Defaults();
                item.Value(config);
                // A null exception means Validate accepted the edited defaults.
                Assert.True(Record.Exception(() => BloodAltarConfigLoader.Validate(config)) == null, item.Key);
            }
        }

        [Fact]
        public void IdsAreOneTo128LettersDigitsUnderscoresOrHyphens()
        {
            Assert.True(BloodAltarConfigLoader.Id("Trophy_Ulv-2"));
            // Letters outside ASCII, such as é, count as letters.
            Assert.True(BloodAltarConfigLoader.Id("Troph\u00e9e"));
            Assert.True(BloodAltarConfigLoader.Id(new string('a', 128)));
            Assert.False(BloodAltarConfigLoader.Id(new string('a', 129)));
            Assert.False(BloodAltarConfigLoader.Id(""));
            Assert.False(BloodAltarConfigLoader.Id(null));
            // A dot is refused, as is a space in the Validate cases.
            Assert.False(BloodAltarConfigLoader.Id("Trophy.Ulv"));
        }
    }
}
