namespace SynoNia.Core.Talkie;

/// <summary>The modifier keys a global hotkey can carry.</summary>
[Flags]
public enum HotkeyModifiers { None = 0, Alt = 1, Control = 2, Shift = 4, Win = 8 }
