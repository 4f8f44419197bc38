using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SynoNia.Core.Games;
using SynoNia.Win32;

namespace SynoNia.Services;

/// <summary>
/// Pictures and colours for the game tiles: a game's own art (else its exe's icon), and the
/// theme's named brushes.
/// </summary>
public static class ArtLoader
{
    /// <summary>
    /// The art file, read fully and frozen so the file is not held open; with no art, or art that
    /// cannot be read, the exe's icon; null when there is neither.
    /// </summary>
    public static ImageSource? Load(GameEntry entry)
    {
        if (entry.ArtPath is { } path && File.Exists(path))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = new Uri(path);
                // Tiles are small: decoding at 600 wide keeps a big cover from costing its full size.
                image.DecodePixelWidth = 600;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch { }
        }
        return ExeIcon.Load(entry.ExePath);
    }

    /// <summary>
    /// The brush the theme keeps under <paramref name="key"/> (MelvitraAccent, MelvitraWarn,
    /// MelvitraDanger, MelvitraMuted); before the theme has set it, a fixed colour of that kind.
    /// </summary>
    public static Brush Brush(string key)
    {
        if (Application.Current?.TryFindResource(key) is Brush found) return found;
        var brush = new SolidColorBrush(key switch
        {
            "MelvitraDanger" => Color.FromRgb(248, 113, 113),
            "MelvitraWarn" => Color.FromRgb(250, 204, 21),
            "MelvitraAccent" => Hex(Core.Appearance.AppThemes.All[0].Accent),
            _ => Color.FromRgb(170, 178, 197),
        });
        brush.Freeze();
        return brush;
    }

    private static Color Hex(string hex)
    {
        var (r, g, b) = Core.Appearance.AppThemes.Rgb(hex);
        return Color.FromRgb(r, g, b);
    }
}
