using System.Windows;
using System.Windows.Controls;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace SynoNia.Services;

/// <summary>
/// The app's own questions and notes: a message box in the app's look, over the main window
/// while that is on screen. Safe to call from any thread.
/// </summary>
public static class AppDialog
{
    /// <summary>Asks; true only when the <paramref name="yes"/> button was clicked.</summary>
    public static async Task<bool> AskAsync(string title, string text, string yes, string no)
        => await ShowAsync(title, text, yes, no) == MessageBoxResult.Primary;

    /// <summary>Tells, and finishes once the box is closed.</summary>
    public static Task TellAsync(string title, string text, string ok) => ShowAsync(title, text, "", ok);

    /// <summary>Tells without waiting for the box to be closed.</summary>
    public static void Tell(string title, string text) => _ = TellAsync(title, text, "OK");

    private static Task<MessageBoxResult> ShowAsync(string title, string text, string primary, string close)
    {
        var app = Application.Current;
        // Without an application (shutting down) nothing can be shown: the same as closing it.
        if (app is null) return Task.FromResult(MessageBoxResult.None);
        return app.Dispatcher.InvokeAsync(() =>
        {
            // WPF refuses an owner that has never been shown.
            var owner = app.MainWindow is { IsLoaded: true, IsVisible: true } w ? w : null;
            var box = new Wpf.Ui.Controls.MessageBox
            {
                Title = title,
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Margin = new Thickness(0, 4, 0, 4) },
                PrimaryButtonText = primary,
                CloseButtonText = close,
                MinWidth = 420,
                Owner = owner,
                WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            };
            return box.ShowDialogAsync();
        }).Task.Unwrap();
    }
}
