using System.Windows;
using System.Windows.Media;
using SynoNia.Core.Notifications;

namespace SynoNia.Views;

/// <summary>One card in the notice area — a GitHub item or a Discord message.
/// Clicking it opens the thread and clears the card.</summary>
public sealed record NoticeItem(NoticeSource Source, string Header, string Body, Action Open,
    bool Mention = false)
{
    // Constant brushes shared by every plain card, frozen so sharing them costs nothing.
    private static readonly Brush PlainEdge = Frozen(Color.FromArgb(51, 255, 255, 255));
    /// <summary>
    /// Same base RGB as Tint's 20,26,43, so a mention's face differs from a plain one only by its
    /// accent share.
    /// </summary>
    private static readonly Brush PlainBack = Frozen(Color.FromArgb(242, 20, 26, 43));

    /// <summary>The card's own color: Discord's brand color for Discord items, the theme's
    /// accent otherwise.</summary>
    public Brush Accent { get; } = Source == NoticeSource.Discord
        ? new SolidColorBrush(Color.FromRgb(88, 101, 242))
        : Services.ThemeService.AccentBrush;

    /// <summary>A mention's edge is its accent.</summary>
    public Brush Edge => Mention ? Accent : PlainEdge;

    /// <summary>Mentions read louder — a heavier edge ring and a card face tinted with their
    /// own source's accent at low weight.</summary>
    public Thickness EdgeThickness => new(Mention ? 2 : 1);

    /// <summary>
    /// Builds a new frozen brush on every read. An accent that isn't a SolidColorBrush gets the
    /// plain face. Discord's 88,101,242 tints to 34,42,86, since the byte casts truncate.
    /// </summary>
    public Brush Back => Mention && Accent is SolidColorBrush a ? Frozen(Tint(a.Color)) : PlainBack;

    // 22% of the accent over the card's own base color, so only the accent varies by source.
    private static Color Tint(Color c) => Color.FromArgb(
        0xF4, // 244
        (byte)(20 + (c.R - 20) * 0.22),
        (byte)(26 + (c.G - 26) * 0.22),
        (byte)(43 + (c.B - 43) * 0.22));

    /// <summary>
    /// A frozen brush can't change and can be read from any thread, so one instance can back many
    /// cards.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
