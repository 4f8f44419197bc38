using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Native = SynoNia.Win32.OverlayNative;

namespace SynoNia.Views;

/// <summary>
/// The visual overlay's window — transparent, borderless, click-through unless previewing,
/// and optionally excluded from capture. While previewing it can be dragged to a new place;
/// the bound meter follows the view model.
/// </summary>
public partial class OverlayWindow : Window
{
    private readonly ViewModels.OverlayViewModel _vm;
    /// <summary>
    /// Remembered so a request made before the HWND exists is applied in SourceInitialized.
    /// </summary>
    private bool _excluded;

    /// <summary>
    /// Zero until SourceInitialized. Every native call is skipped while it is zero.
    /// </summary>
    public nint Handle { get; private set; }

    /// <summary>Fired after the user drags the window to a new place, with its screen rect.</summary>
    public event Action<Core.Overlay.PixelRect>? Dropped;

    public OverlayWindow(ViewModels.OverlayViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            Handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Click-through is the inverse of Previewing, so mouse input reaches the window only
            // while previewing.
            Native.SetClickThrough(Handle, !_vm.Previewing);
            Native.ExcludeFromCapture(Handle, _excluded);
        };
        vm.PropertyChanged += OnVmChanged;
        BoundTrack.SizeChanged += (_, _) => PlaceBoundMarker();
        // Never narrower than it last was — the overlay's origin is its top-left, so a
        // shrinking label would shift the content on every value change.
        SizeChanged += (_, e) => { if (e.NewSize.Width > MinWidth) MinWidth = e.NewSize.Width; };
    }

    /// <summary>Hide from any capture/stream feed, independently of the overlay's own
    /// visibility. Re-applies if the HWND already exists.</summary>
    public void ExcludeFromCapture(bool exclude)
    {
        _excluded = exclude;
        if (Handle != IntPtr.Zero) Native.ExcludeFromCapture(Handle, exclude);
    }

    /// <summary>Pixel dimensions of the content at the given monitor scale.</summary>
    public (int width, int height) PixelSize(double monitorScale) =>
        ((int)Math.Ceiling(ActualWidth * monitorScale), (int)Math.Ceiling(ActualHeight * monitorScale));

    /// <summary>
    /// A LookCount change resets MinWidth to zero, letting the width floor grow again from whatever
    /// the new look needs.
    /// </summary>
    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ViewModels.OverlayViewModel.Previewing))
        {
            // Before the HWND exists only the cursor changes; SourceInitialized applies
            // click-through later.
            if (Handle != IntPtr.Zero) Native.SetClickThrough(Handle, !_vm.Previewing);
            Cursor = _vm.Previewing ? Cursors.SizeAll : null;
        }
        else if (e.PropertyName == nameof(ViewModels.OverlayViewModel.BoundMarker))
            PlaceBoundMarker();
        else if (e.PropertyName == nameof(ViewModels.OverlayViewModel.LookCount))
            MinWidth = 0; // widths relearn from zero
    }

    /// <summary>
    /// BoundMarker is a fraction of the track's free width. 0.5 on a 200-wide track puts the 6-wide
    /// marker at 97. Max keeps it from going negative.
    /// </summary>
    private void PlaceBoundMarker() =>
        Canvas.SetLeft(BoundMarker, Math.Max(0, _vm.BoundMarker * (BoundTrack.ActualWidth - BoundMarker.Width)));

    // Draggable only while previewing (click-through otherwise); the window's actual screen
    // rect is read back after the move.
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (!_vm.Previewing) return;
        // DragMove returns only when the button is released, so the rect read afterwards is the
        // final position.
        try { DragMove(); }
        catch (InvalidOperationException) { return; } // released before the drag began — nothing moved
        // No rect means no Dropped event.
        if (Native.WindowRect(Handle) is { } rect) Dropped?.Invoke(rect);
    }
}
