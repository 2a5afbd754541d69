/*
 * Turns a VampireState into one string kept under a single key in a string dictionary, and reads
 * it back. Serialize writes the current version number, a pipe and a JSON payload. Read parses the
 * version prefix first. It then deserializes the JSON form or migrates the older pipe-delimited
 * forms of versions 0 and 1, and reports the outcome as a SaveReadResult. Read sets a default
 * state with the vampire flag false and zero blood before any check, so callers always receive a
 * state object, even on Missing or Invalid.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Vampirizm.Core;

namespace Vampirizm.Persistence
{
    public static class VampireSaveData
    {
        public const string Key = Plugin.PluginGuid + ".state";
        /// <summary>
        /// Read rejects versions above this as UnsupportedVersion, and only this exact version goes
        /// through the JSON Payload branch.
        /// </summary>
        public const int CurrentVersion = 2;

        public static string Serialize(VampireState state)
        {
            return CurrentVersion + "|" + JsonConvert.SerializeObject(new Payload
            {
                Vampire = state.IsVampire,
                Blood = state.Blood,
                Progression = state.Sacrifices,
                Essences = state.Essences.Save()
            });
        }

        public static SaveReadResult Read(IDictionary<string, string> data, out VampireState state)
        {
            state = new VampireState(false, 0);
            if (!data.TryGetValue(Key, out string raw)) return SaveReadResult.Missing;
            if (string.IsNullOrEmpty(raw)) return SaveReadResult.Invalid;
            // The split is capped at two parts so that pipes inside the JSON stay in the payload,
            // e.g. "2|{...}" gives ["2", "{...}"].
            string[] parts = raw.Split(new[] { '|' }, 2);
            // NumberStyles.None rejects signs and surrounding whitespace, so a prefix such as "-1"
            // or " 2" is Invalid.
            if (!int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture,
                out int version)) return SaveReadResult.Invalid;
            if (version > CurrentVersion) return SaveReadResult.UnsupportedVersion;
            if (version == CurrentVersion)
            {
                try
                {
                    // A raw string with no payload part, or one longer than 16 MiB, is rejected
                    // before any JSON is parsed.
                    if (parts.Length != 2 || raw.Length > 16 * 1024 * 1024) return SaveReadResult.Invalid;
                    Payload payload = JsonConvert.DeserializeObject<Payload>(parts[1], new JsonSerializerSettings { MaxDepth = 32 });
                    // Missing fields marked Required.Always throw a JsonException, which the
                    // filter below turns into Invalid; a null payload or non-finite blood is
                    // rejected here.
                    if (payload == null || !BloodRules.IsFinite(payload.Blood)
                        || payload.Progression == null || !payload.Progression.Validate()) return SaveReadResult.Invalid;
                    state = new VampireState(payload.Vampire, payload.Blood) { Sacrifices = payload.Progression,
                        Essences = BloodEssenceProgression.Read(payload.Essences) };
                    return SaveReadResult.Loaded;
                }
                catch (System.Exception error) when (error is JsonException || error is System.ArgumentException || error is System.OverflowException)
                { return SaveReadResult.Invalid; }
            }
            // Legacy saves have exactly three pipe-separated fields: version, vampire flag and
            // blood. Version 0 stores the flag as bool text, while version 1 stores "0" or "1", so
            // "1|1|42.5" loads as a vampire with 42.5 blood.
            if (version != 0 && version != 1) return SaveReadResult.Invalid;
            parts = raw.Split('|'); if (parts.Length != 3) return SaveReadResult.Invalid;
            bool vampire; if (version == 0) { if (!bool.TryParse(parts[1], out vampire)) return SaveReadResult.Invalid; }
            else { if (parts[1] != "0" && parts[1] != "1") return SaveReadResult.Invalid; vampire = parts[1] == "1"; }
            // The invariant culture makes "42.5" parse the same on every locale, and a non-finite
            // value is refused.
            if (!float.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float blood) || !BloodRules.IsFinite(blood))
                return SaveReadResult.Invalid;
            state = new VampireState(vampire, blood);
            // Legacy saves restore only the vampire flag and blood.
            return SaveReadResult.Migrated;
        }

        /// <summary>
        /// This is the JSON shape of the current version; Essences is the only field that is not
        /// required.
        /// </summary>
        private sealed class Payload
        {
            [JsonProperty(Required = Required.Always)] public bool Vampire { get; set; }
            [JsonProperty(Required = Required.Always)] public float Blood { get; set; }
            [JsonProperty(Required = Required.Always)] public SacrificeProgression Progression { get; set; }
            public Dictionary<string, int> Essences { get; set; }
        }
    }
}
