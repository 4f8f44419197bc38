namespace SynoNia.Core.Discord;

/// <summary>
/// The parts of Discord's web app that are hidden: one CSS selector per line, "#" lines are
/// comments. A selector can only ever hide something.
/// </summary>
public static class DiscordHideList
{
    /// <summary>
    /// The selectors in the text. A line holding a brace or a semicolon is not a bare selector and
    /// could carry other CSS, so it is left out.
    /// </summary>
    public static IReadOnlyList<string> Parse(string text) =>
        text.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#') && l.IndexOfAny(['{', '}', ';']) < 0)
            .ToList();

    /// <summary>
    /// One rule per selector, so a selector the page's engine does not understand drops only its
    /// own rule and not the whole list.
    /// </summary>
    public static string ToCss(IReadOnlyList<string> rules) =>
        string.Join("\n", rules.Select(r => r + " { display: none !important; }"));
}
