using System;

namespace Vampirizm.Conversion
{
    /// <summary>
    /// The engine-free part of the rite: it decides whether the circumstances allow it. Kept
    /// apart from VampireConversion so it can be tested without a running game.
    /// </summary>
    public static class RitualRules
    {
        /// <param name="environment">Name of the current Valheim environment (e.g. "Clear", "Wet").</param>
        /// <param name="blockedKeywords">Keywords that refuse the rite when the environment matches one.</param>
        /// <param name="requireOpenSky">Whether the player needs an unobstructed view of the sky.</param>
        public static RitualResult Check(
            bool canChange, bool isVampire, bool isNight,
            bool wetWeather, string environment, string[] blockedKeywords,
            bool requireOpenSky, bool openSky)
        {
            // The order of checks decides which refusal the player is told about, for example day
            // is reported before bad weather.
            if (!canChange) return RitualResult.Unavailable;
            if (isVampire) return RitualResult.AlreadyVampire;

            // A convergence is a night working
            if (!isNight) return RitualResult.NotNight;

            // Wet weather refuses the rite even when no keyword matches.
            if (wetWeather || IsBlocked(environment, blockedKeywords))
                return RitualResult.BadWeather;

            if (requireOpenSky && !openSky)
                return RitualResult.NoOpenSky;

            return RitualResult.Ok;
        }

        /// <summary>True when the environment name contains any of the configured keywords.</summary>
        public static bool IsBlocked(string environment, string[] blockedKeywords)
        {
            // An empty environment name or a missing keyword list never blocks.
            if (string.IsNullOrEmpty(environment) || blockedKeywords == null) return false;
            foreach (var keyword in blockedKeywords)
            {
                if (keyword == null) continue;
                var word = keyword.Trim();
                // Case-insensitive substring match. The keyword "wet" blocks "Wet" and any name
                // containing it. Blank entries are skipped.
                if (word.Length > 0 && environment.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>Splits a comma- or semicolon-separated config value into trimmed keywords.</summary>
        public static string[] SplitKeywords(string raw)
        {
            // Split does not trim. "Clear; Wet" yields "Clear" and " Wet", and IsBlocked trims
            // each entry.
            return string.IsNullOrEmpty(raw)
                ? new string[0]
                : raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
