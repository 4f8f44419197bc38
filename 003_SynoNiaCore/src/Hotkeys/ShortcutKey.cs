using SynoNia.Core.Talkie;

namespace SynoNia.Core.Hotkeys;

/// <summary>
/// One shortcut: the modifiers and the key (a Windows virtual-key code). Its text form, as
/// <see cref="ToString"/> gives it, is what the settings store, and <see cref="Parse"/> reads
/// that form back (and the form <see cref="Display"/> shows).
/// </summary>
public sealed record ShortcutKey(HotkeyModifiers Modifiers, int Vk)
{
    /// <summary>One key the shortcuts know: its stored name, the name shown, and its DOM key and code.</summary>
    private sealed record KeyName(string Name, string Shown, string DomKey, string DomCode);

    private static readonly Dictionary<int, KeyName> Keys = BuildKeys();

    private static readonly (HotkeyModifiers Flag, string Name)[] ModifierNames =
    [
        (HotkeyModifiers.Control, "Ctrl"), (HotkeyModifiers.Alt, "Alt"),
        (HotkeyModifiers.Shift, "Shift"), (HotkeyModifiers.Win, "Win"),
    ];

    private static Dictionary<int, KeyName> BuildKeys()
    {
        var k = new Dictionary<int, KeyName>();
        for (var c = 'A'; c <= 'Z'; c++) k[c] = new($"{c}", $"{c}", char.ToLowerInvariant(c).ToString(), $"Key{c}");
        for (var d = 0; d <= 9; d++)
        {
            k[0x30 + d] = new($"{d}", $"{d}", $"{d}", $"Digit{d}");
            k[0x60 + d] = new($"Num{d}", $"Num {d}", $"{d}", $"Numpad{d}");
        }
        for (var f = 1; f <= 24; f++) k[0x6F + f] = new($"F{f}", $"F{f}", $"F{f}", $"F{f}");
        // The middle and the two side buttons; the left and right buttons are never a shortcut.
        for (var m = 3; m <= 5; m++) k[m + 1] = new($"Mouse{m}", $"Mouse {m}", "", "");
        foreach (var (vk, name, shown, key, code) in new (int, string, string, string, string)[]
        {
            (0x08, "Backspace", "Backspace", "Backspace", "Backspace"), (0x09, "Tab", "Tab", "Tab", "Tab"),
            (0x0D, "Enter", "Enter", "Enter", "Enter"), (0x13, "Pause", "Pause", "Pause", "Pause"),
            (0x14, "CapsLock", "Caps Lock", "CapsLock", "CapsLock"), (0x1B, "Escape", "Esc", "Escape", "Escape"),
            (0x20, "Space", "Space", " ", "Space"), (0x21, "PageUp", "Page Up", "PageUp", "PageUp"),
            (0x22, "PageDown", "Page Down", "PageDown", "PageDown"), (0x23, "End", "End", "End", "End"),
            (0x24, "Home", "Home", "Home", "Home"), (0x25, "Left", "Left", "ArrowLeft", "ArrowLeft"),
            (0x26, "Up", "Up", "ArrowUp", "ArrowUp"), (0x27, "Right", "Right", "ArrowRight", "ArrowRight"),
            (0x28, "Down", "Down", "ArrowDown", "ArrowDown"), (0x2C, "PrintScreen", "Print Screen", "PrintScreen", "PrintScreen"),
            (0x2D, "Insert", "Insert", "Insert", "Insert"), (0x2E, "Delete", "Delete", "Delete", "Delete"),
            (0x6A, "NumMultiply", "Num *", "*", "NumpadMultiply"), (0x6B, "NumPlus", "Num Plus", "+", "NumpadAdd"),
            (0x6D, "NumMinus", "Num -", "-", "NumpadSubtract"), (0x6E, "NumDecimal", "Num .", ".", "NumpadDecimal"),
            (0x6F, "NumDivide", "Num /", "/", "NumpadDivide"), (0x90, "NumLock", "Num Lock", "NumLock", "NumLock"),
            (0x91, "ScrollLock", "Scroll Lock", "ScrollLock", "ScrollLock"), (0xBA, "Semicolon", ";", ";", "Semicolon"),
            (0xBB, "Equal", "=", "=", "Equal"), (0xBC, "Comma", ",", ",", "Comma"), (0xBD, "Minus", "-", "-", "Minus"),
            (0xBE, "Period", ".", ".", "Period"), (0xBF, "Slash", "/", "/", "Slash"), (0xC0, "Backquote", "`", "`", "Backquote"),
            (0xDB, "BracketLeft", "[", "[", "BracketLeft"), (0xDC, "Backslash", "\\", "\\", "Backslash"),
            (0xDD, "BracketRight", "]", "]", "BracketRight"), (0xDE, "Quote", "'", "'", "Quote"),
        })
        {
            k[vk] = new(name, shown, key, code);
        }
        return k;
    }

    /// <summary>Mouse 3, 4 or 5.</summary>
    public bool IsMouse => Vk is >= 0x04 and <= 0x06;

    /// <summary>Keys nothing types with, so a tap may use them without Ctrl or Alt: the side mouse buttons and F13-F24.</summary>
    private bool StandsAlone => IsMouse || Vk is >= 0x7C and <= 0x87;

    /// <summary>The shortcut as the settings page shows it, like "Ctrl + Alt + K".</summary>
    public string Display => string.Join(" + ", Parts(shown: true));

    /// <summary>The key as a web page names it (KeyboardEvent.key and .code); empty for a mouse button.</summary>
    internal (string Key, string Code) Dom => (Keys[Vk].DomKey, Keys[Vk].DomCode);

    /// <summary>The virtual-key codes to poll for this shortcut: its key and its modifiers (either Win key).</summary>
    internal IEnumerable<int> Polled() =>
        new[] { (HotkeyModifiers.Control, 0x11), (HotkeyModifiers.Alt, 0x12), (HotkeyModifiers.Shift, 0x10),
                (HotkeyModifiers.Win, 0x5B), (HotkeyModifiers.Win, 0x5C) }
            .Where(m => Modifiers.HasFlag(m.Item1)).Select(m => m.Item2).Append(Vk);

    /// <summary>Whether the key and every modifier it needs are down; more modifiers down do not stop it.</summary>
    internal bool IsDown(Func<int, bool> isDown) =>
        isDown(Vk)
        && (!Modifiers.HasFlag(HotkeyModifiers.Control) || isDown(0x11))
        && (!Modifiers.HasFlag(HotkeyModifiers.Alt) || isDown(0x12))
        && (!Modifiers.HasFlag(HotkeyModifiers.Shift) || isDown(0x10))
        && (!Modifiers.HasFlag(HotkeyModifiers.Win) || isDown(0x5B) || isDown(0x5C));

    /// <summary>The stored form, like "Ctrl+Alt+K".</summary>
    public override string ToString() => string.Join("+", Parts(shown: false));

    private IEnumerable<string> Parts(bool shown) =>
        ModifierNames.Where(m => Modifiers.HasFlag(m.Flag)).Select(m => m.Name)
            .Append(shown ? Keys[Vk].Shown : Keys[Vk].Name);

    /// <summary>
    /// The shortcut a recorded key press makes, or null when that key cannot be one: a key not
    /// known here (a modifier alone, the left or right mouse button), or, for a press
    /// (<paramref name="hold"/> false), a key that types without Ctrl or Alt and so would go off
    /// while typing. A hold may be any known key alone.
    /// </summary>
    public static ShortcutKey? FromInput(HotkeyModifiers mods, int vk, bool hold)
    {
        if (!Keys.ContainsKey(vk)) return null;
        var key = new ShortcutKey(mods, vk);
        return hold || key.StandsAlone || (mods & (HotkeyModifiers.Control | HotkeyModifiers.Alt)) != 0 ? key : null;
    }

    /// <summary>
    /// Reads a stored (or shown) shortcut: modifiers and then the key, joined by "+", in any case.
    /// Null for empty text, an unknown name, or a key <see cref="FromInput"/> would refuse.
    /// </summary>
    public static ShortcutKey? Parse(string? text, bool hold)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Split('+').Select(p => p.Replace(" ", "")).ToArray();
        var mods = HotkeyModifiers.None;
        foreach (var part in parts[..^1])
        {
            var flag = part.ToLowerInvariant() switch
            {
                "ctrl" or "control" => HotkeyModifiers.Control,
                "alt" => HotkeyModifiers.Alt,
                "shift" => HotkeyModifiers.Shift,
                "win" => HotkeyModifiers.Win,
                _ => (HotkeyModifiers?)null,
            };
            if (flag is null) return null;
            mods |= flag.Value;
        }
        var last = parts[^1];
        var vk = Keys.FirstOrDefault(k => last.Equals(k.Value.Name, StringComparison.OrdinalIgnoreCase)
            || last.Equals(k.Value.Shown.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)).Key;
        return vk == 0 ? null : FromInput(mods, vk, hold);
    }
}
