namespace SynoNia.Core.Studio;

/// <summary>A rectangle in WINDOW-SPACE pixels (canvas surface coordinates), origin at the
/// canvas's top-left.</summary>
public readonly record struct LayoutRect(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;
    /// <summary>
    /// Both edges count as inside, so a point on Right or Bottom hits.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;
}
