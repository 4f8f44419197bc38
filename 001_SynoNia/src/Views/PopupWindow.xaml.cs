using System.Windows;
using Wpf.Ui.Controls;

namespace SynoNia.Views;

/// <summary>
/// A standalone rendering of one function page (WPF-UI FluentWindow, so the chrome matches
/// the main window), with a note and a close button — for showing the app's functions side
/// by side.
/// </summary>
public partial class PopupWindow : FluentWindow
{
    /// <summary>
    /// Dependency properties, so the XAML's RelativeSource bindings pick up values set after
    /// construction.
    /// </summary>
    public static readonly DependencyProperty PageProperty = DependencyProperty.Register(
        nameof(Page), typeof(object), typeof(PopupWindow));

    /// <summary>
    /// Defaults to an empty string, so the header text is never null.
    /// </summary>
    public static readonly DependencyProperty NoteProperty = DependencyProperty.Register(
        nameof(Note), typeof(string), typeof(PopupWindow), new PropertyMetadata(""));

    public object? Page { get => GetValue(PageProperty); set => SetValue(PageProperty, value); }
    public string Note { get => (string)GetValue(NoteProperty); set => SetValue(NoteProperty, value); }

    public PopupWindow() => InitializeComponent();

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
