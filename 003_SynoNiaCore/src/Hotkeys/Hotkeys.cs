namespace SynoNia.Core.Hotkeys;

/// <summary>
/// What a hotkey means: a press, a hold, or a long hold.
/// </summary>
public enum HotkeyKind { Press, Hold, LongHold }

/// <summary>What a hotkey listener reports to its subscriber.</summary>
public enum HotkeyEventKind { Pressed, Released, LongHeld }
