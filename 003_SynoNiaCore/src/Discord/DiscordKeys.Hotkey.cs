using System.Text.Json;
using SynoNia.Core.Hotkeys;
using SynoNia.Core.Talkie;

namespace SynoNia.Core.Discord;

public static partial class DiscordKeys
{
    private const int Alt = 1, Meta = 4;

    /// <summary>The app's own shortcut as the same keystroke in the page, for Discord's push to talk set to that key.</summary>
    public static CdpKey ForHotkey(ShortcutKey hotkey) => new(hotkey.Dom.Key, hotkey.Dom.Code, hotkey.Vk,
        (hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt) ? Alt : 0) | (hotkey.Modifiers.HasFlag(HotkeyModifiers.Control) ? Ctrl : 0)
        | (hotkey.Modifiers.HasFlag(HotkeyModifiers.Win) ? Meta : 0) | (hotkey.Modifiers.HasFlag(HotkeyModifiers.Shift) ? Shift : 0));

    /// <summary>The parameters of one Input.dispatchKeyEvent: <paramref name="type"/> is "rawKeyDown" or "keyUp".</summary>
    public static string Event(string type, CdpKey key) => JsonSerializer.Serialize(new
    {
        type,
        modifiers = key.Modifiers,
        key = key.Key,
        code = key.Code,
        windowsVirtualKeyCode = key.KeyCode,
        nativeVirtualKeyCode = key.KeyCode,
    });
}
