// Stand-in for the game's Localization: turns "$token" words into text. Only the members the plug-in
// uses, plus AddWord to give a token its text.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    // Gives a token (without the "$") its text.
    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    // Every known "$token" is replaced by its text; unknown ones stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
    }
}
