namespace SynoNia.Core.Hotkeys;

/// <summary>What a hotkey listener reports to its subscriber.</summary>
public enum HotkeyEventKind { Pressed, Released, LongHeld }
