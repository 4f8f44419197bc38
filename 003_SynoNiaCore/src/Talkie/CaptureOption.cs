namespace SynoNia.Core.Talkie;

/// <summary>
/// One thing the Talkie Go Live menu can capture: its id, what it is called, and its group
/// ("game", "screen", "window" or "studio").
/// </summary>
public sealed record CaptureOption(string Id, string Label, string Group);
