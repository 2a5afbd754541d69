/*
 * Parse splits the raw text on the separators and trims each entry. It checks id and amount,
 * records rejects in the caller's error list and caps amounts at MaxAmount. Example:
 * "A:12;B;C:0;A:2e5" gives A = 10000 and reports "B", "C:0" and the second "A" entry. The
 * one-argument overload discards the error list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vampirizm.Core;

namespace Vampirizm.Feeding
{
    /// <summary>
    /// Parser/validator for the extra blood item table:
    /// comma/semicolon/line separated entries of the form
    /// Prefab_Drop_Item_Id:BloodAmount. Invalid entries are reported and
    /// ignored, and a later copy of a valid id replaces the earlier one.
    /// </summary>
    public static class BloodItemTable
    {
        public const float MaxAmount = 10000f;
        private static readonly char[] EntrySeparators = { ',', ';', '\n', '\r' };

        public static Dictionary<string, float> Parse(string raw)
        {
            return Parse(raw, new List<string>());
        }

        public static Dictionary<string, float> Parse(string raw, List<string> errors)
        {
            var table = new Dictionary<string, float>(StringComparer.Ordinal);
            // Null or empty input gives an empty table and no errors.
            if (string.IsNullOrEmpty(raw)) return table;
            foreach (var segment in raw.Split(EntrySeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = segment.Trim();
                if (entry.Length == 0) continue;
                int separator = entry.IndexOf(':');
                // Only the first colon splits, so "A:1:2" has amount "1:2" and is rejected. A
                // leading colon or no colon leaves the id empty, so the entry is invalid.
                string id = separator > 0 ? entry.Substring(0, separator).Trim() : "";
                string amount = separator > 0 ? entry.Substring(separator + 1).Trim() : "";
                float blood = 0f;
                bool valid = id.Length > 0 && id.IndexOf(' ') < 0
                    && float.TryParse(amount, NumberStyles.Float, CultureInfo.InvariantCulture, out blood)
                    && BloodRules.IsFinite(blood) && blood > 0f;
                if (!valid) { errors.Add(entry); continue; }
                // A repeated id is reported, yet still replaces the earlier value.
                if (table.ContainsKey(id)) errors.Add(entry);
                // Amounts above 10000 are clamped rather than rejected.
                table[id] = Math.Min(blood, MaxAmount);
            }
            return table;
        }
    }
}
