namespace SynoNia.Core.Discord;

/// <summary>
/// One key as the DevTools protocol's Input.dispatchKeyEvent takes it: the DOM key and code, the
/// Windows key code, and the modifier bits (Alt 1, Ctrl 2, Meta 4, Shift 8).
/// </summary>
public sealed record CdpKey(string Key, string Code, int KeyCode, int Modifiers);
