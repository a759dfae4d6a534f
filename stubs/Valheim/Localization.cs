// Stand-in for Valheim's Localization: turns the game's $tokens into English.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    static Localization s_instance;

    readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["item_trophy_deer"] = "Deer trophy", ["item_trophy_boar"] = "Boar trophy", ["item_trophy_neck"] = "Neck trophy",
        ["item_wood"] = "Wood", ["item_stone"] = "Stone", ["item_club"] = "Club",
    };

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    // An unknown token shows as its name, so a missing word is still readable.
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Groups[1].Value);
}
