using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace SynoNia.Views;

/// <summary>The loading screen: a headline, the step under way and how far the start has got.</summary>
public sealed class SplashWindow : FluentWindow
{
    private readonly System.Windows.Controls.TextBlock _step = new() { Margin = new Thickness(0, 16, 0, 8), Opacity = 0.8 };
    private readonly ProgressBar _progress = new() { Height = 4, Maximum = 100 };

    public SplashWindow(string text)
    {
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = text;
        var panel = new StackPanel { Margin = new Thickness(32) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = text, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(_step);
        panel.Children.Add(_progress);
        Content = panel;
        _step.SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        ((System.Windows.Controls.TextBlock)panel.Children[0]).SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    /// <summary>Shows what the start is doing now and how far it has got (0 to 100).</summary>
    public void Step(string text, int percent)
    {
        _step.Text = text;
        _progress.Value = Math.Clamp(percent, 0, 100);
    }

    /// <summary>Closes once <paramref name="ready"/> says so or <paramref name="max"/> has passed,
    /// whichever comes first, then calls <paramref name="closed"/>.</summary>
    public void CloseWhen(Func<bool> ready, TimeSpan max, Action closed)
    {
        var until = DateTime.UtcNow + max;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += (_, _) =>
        {
            if (!ready() && DateTime.UtcNow < until) return;
            timer.Stop();
            Step("", 100);
            Close();
            closed();
        };
        timer.Start();
    }
}
