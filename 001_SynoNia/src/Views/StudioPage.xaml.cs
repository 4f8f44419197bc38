using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using SynoNia.ViewModels;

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

    // ---- Renaming a layer or folder in its row ----

    /// <summary>A double-click on a name starts renaming it.</summary>
    private void Name_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && sender is FrameworkElement { DataContext: LayerRow row }) row.IsRenaming = true;
    }

    /// <summary>The name box takes the keys as soon as it shows (a new folder opens with it).</summary>
    private void Rename_Shown(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is TextBox { IsVisible: true } box) { box.Focus(); box.SelectAll(); }
    }

    private void Rename_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && sender is TextBox box) EndRename(box);
    }

    private void Rename_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox box) EndRename(box);
    }

    /// <summary>The typed name goes to the row, which hands it to the studio.</summary>
    private static void EndRename(TextBox box)
    {
        if (box.DataContext is not LayerRow { IsRenaming: true } row) return;
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        row.IsRenaming = false;
    }

    // ---- Moving a layer or folder: dragged onto another row, above, below or into a folder ----

    private Point _pressedAt;

    private void Layer_MouseDown(object sender, MouseButtonEventArgs e) => _pressedAt = e.GetPosition(this);

    private void Layer_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || sender is not FrameworkElement { DataContext: LayerRow { IsRenaming: false } row } element) return;
        var moved = e.GetPosition(this) - _pressedAt;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        DragDrop.DoDragDrop(element, row, DragDropEffects.Move);
    }

    private void Layer_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: LayerRow target } element || e.Data.GetData(typeof(LayerRow)) is not LayerRow dragged || dragged == target)
        {
            e.Effects = DragDropEffects.None;
            return;
        }
        // What the drop will do: a layer goes into a folder it is dropped on; a folder goes above or below a row.
        var y = e.GetPosition(element).Y / Math.Max(1, element.ActualHeight);
        target.DropHint = !dragged.IsFolder && target.IsFolder ? "into" : y < 0.5 ? "above" : "below";
        e.Effects = DragDropEffects.Move;
    }

    private void Layer_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: LayerRow target }) target.DropHint = "";
    }

    private void Layer_Drop(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: LayerRow target } || e.Data.GetData(typeof(LayerRow)) is not LayerRow dragged) return;
        var where = target.DropHint;
        target.DropHint = "";
        if (dragged != target && where.Length > 0 && DataContext is StudioViewModel vm) vm.DropLayer(dragged.ItemId, target.ItemId, where);
    }

    private sealed class BoldWhenTrue : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is true ? FontWeights.Bold : FontWeights.Normal;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
