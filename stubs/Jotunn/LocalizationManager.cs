// Stand-in for Jotunn's LocalizationManager (custom translations fed to the game's Localization).
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        /// <summary>The plug-in's localization (one shared here).</summary>
        public CustomLocalization GetLocalization() => _localization;

        /// <summary>The game's tables get the words of every language; the game picks the selected one (English as fallback).</summary>
        internal void Apply(string language, IDictionary<string, string> words) => Localization.instance.AddWords(language, words);

        internal void ApplyAll()
        {
            foreach (KeyValuePair<string, Dictionary<string, string>> language in _localization.Translations)
                Apply(language.Key, language.Value);
        }
    }
}
