namespace SynoNia.Core.Discord;

/// <summary>
/// The parts of Discord's web app that are hidden: one CSS selector per line, each only ever
/// hidden.
/// </summary>
public static class DiscordHideList
{
    /// <summary>
    /// The selectors in the text. Blank lines and <c>#</c> comments are dropped, and so is any
    /// line holding a brace: a brace could close the rule and add CSS of its own, and a
    /// downloaded list may only hide things.
    /// </summary>
    public static IReadOnlyList<string> Parse(string text) =>
        text.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#') && !line.Contains('{') && !line.Contains('}'))
            .ToList();

    /// <summary>One <c>display:none</c> rule per selector, so a selector the browser rejects loses only its own rule.</summary>
    public static string ToCss(IReadOnlyList<string> selectors) =>
        string.Join("\n", selectors.Select(s => s + " { display: none !important; }"));
}
