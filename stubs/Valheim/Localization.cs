// Stand-in for the game's Localization (translates "$tokens" from per-language tables; "$1".. take arguments).
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class Localization
{
    private static Localization s_instance;
    private static readonly Regex Token = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)");
    private static readonly Regex Argument = new Regex(@"\$(\d+)");
    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public static Localization instance => s_instance ??= new Localization();

    public void SetLanguage(string language) => m_language = language;

    private Dictionary<string, string> Table(string language)
    {
        if (!m_languages.TryGetValue(language, out Dictionary<string, string> table))
            m_languages[language] = table = new Dictionary<string, string>();
        return table;
    }

    /// <summary>Adds translations to a language (the mod library's tables land here).</summary>
    public void AddWords(string language, IDictionary<string, string> words)
    {
        Dictionary<string, string> table = Table(language);
        foreach (KeyValuePair<string, string> word in words) table[word.Key] = word.Value;
    }

    /// <summary>Translates a token of the selected language, falling back to English; false when unknown.</summary>
    private bool TryTranslate(string key, out string value)
        => Table(m_language).TryGetValue(key, out value) || Table("English").TryGetValue(key, out value);

    /// <summary>Replaces every $token by its translation (unknown ones stay as they are).</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, match => TryTranslate(match.Groups[1].Value, out string value) ? value : match.Value);
    }

    /// <summary>Translates the text, then puts the (translated) words in for $1, $2 ...</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        return Argument.Replace(result, match =>
        {
            int index = int.Parse(match.Groups[1].Value) - 1;
            return index >= 0 && index < words.Length ? Localize(words[index]) : match.Value;
        });
    }
}
