using SynoNia.Core.Overlay;

namespace SynoNia.Core.Appearance;

/// <summary>Pure recipe for the shell's backdrop (host owns the screen capture).</summary>
public static class PopupBackdrop
{
    /// <summary>Desktop crop (DIP) to rendered-backdrop pixels (null when the crop is too small).</summary>
    public static PixelRect? Crop(double x, double y, double w, double h, double scale, int width, int height)
    {
        // Edges are clamped to the backdrop bitmap, so a crop that runs off screen is trimmed
        // rather than rejected.
        int left = Math.Max(0, (int)Math.Round(x * scale));
        int top = Math.Max(0, (int)Math.Round(y * scale));
        int right = Math.Min(width, (int)Math.Round((x + w) * scale));
        int bottom = Math.Min(height, (int)Math.Round((y + h) * scale));
        // Anything under 8 pixels on either side, including a crop fully off the bitmap, gives
        // null.
        return right - left >= 8 && bottom - top >= 8 ? new PixelRect(left, top, right - left, bottom - top) : null;
    }
}
