namespace SynoNia.Core.Discord;

/// <summary>
/// One Discord thing you can do with the app's own keyboard shortcut.
/// </summary>
public sealed record DiscordAction(string Id, string Label, CdpKey? Key, bool OpensDiscord = false);

/// <summary>
/// Each action's key is sent as one keystroke with the modifier bits combined by OR, so Ctrl|Alt is
/// 2|1 = 3. An action with a null key sends nothing.
/// </summary>
public static class DiscordActions
{
    // The modifier bits CDP expects.
    private const int Alt = 1, Ctrl = 2, Shift = 8;

    /// <summary>
    /// Key code 40 is the DOM keyCode for ArrowDown and 38 for ArrowUp; the mods argument is any
    /// mix of the Alt, Ctrl and Shift bits above.
    /// </summary>
    private static CdpKey Down(int mods) => new("ArrowDown", "ArrowDown", 40, mods);
    /// <summary>
    /// The same as Down but for ArrowUp, so each next/previous pair differs only in direction.
    /// </summary>
    private static CdpKey Up(int mods) => new("ArrowUp", "ArrowUp", 38, mods);

    /// <summary>The list the window shows. One Discord keyboard shortcut each; opening
    /// Discord has no key.</summary>
    public static readonly IReadOnlyList<DiscordAction> All =
    [
        new("mute", "Mute / unmute microphone", DiscordKeys.ForCommand("toggle-mute")),
        new("deafen", "Deafen / undeafen", DiscordKeys.ForCommand("toggle-deafen")),
        new("open", "Open DISCORD", null, OpensDiscord: true),

        // Discord's own shortcuts: Ctrl+Enter answers a call, Escape declines one.
        new("answer", "Answer an incoming call", new("Enter", "Enter", 13, Ctrl)),
        new("decline", "Decline an incoming call", new("Escape", "Escape", 27, 0)),

        // The stock Discord shortcuts, so the controller can move between channels and
        // servers instead of being stuck in the one you opened.
        new("next-channel", "Next channel", Down(Alt)),
        new("prev-channel", "Previous channel", Up(Alt)),
        new("next-unread", "Next unread channel", Down(Alt | Shift)),
        new("prev-unread", "Previous unread channel", Up(Alt | Shift)),
        new("next-server", "Next server", Down(Ctrl | Alt)),
        new("prev-server", "Previous server", Up(Ctrl | Alt)),
        new("switcher", "Quick switcher (find a channel or person)", new("k", "KeyK", 75, Ctrl)),
        new("mark-server-read", "Mark the server read", new("Escape", "Escape", 27, Shift)),
        new("inbox", "Inbox (your mentions)", new("i", "KeyI", 73, Ctrl)),
    ];

    /// <summary>The action behind an id, or null.</summary>
    public static DiscordAction? Find(string id) => All.FirstOrDefault(a => a.Id == id);

    /// <summary>True for mute and deafen.</summary>
    public static bool IsVoice(string id) => id is "mute" or "deafen";
}
