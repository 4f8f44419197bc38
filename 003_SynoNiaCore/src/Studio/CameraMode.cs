namespace SynoNia.Core.Studio;

/// <summary>
/// One advertised capture mode: frame size, frame rate and pixel format.
/// </summary>
public sealed record CameraMode(int Width, int Height, int Fps, string Format);
