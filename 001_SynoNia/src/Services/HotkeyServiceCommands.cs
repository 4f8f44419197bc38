/*
 * Two string constants name the toggle-mute and toggle-deafen commands.
 */
namespace SynoNia.Services;

public static class HotkeyServiceCommands
{
    public const string ToggleMute = "toggle-mute";
    public const string ToggleDeafen = "toggle-deafen";
}
