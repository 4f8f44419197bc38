// Stand-in for WPF-UI's Wpf.Ui.Appearance (the package is not served): the theme the app asks for sets
// the dark or light background and text colour the windows and their check boxes and radio buttons take.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Dark, Light }

public static class ApplicationThemeManager
{
    /// <summary>Sets the theme for the whole app: the window background and text colours.</summary>
    public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
    {
        if (System.Windows.Application.Current is not { } app) return;
        bool dark = applicationTheme != ApplicationTheme.Light;
        app.Resources["ApplicationBackgroundBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3));
        app.Resources["TextFillColorPrimaryBrush"] = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(0x1A, 0x1A, 0x1A));
        // WPF's own CheckBox and RadioButton styles set the system text colour, which beats the window's.
        foreach (var type in new[] { typeof(CheckBox), typeof(RadioButton) })
        {
            var style = new Style(type);
            style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimaryBrush")));
            app.Resources[type] = style;
        }
    }
}
