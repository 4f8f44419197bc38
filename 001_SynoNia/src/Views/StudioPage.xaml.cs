using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SynoNia.Views;

/// <summary>The studio page: scenes, layers, sound and going live, for a <see cref="ViewModels.StudioViewModel"/>.</summary>
public partial class StudioPage : UserControl
{
    /// <summary>The scene going out is written bold.</summary>
    public static readonly IValueConverter Bold = new BoldWhenTrue();

    public StudioPage() => InitializeComponent();

    /// <summary>A left click opens the add menu the way a right click does.</summary>
    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        if (AddButton.ContextMenu is not { } menu) return;
        menu.PlacementTarget = AddButton;
        menu.DataContext = AddButton.DataContext;
        menu.IsOpen = true;
    }

    private sealed class BoldWhenTrue : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is true ? FontWeights.Bold : FontWeights.Normal;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
