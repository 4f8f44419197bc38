using System.Windows;
using System.Windows.Media;

namespace SynoNia.Views;

/// <summary>The notice stack shown beside the main window. Owned by the main window so it
/// hides and minimizes with it; never activated on show. Placed at the main window's
/// bottom-right corner, a little inside it.</summary>
public sealed class NoticeWindow : Window
{
    public NoticeStack Stack { get; } = new();

    public NoticeWindow(Window main)
    {
        _main = main;
        Owner = main;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = false; // being owned already keeps it above the main window
        Width = 340;
        SizeToContent = SizeToContent.Height;
        Content = Stack;
        // The window hides as soon as its last card leaves.
        Stack.Emptied += Hide;
        SizeChanged += (_, _) => Place();
        main.LocationChanged += (_, _) => Place();
        main.SizeChanged += (_, _) => Place();
        // Minimizing or hiding the main window only hides this one. It shows again only on the
        // next Add.
        main.StateChanged += (_, _) => { if (main.WindowState == WindowState.Minimized) Hide(); };
        main.IsVisibleChanged += (_, _) => { if (!main.IsVisible) Hide(); };
    }

    public void Add(NoticeItem item)
    {
        Stack.Add(item);
        // Place also reruns from SizeChanged once the new height is laid out, so the bottom edge
        // stays put as cards come and go.
        if (!IsVisible) Show();
        Place();
    }

    private void Place()
    {
        // There is nothing to place against until the main window is shown and has a composition
        // target.
        if (!_main.IsVisible || PresentationSource.FromVisual(_main)?.CompositionTarget is not { } compositionTarget)
            return;
        // The main window's own bottom-right corner, mapped from device pixels back to DIPs.
        var corner = compositionTarget.TransformFromDevice.Transform(
            _main.PointToScreen(new Point(_main.ActualWidth, _main.ActualHeight)));
        // With the main window's corner at 1200,800 and a 200-tall stack: Left = 1200 − 340 − 22 =
        // 838, Top = 800 − 200 − 40 = 560.
        Left = corner.X - Width - Gap;
        Top = corner.Y - ActualHeight - FooterRoom;
    }

    private const double Gap = 22;
    private const double FooterRoom = 40;
    private readonly Window _main;
}
