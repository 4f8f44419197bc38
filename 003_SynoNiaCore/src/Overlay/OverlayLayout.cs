namespace SynoNia.Core.Overlay;

/// <summary>One monitor as the overlay sees it: its number, handle, pixel bounds and work area, and its scale (1.5 at 150 %).</summary>
public sealed record OverlayMonitor(int Number, IntPtr Handle, bool Primary, PixelRect Bounds, PixelRect WorkArea, double Scale);

/// <summary>
/// Where the overlay sits on a monitor. The setting is an anchor (a corner, an edge's middle, or
/// the centre) and an offset in unscaled pixels: from the anchored edge inwards, or from the middle
/// (right and down positive) on an axis anchored in the middle. <see cref="Snap"/> is the inverse
/// of <see cref="Place"/>.
/// </summary>
public static class OverlayLayout
{
    /// <summary>The top-left pixel for a window of <paramref name="w"/> by <paramref name="h"/> pixels.</summary>
    public static (int X, int Y) Place(OverlayAnchor anchor, int offX, int offY, int w, int h, PixelRect bounds, double scale)
    {
        var (col, row) = Cell(anchor);
        return (Along(col, bounds.X, bounds.Width, w, (int)Math.Round(offX * scale)),
                Along(row, bounds.Y, bounds.Height, h, (int)Math.Round(offY * scale)));
    }

    /// <summary>
    /// The anchor and offsets for a window dropped at <paramref name="r"/>: the third of the
    /// monitor its middle is in picks the anchor on each axis.
    /// </summary>
    public static (OverlayAnchor Anchor, int OffsetX, int OffsetY) Snap(PixelRect r, PixelRect bounds, double scale)
    {
        var col = Third(r.X + r.Width / 2 - bounds.X, bounds.Width);
        var row = Third(r.Y + r.Height / 2 - bounds.Y, bounds.Height);
        var anchor = Grid[row * 3 + col];
        return (anchor,
                (int)Math.Round(Back(col, bounds.X, bounds.Width, r.X, r.Width) / scale),
                (int)Math.Round(Back(row, bounds.Y, bounds.Height, r.Y, r.Height) / scale));
    }

    // Row by row, three to a row; the enum's own order may change, so it is not relied on.
    private static readonly OverlayAnchor[] Grid =
    [
        OverlayAnchor.TopLeft, OverlayAnchor.TopCenter, OverlayAnchor.TopRight,
        OverlayAnchor.MiddleLeft, OverlayAnchor.Center, OverlayAnchor.MiddleRight,
        OverlayAnchor.BottomLeft, OverlayAnchor.BottomCenter, OverlayAnchor.BottomRight,
    ];

    private static (int Col, int Row) Cell(OverlayAnchor a) => (Array.IndexOf(Grid, a) % 3, Array.IndexOf(Grid, a) / 3);

    private static int Third(int at, int size) => Math.Clamp(at * 3 / Math.Max(1, size), 0, 2);

    // 0 start, 1 middle, 2 end.
    private static int Along(int part, int start, int size, int length, int offset) => part switch
    {
        0 => start + offset,
        1 => start + (size - length) / 2 + offset,
        _ => start + size - length - offset,
    };

    private static int Back(int part, int start, int size, int at, int length) => part switch
    {
        0 => at - start,
        1 => at - start - (size - length) / 2,
        _ => start + size - length - at,
    };
}
