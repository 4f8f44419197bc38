using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Native = SynoNia.Win32.OverlayNative;

namespace SynoNia.Views;

/// <summary>The notice stack's rendering on a physical screen — a separate window from the
/// visual overlay. Topmost, never activated, and excluded from capture/streaming; its cards
/// stay clickable. Placed at the bottom-right of the primary monitor's work area.</summary>
public sealed class ScreenNoticeWindow : Window
{
    public NoticeStack Stack { get; } = new();

    public ScreenNoticeWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        // Keeps the first Show from appearing at a default spot before Place moves it.
        Left = Top = -10000; // off-screen until placed
        Content = Stack;
        Stack.Emptied += Hide;
        SizeChanged += (_, _) => Place();
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            // Explicitly not click-through, so the cards stay clickable while hidden from capture.
            Native.SetClickThrough(handle, false);
            Native.ExcludeFromCapture(handle, true);
        };
    }

    public void Add(NoticeItem item)
    {
        Stack.Add(item);
        if (!IsVisible) Show();
        Place();
    }

    // Placed in device pixels: the window's size through its own DPI, the gap through the
    // target monitor's scale.
    private void Place()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Needs the HWND and a shown window. Add shows first, and SizeChanged repeats the
        // placement once the height settles.
        if (handle == IntPtr.Zero || !IsVisible) return;
        var monitors = Native.Monitors();
        // Primary monitor, else the first listed. With no monitors the window stays where it is.
        var target = monitors.FirstOrDefault(monitor => monitor.Primary) ?? monitors.FirstOrDefault();
        if (target is null) return;
        // The window's own scale can differ from the target's if it currently sits on another
        // monitor. The X scale is used for both axes.
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX; // WPF's own per-monitor DIP scale
        var widthPx = (int)Math.Round(ActualWidth * dpi);
        var heightPx = (int)Math.Round(ActualHeight * dpi);
        var gapPx = (int)Math.Round(Gap * target.Scale);
        var area = target.WorkArea;
        // For a 1920×1040 work area at 1.5 scale: 360×200 DIPs become 540×300 px and the gap 24
        // px, giving 1356,716.
        Native.MoveTo(handle, area.X + area.Width - widthPx - gapPx, area.Y + area.Height - heightPx - gapPx);
        // Topmost is reasserted after every move.
        Native.KeepOnTop(handle);
    }

    private const double Gap = 16;
}
