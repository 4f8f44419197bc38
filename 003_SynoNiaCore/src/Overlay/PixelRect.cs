namespace SynoNia.Core.Overlay;

/// <summary>A rectangle in whole screen pixels.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height);
