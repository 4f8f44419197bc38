namespace SynoNia.Core.Overlay;

/// <summary>
/// One reading as the overlay draws it: its name, its short name beside the value, the value, its
/// colour, and how full its bar is (null when it has no bar or no reading).
/// </summary>
public sealed record OverlayCell(OverlayItem Item, string Label, string Short, string Value, Level Level, double? Fraction);
