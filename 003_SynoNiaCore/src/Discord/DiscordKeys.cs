namespace SynoNia.Core.Discord;

/// <summary>The keystrokes sent into the Discord page.</summary>
public static partial class DiscordKeys
{
    // The modifier bits CDP expects.
    private const int Ctrl = 2, Shift = 8;

    /// <summary>
    /// Discord's own shortcut for a command the app's hotkeys send: Ctrl+Shift+M toggles mute,
    /// Ctrl+Shift+D toggles deafen. Null for any other command.
    /// </summary>
    public static CdpKey? ForCommand(string command) => command switch
    {
        "toggle-mute" => new("m", "KeyM", 77, Ctrl | Shift),
        "toggle-deafen" => new("d", "KeyD", 68, Ctrl | Shift),
        _ => null,
    };
}
