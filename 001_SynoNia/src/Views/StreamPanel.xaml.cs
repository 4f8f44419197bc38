using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SynoNia.ViewModels;

namespace SynoNia.Views;

/// <summary>The Stream page and the Go Live panel, for a <see cref="StreamViewModel"/>: its
/// IsSettingsPage / IsGoLivePanel choose what shows.</summary>
public partial class StreamPanel : UserControl
{
    /// <summary>Shows a part while a flag is off (the sign-in form while signed out).</summary>
    public static readonly IValueConverter ShownWhenFalse = new Flip(v => v ? Visibility.Collapsed : Visibility.Visible);

    /// <summary>The opposite of a flag (a button stays off while busy).</summary>
    public static readonly IValueConverter Not = new Flip(v => !v);

    public StreamPanel() => InitializeComponent();

    private StreamViewModel? Vm => DataContext as StreamViewModel;

    /// <summary>The password box cannot be bound, so the sign-in hands its text over here.</summary>
    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) await vm.SignInAsync(Password.Password);
    }

    /// <summary>Leaving a typed size or bitrate puts the saved, cleaned numbers back in the boxes.</summary>
    private void Typed_LostFocus(object sender, RoutedEventArgs e) => Vm?.CleanTypedCommand.Execute(null);

    private sealed class Flip(Func<bool, object> convert) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => convert(value is true);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
