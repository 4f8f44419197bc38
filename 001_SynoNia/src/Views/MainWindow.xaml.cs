using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using SynoNia.Services;
using SynoNia.ViewModels;
using Wpf.Ui.Controls;

namespace SynoNia.Views;

/// <summary>The main window: the rail, the page, the panels over it and the Talkie and
/// Discord hosts. It tells its view model whether it is on screen.</summary>
public partial class MainWindow : FluentWindow
{
    public MainViewModel ViewModel { get; }

    private NoticeWindow? _notices;

    public MainWindow()
    {
        // Made before InitializeComponent, so the bindings find their view model at once.
        ViewModel = new MainViewModel(App.Services);
        DataContext = ViewModel;
        InitializeComponent();
        PutBack(App.Services.Settings.Window);

        IsVisibleChanged += (_, _) => OnScreenChanged();
        StateChanged += (_, _) =>
        {
            OnScreenChanged();
            bool minimised = WindowState == WindowState.Minimized;
            Talkie.SetMinimised(minimised);
            App.Services.DiscordView.SetMinimised(minimised);
        };
        Activated += (_, _) => ViewModel.WindowActivated();
        LocationChanged += (_, _) => App.Services.DiscordView.WindowMoved();
        Closing += OnClosing;
        // Once per run, when the window first shows: the old scheduled watcher is offered a takeover.
        ContentRendered += OfferLegacyTakeover;

        // The Discord page and column draw into this slot; the view keeps running while it is away.
        DiscordSlot.SlotCreated += slot => App.Services.DiscordView.Attach(slot);
        DiscordSlot.SlotDestroying += App.Services.DiscordView.Detach;
        DiscordSlot.SlotResized += App.Services.DiscordView.Fit;
        DiscordSlot.SlotFocused += App.Services.DiscordView.Focus;
        DiscordSlot.IsVisibleChanged += async (_, e) =>
        {
            if (!(bool)e.NewValue) { App.Services.DiscordView.Detach(); return; }
            if (App.IsSnapshot) return;
            App.Services.DiscordView.Attach(DiscordSlot.Slot);
            await App.Services.DiscordView.StartAsync();
            App.Services.DiscordView.Attach(DiscordSlot.Slot);
        };
    }

    /// <summary>Starts the TALKIE page before its tab is first opened.</summary>
    public void StartTalkieInBackground() => Talkie.StartInBackground();

    /// <summary>A red dot on the taskbar button while something is unread.</summary>
    public void SetUnreadBadge(bool unread)
    {
        TaskbarItemInfo ??= new TaskbarItemInfo();
        TaskbarItemInfo.Overlay = unread ? UnreadDot : null;
    }

    /// <summary>Keeps the window's place and size in the settings for the next start.</summary>
    public void RememberPlace()
    {
        var r = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        if (r.IsEmpty || r.Width <= 0) return;
        App.Services.Settings.Window = new WindowPlacementData
        {
            Left = (int)r.Left,
            Top = (int)r.Top,
            Right = (int)r.Right,
            Bottom = (int)r.Bottom,
            Maximized = WindowState == WindowState.Maximized,
        };
        App.Services.SettingsStore.Save(App.Services.Settings);
    }

    /// <summary>A card in the notice stack beside the window's lower-right corner.</summary>
    public void ShowNotice(NoticeItem item)
    {
        _notices ??= new NoticeWindow(this);
        _notices.Add(item);
    }

    /// <summary>Flashes the taskbar button until the window comes to the front.</summary>
    public void FlashTaskbar()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = hwnd,
            dwFlags = FLASHW_TRAY | FLASHW_TIMERNOFG,
        };
        FlashWindowEx(ref info);
    }

    private void OfferLegacyTakeover(object? sender, EventArgs e)
    {
        ContentRendered -= OfferLegacyTakeover;
        if (!App.IsSnapshot) _ = ViewModel.CheckLegacyTakeoverAsync();
    }

    private void OnScreenChanged() =>
        ViewModel.WindowOnScreen = IsVisible && WindowState != WindowState.Minimized;

    private void PutBack(WindowPlacementData? place)
    {
        // The first start's size, centred in the work area, kept unless a saved place is put back.
        var work = SystemParameters.WorkArea;
        (Width, Height) = Core.Startup.WindowSizing.FirstStart(work.Width, work.Height);
        (Left, Top) = (work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);
        if (place is null || place.Right <= place.Left || place.Bottom <= place.Top) return;
        var r = new Rect(place.Left, place.Top, place.Right - place.Left, place.Bottom - place.Top);
        // A place off every screen (a monitor since unplugged) is not used.
        if (!r.IntersectsWith(new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight))) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = r.Left;
        Top = r.Top;
        Width = r.Width;
        Height = r.Height;
        if (place.Maximized) WindowState = WindowState.Maximized;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing hides the window to the tray unless the app itself is ending.
        RememberPlace();
        if (App.IsShuttingDown || App.IsSnapshot) return;
        if (!App.Services.Settings.CloseToTray)
        {
            // Without the tray, closing the window ends the app, even with an overlay or a notice up.
            App.IsShuttingDown = true;
            Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
            return;
        }
        e.Cancel = true;
        Hide();
    }

    private void PanelVeil_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        ViewModel.ClosePanelCommand.Execute(null);

    // The Stream Chat column: new lines keep it scrolled to the newest; its grip sizes it.
    private void ChatScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.ExtentHeightChange > 0) ((ScrollViewer)sender).ScrollToEnd();
    }

    private void ChatGrip_DragDelta(object sender, DragDeltaEventArgs e) => ViewModel.DragChatGrip(e.HorizontalChange);

    private void ChatGrip_DragCompleted(object sender, DragCompletedEventArgs e) => ViewModel.KeepChatWidth();

    private void ChatGrip_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ViewModel.ResetChatWidthCommand.Execute(null);

    private static readonly ImageSource UnreadDot = MakeDot();

    private static ImageSource MakeDot()
    {
        var dot = new DrawingImage(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(237, 66, 69)), null,
            new EllipseGeometry(new Point(8, 8), 8, 8)));
        dot.Freeze();
        return dot;
    }

    private const uint FLASHW_TRAY = 2, FLASHW_TIMERNOFG = 12;

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);
}
