using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using SynoNia.Core.Discord;
using SynoNia.Services;
using Wpf.Ui.Controls;

namespace SynoNia.Views;

/// <summary>Discord's own consent page in a window of its own. It ends when Discord sends the
/// browser to the redirect page, which is read and never loaded.</summary>
public sealed class DiscordConnectWindow : FluentWindow
{
    private readonly TaskCompletionSource<DiscordAuth?> _answer = new();
    private readonly string _state;

    private DiscordConnectWindow(string url, string state)
    {
        _state = state;
        Title = "Connect Discord";
        Width = 520;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var view = new WebView2();
        Content = view;
        Closed += (_, _) => _answer.TrySetResult(null);
        Loaded += async (_, _) =>
        {
            try
            {
                await view.EnsureCoreWebView2Async(await DiscordEnvironment.GetAsync());
                view.CoreWebView2.NavigationStarting += (_, e) =>
                {
                    if (DiscordLinks.FromRedirect(e.Uri, _state) is { } auth)
                    {
                        e.Cancel = true;
                        _answer.TrySetResult(auth);
                        Close();
                    }
                    // Only Discord's own pages load here.
                    else if (!DiscordLinks.StaysInside(e.Uri)) e.Cancel = true;
                };
                view.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
                view.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                _answer.TrySetResult(new DiscordAuth("", DateTimeOffset.UtcNow, ex.Message));
                Close();
            }
        };
    }

    /// <summary>Null when the window was closed without an answer.</summary>
    public static Task<DiscordAuth?> AskAsync(Window owner, string url, string state)
    {
        var w = new DiscordConnectWindow(url, state) { Owner = owner };
        w.Show();
        return w._answer.Task;
    }
}
