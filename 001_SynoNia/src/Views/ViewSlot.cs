using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SynoNia.Views;

/// <summary>A native child window in the WPF layout, for a web view to be parented into.
/// It tells its user when the window is made, about to go, resized or given focus.</summary>
public sealed class ViewSlot : HwndHost
{
    /// <summary>The child window's handle; zero while none exists.</summary>
    public IntPtr Slot { get; private set; }

    public event Action<IntPtr>? SlotCreated;
    public event Action? SlotDestroying;
    public event Action? SlotResized;
    public event Action? SlotFocused;

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // A plain static control is enough: it only holds the web view's own window.
        Slot = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN,
            0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        SlotCreated?.Invoke(Slot);
        return new HandleRef(this, Slot);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // Told first, so the web view leaves before its parent is destroyed.
        SlotDestroying?.Invoke();
        DestroyWindow(hwnd.Handle);
        Slot = IntPtr.Zero;
    }

    protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_SIZE) SlotResized?.Invoke();
        else if (msg == WM_SETFOCUS) SlotFocused?.Invoke();
        return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        SlotResized?.Invoke();
    }

    private const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000;
    private const int WM_SIZE = 0x0005, WM_SETFOCUS = 0x0007;

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32")]
    private static extern bool DestroyWindow(IntPtr hwnd);
}
