/*
 * Turns a chosen colour scheme into one CSS rule that overrides the page's background and accent
 * custom properties. Css looks the id up in All and copies each of a skin's five colours onto
 * several properties at once; the empty-id entry stands for the page's own colours.
 */
namespace SynoNia.Core.Discord;

/// <summary>
/// A colour scheme for the Discord window, given as plain CSS custom properties the page
/// understands.
/// </summary>
public sealed record DiscordSkin(string Id, string Name, string Rail, string Side, string Chat, string Float, string Accent);

public static class DiscordSkins
{
    // Every property is set with !important, so a theme class the page applies after ours
    // does not replace it. An empty or unknown id gives no CSS at all.
    public static string Css(string id)
    {
        // The id.Length > 0 test stops the first entry, whose id is empty, from matching, so
        // "Discord's own look" gives no CSS instead of a rule full of blank values.
        var s = All.FirstOrDefault(t => t.Id == id && id.Length > 0);

        if (s is null)
        {
            return "";
        }

        // Each colour feeds a group of related properties, and Chat is used again for the home
        // background, so one skin value recolours several surfaces.
        var vars = new (string Var, string Value)[]
        {
            ("--background-tertiary", s.Rail),
            ("--background-base-lowest", s.Rail),
            ("--app-frame-background", s.Rail),

            ("--background-secondary", s.Side),
            ("--background-secondary-alt", s.Side),
            ("--background-base-lower", s.Side),

            ("--background-primary", s.Chat),
            ("--background-base-low", s.Chat),
            ("--chat-background-default", s.Chat),
            ("--background-surface-high", s.Chat),

            ("--background-floating", s.Float),
            ("--modal-background", s.Float),
            ("--background-surface-higher", s.Float),
            ("--background-surface-highest", s.Float),
            ("--channeltextarea-background", s.Float),
            ("--input-background-default", s.Float),

            ("--home-background", s.Chat),

            ("--brand-500", s.Accent),
            ("--brand-experiment", s.Accent),
            ("--button-filled-brand-background", s.Accent),
            ("--control-brand-foreground", s.Accent),
        };

        // :root and each dark theme class are all listed, so the values apply whichever of those
        // classes the page carries; melvitra, for example, starts with
        // "--background-tertiary:#0B0E16!important;".
        return ":root,html.theme-dark,html.theme-darker,html.theme-midnight,.theme-dark,.theme-darker,.theme-midnight{" +
            string.Concat(vars.Select(v => $"{v.Var}:{v.Value}!important;")) + "}";
    }

    /// <summary>
    /// Css takes the first entry whose id matches, so a later entry that reused an id would never
    /// be picked.
    /// </summary>
    public static readonly IReadOnlyList<DiscordSkin> All =
    [
        new("", "Discord's own look", "", "", "", "", ""),

        new("melvitra", "MELVITRA night (navy and purple)", "#0B0E16", "#0F1422", "#141A2B", "#1A2032", "#8B5CF6"),
        new("midnight", "Midnight purple", "#0C0714", "#120B1E", "#19102A", "#221736", "#A855F7"),
        new("carbon", "Carbon (almost black)", "#0B0B0C", "#111113", "#17181A", "#1F2023", "#5865F2"),
        new("ocean", "Deep ocean", "#051015", "#08171E", "#0C2029", "#122B36", "#22D3EE"),
        new("ember", "Ember (dark with orange)", "#100A08", "#170F0C", "#1F1511", "#2A1C16", "#F97316"),
    ];
}
