namespace SynoNia.Core.Appearance;

/// <summary>One colour scheme. Every colour is a #RRGGBB string so themes round-trip to JSON cleanly.</summary>
public sealed record AppTheme(
    string Id,
    string Name,
    string Accent,        // the main button colour
    string AccentHover,   // the same colour, a shade lighter
    string Accent2,       // the second colour of the active tab's border (the blue in the cool scheme)
    string Bg,            // window background
    string Panel,         // panels, lists, title bar
    string Raised,        // cards, boxes, dialogs
    string Border,        // every hairline
    string Glow)          // the soft halo behind the active tab, with its own alpha
{
    /// <summary>Accent pulled toward the background, for the small warning marks.</summary>
    public string AccentDeep => AppThemes.Mix(Accent, Bg, 0.22);

    /// <summary>An edge one step off the background, for a warning box that wants to be seen.</summary>
    public string AccentEdge => AppThemes.Mix(Accent, Bg, 0.42);

    /// <summary>The accent washed towards white: a bundle tag, the sidebar item it belongs to.</summary>
    public string AccentLight => AppThemes.Mix(Accent, "#FFFFFF", 0.72);
}
