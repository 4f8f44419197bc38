namespace SynoNia.Core.Startup;

/// <summary>
/// The size of the window the first time the product starts: an 85% by 88% share of the
/// work area Windows gives it, no smaller than <see cref="MinWidth"/> by <see cref="MinHeight"/>
/// unless the work area itself is, and never larger than the work area.
/// </summary>
public static class WindowSizing
{
    public const double MinWidth = 1280;
    public const double MinHeight = 800;

    public static (double Width, double Height) FirstStart(double workWidth, double workHeight)
    {
        // The minimum is first capped by the work area, so a small screen still gets a window that
        // fits. Example: a 1920-wide area gives 1632; a 1366-wide one gives 1280, not 1161; a
        // 1024-wide one gives 1024.
        var width = Math.Min(workWidth,
            Math.Max(Math.Min(MinWidth, workWidth), Math.Round(workWidth * 0.85)));
        var height = Math.Min(workHeight,
            Math.Max(Math.Min(MinHeight, workHeight), Math.Round(workHeight * 0.88)));
        return (width, height);
    }
}
