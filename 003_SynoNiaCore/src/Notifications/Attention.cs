namespace SynoNia.Core.Notifications;

/// <summary>Which ways to notice suit this moment.</summary>
[Flags]
public enum NoticeWays
{
    /// <summary>
    /// Decide returns None when no way suits the moment, so callers must accept showing nothing at
    /// all.
    /// </summary>
    None = 0,
    /// <summary>The quiet ever-present showing in the sidebar.</summary>
    Card = 1,
    /// <summary>A small window on the screen that clears itself after a few seconds.</summary>
    Popup = 2,
    /// <summary>A sound, played once by the caller.</summary>
    Sound = 4,
    /// <summary>MELVITRA HQ's taskbar button flashes.</summary>
    Flash = 8,
}

/// <summary>
/// What MELVITRA HQ on the screen can be seen doing, decided once in Core.
/// </summary>
public readonly record struct AttentionView(
    bool WindowShown,
    bool WindowActive,
    // Whether this notice is what is being looked at (a room chat, the Discord tab).
    bool LookingAtSource,
    // Whether a game is running; without popups over games, no popup is shown then.
    bool GameRunning = false);

/// <summary>
/// The decision in full: while the window is shown and active, the sidebar
/// card is shown unless what this notice is about is in view; then nothing
/// is shown, bar the card for a Discord room notice. Otherwise a popup is
/// shown when popups are on (and, without popups over games, no game is
/// running), and the taskbar button flashes while the window is shown.
/// Each source still keeps its own switch on top of this.
/// </summary>
public static class Attention
{
    /// <summary>Quiet mode: only the taskbar flash, and only while the window is shown but not active.</summary>
    public static NoticeWays Decide(Notice notice, AttentionView view, bool popupsOn,
        bool quiet = false, bool overGames = true) => quiet
        ? (!view.WindowShown || view.WindowActive ? NoticeWays.None : NoticeWays.Flash)
        : view.WindowShown && view.WindowActive
            ? (view.LookingAtSource
                ? (notice.Source == NoticeSource.Discord && notice.Kind == NoticeKind.Mention
                    ? NoticeWays.Card
                    : NoticeWays.None)
                : NoticeWays.Card)
            : ((popupsOn && (overGames || !view.GameRunning) ? NoticeWays.Popup : NoticeWays.None)
                | (view.WindowShown ? NoticeWays.Flash : NoticeWays.None));
}
