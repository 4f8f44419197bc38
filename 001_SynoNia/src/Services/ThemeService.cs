using System.Windows;
using System.Windows.Media;
using SynoNia.Core.Appearance;

namespace SynoNia.Services;

/// <summary>
/// The colour scheme in use: kept as brushes in the application's resources (MelvitraAccent,
/// and the window background under ApplicationBackgroundBrush), and told to whoever draws with
/// it when it changes.
/// </summary>
public static class ThemeService
{
    /// <summary>The scheme last applied; the default until then.</summary>
    public static AppTheme Current { get; private set; } = AppThemes.ById(AppThemes.DefaultId);

    /// <summary>The accent as a frozen brush.</summary>
    public static Brush AccentBrush { get; private set; } = Frozen(Current.Accent);

    public static event Action? Changed;

    /// <summary>Applies a scheme by its id; an unknown id gives the default scheme.</summary>
    public static void Apply(string themeId)
    {
        Current = AppThemes.ById(themeId);
        AccentBrush = Frozen(Current.Accent);
        if (Application.Current is { } app)
        {
            app.Resources["MelvitraAccent"] = AccentBrush;
            app.Resources["ApplicationBackgroundBrush"] = Frozen(Current.Bg);
        }
        Changed?.Invoke();
    }

    private static Brush Frozen(string hex)
    {
        var (r, g, b) = AppThemes.Rgb(hex);
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
