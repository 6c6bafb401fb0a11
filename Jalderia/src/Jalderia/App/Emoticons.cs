using System.Text.RegularExpressions;

namespace Jalderia.App;

/// <summary>
/// Converts classic ASCII emoticons (`:)`, `<3`, `:D`, `:'(`, `^_^`) into emoji in
/// plain-text renders. Named <c>:shortcode:</c> forms are converted as well.
/// </summary>
public static class Emoticons
{
    // Longer patterns are matched ahead of their shorter prefixes (e.g. ":'(" before
    // ":(", ":-P" before ":P") through the descending-length sort in EmoticonRegex,
    // so ":'(" renders as 😢 rather than leaving an unmatched ":'". Equivalent
    // aliases (":-)" / ":)", ":-D" / ":D", ...) all map to the same single emoji.
    private static readonly Dictionary<string, string> Tokens = new(StringComparer.Ordinal)
    {
        ["</3"] = "💔",                       // 💔
        ["<3"] = "❤️",                      // ❤️
        [":'-("] = "😢",                      // 😢
        [":'("] = "😢",                       // :'(
        [":-)"] = "🙂",                       // :-)
        [":-D"] = "😄",                       // :-D
        [":-P"] = "😛",                       // :-P
        [":-p"] = "😛",                       // :-p
        [":-("] = "🙁",                       // :-(
        [":-O"] = "😮",                       // :-O
        [":-o"] = "😮",                       // :-o
        [":-|"] = "😐",                       // :-|
        [":-/"] = "😕",                       // :-/
        [";-P"] = "😜",                       // ;-P
        [";-)"] = "😉",                       // ;-)
        [";P"] = "😜",                        // ;P
        [";p"] = "😜",                        // ;p
        [";p"] = "😜",                        // ;p
        [":D"] = "😄",                        // :D
        [":P"] = "😛",                        // :P
        [":p"] = "😛",                        // :p
        [":O"] = "😮",                        // :O
        [":o"] = "😮",                        // :o
        [":)"] = "🙂",                        // :)
        [";)"] = "😉",                        // ;)
        [":("] = "🙁",                        // :(
        [":|"] = "😐",                        // :|
        [":/"] = "😕",                        // :/
        [":3"] = "😺",                        // :3
        ["xD"] = "😆",                        // xD
        ["XD"] = "😆",                        // XD
        ["^_^"] = "😊",                       // ^_^
        ["O:)"] = "😇",                       // O:)
        [">:)"] = "😈",                       // >:)
    };

    // Named shortcodes, :name: form. Several map to the same emoji (:heart: and
    // :hearts: are both ❤️; :thumbsup:/:+1: both 👍).
    private static readonly Dictionary<string, string> Shortcodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["smile"] = "🙂",
        ["smiley"] = "🙂",
        ["grin"] = "😁",
        ["joy"] = "😂",
        ["rofl"] = "🤣",
        ["wink"] = "😉",
        ["heart"] = "❤️",
        ["hearts"] = "❤️",
        ["broken_heart"] = "💔",
        ["fire"] = "🔥",
        ["thumbsup"] = "👍",
        ["+1"] = "👍",
        ["thumbsdown"] = "👎",
        ["-1"] = "👎",
        ["clap"] = "👏",
        ["wave"] = "👋",
        ["tada"] = "🎉",
        ["rocket"] = "🚀",
        ["eyes"] = "👀",
        ["thinking"] = "🤔",
        ["cry"] = "😢",
        ["sob"] = "😭",
        ["angry"] = "😠",
        ["heart_eyes"] = "😍",
        ["100"] = "💯",
        ["check"] = "✅",
        ["x"] = "❌",
        ["warning"] = "⚠️",
        ["coffee"] = "☕",
        ["beer"] = "🍻",
        ["pizza"] = "🍕",
        ["cat"] = "🐱",
        ["dog"] = "🐶",
        ["party"] = "🥳",
    };

    private static readonly Regex EmoticonRegex = new(
        @"(?:^|(?<=\s))(" + string.Join("|", Tokens.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape)) + @")(?=$|\s|[,.!?;:])",
        RegexOptions.Compiled);

    // :name: shortcodes run to end of name, no leading-boundary lookbehind.
    private static readonly Regex ShortcodeRegex = new(@":([a-zA-Z0-9_+\-]+):", RegexOptions.Compiled);

    /// <summary>
    /// Emoticons are replaced before shortcodes; an unknown :name: or a token missing from Tokens
    /// is left unchanged. Null or empty input is returned as is.
    /// </summary>
    public static string Replace(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        // Emoticons only match as whole whitespace-delimited tokens, so they don't
        // fire inside a URL scheme such as "http://".
        text = EmoticonRegex.Replace(text, m =>
            Tokens.TryGetValue(m.Groups[1].Value, out var emoji) ? emoji : m.Value);

        // The name is looked up case-insensitively, so ":FIRE:" becomes 🔥; ":notaname:" stays
        // literal.
        text = ShortcodeRegex.Replace(text, m =>
            Shortcodes.TryGetValue(m.Groups[1].Value, out var emoji) ? emoji : m.Value);

        return text;
    }
}
