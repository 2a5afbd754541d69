/*
 * Parses a list of prefab ids separated by commas, semicolons or newlines into a case-sensitive
 * set. Each entry is trimmed, and entries with spaces or colons, as well as repeats, are reported
 * to an error list.
 */
using System;
using System.Collections.Generic;

namespace Vampirizm.Core
{
    public static class PrefabIdList
    {
        private static readonly char[] Separators = { ',', ';', '\n', '\r' };

        public static HashSet<string> Parse(string raw)
            => Parse(raw, new List<string>());

        public static HashSet<string> Parse(string raw, List<string> errors)
        {
            var values = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(raw)) return values;
            foreach (string part in raw.Split(Separators, StringSplitOptions.RemoveEmptyEntries)) {
                string value = part.Trim();
                if (value.Length == 0) continue;
                // Short-circuiting means an entry with a space or colon is never added to the set;
                // a duplicate is reported once per repeat.
                if (value.IndexOf(' ') >= 0 || value.IndexOf(':') >= 0 || !values.Add(value))
                    errors.Add(value);
            }
            return values;
        }
    }
}
