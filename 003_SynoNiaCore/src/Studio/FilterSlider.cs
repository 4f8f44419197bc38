namespace SynoNia.Core.Studio;

/// <summary>One numeric control on a filter card. <see cref="Default"/> is what a missing value
/// falls back to, <see cref="Format"/> a .NET format string ("0" rounds to whole numbers).</summary>
/// <param name="Key">the key the value is stored under on <see cref="LayerFilter.Values"/>.</param>
/// <param name="Label">card label.</param>
/// <param name="Min">minimum.</param>
/// <param name="Max">maximum.</param>
/// <param name="Default">default value.</param>
/// <param name="Format">A .NET numeric format string.</param>
public sealed record FilterSlider(string Key, string Label, double Min, double Max, double Default, string Format = "0");

/// <summary>One picker row.</summary>
/// <param name="Key">Stable key.</param>
/// <param name="Label">Display label.</param>
public sealed record FilterChoice(string Key, string Label);
