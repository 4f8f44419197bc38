/*
 * Win32 helpers for windows that float over other programs. They list the monitors with their
 * rectangles and scale, and find which monitor a process or window is on. By handle, they also
 * change a window's position, click-through style, capture exclusion and topmost state. Positions
 * and sizes are physical pixels, with the scale reported separately.
 */
using System.Runtime.InteropServices;
using SynoNia.Core.Overlay;

namespace SynoNia.Win32;

/// <summary>The window calls the FPS overlay and the screen notices need: the monitors with their
/// scaling, placing a window in pixels, click-through, keeping it out of captures and on top.</summary>
public static class OverlayNative
{
    const int GWL_EXSTYLE = -20;
    const long WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000;
    const uint WDA_NONE = 0, WDA_EXCLUDEFROMCAPTURE = 0x11;
    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    const uint MONITOR_DEFAULTTONULL = 0, MONITORINFOF_PRIMARY = 1;
    static readonly nint HWND_TOPMOST = -1;

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFOEX
    {
        public uint cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    delegate bool MonitorEnumProc(nint monitor, nint hdc, ref RECT rect, nint data);
    delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFOEX info);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint hWnd, uint flags);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern nint GetWindowLongPtrW(nint hWnd, int index);
    [DllImport("user32.dll")] static extern nint SetWindowLongPtrW(nint hWnd, int index, nint value);
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] static extern bool IsIconic(nint hWnd);

    /// <summary>Every monitor, numbered from 1 in Windows' order, with its scale (1.0 = 96 dpi).</summary>
    public static IReadOnlyList<OverlayMonitor> Monitors()
    {
        // The callback runs synchronously inside EnumDisplayMonitors, so the list is complete when
        // the call returns.
        var list = new List<OverlayMonitor>();
        EnumDisplayMonitors(0, 0, (nint m, nint _, ref RECT _, nint _) =>
        {
            var info = new MONITORINFOEX { cbSize = (uint)Marshal.SizeOf<MONITORINFOEX>() };
            // A monitor whose information cannot be read is skipped; returning true keeps the
            // enumeration going.
            if (!GetMonitorInfoW(m, ref info)) return true;
            double scale = 1;
            // Scale stays 1 when the DPI call fails or throws; 144 dpi gives 144 / 96 = 1.5.
            try { if (GetDpiForMonitor(m, 0, out var dpi, out _) == 0) scale = dpi / 96.0; } catch { }
            // Numbers come from list.Count, so a skipped monitor leaves no gap: the entries run 1,
            // 2, 3 in enumeration order.
            list.Add(new OverlayMonitor(list.Count + 1, m, (info.dwFlags & MONITORINFOF_PRIMARY) != 0,
                Rect(info.rcMonitor), Rect(info.rcWork), scale));
            return true;
        }, 0);
        return list;
    }

    /// <summary>
    /// SWP_NOSIZE and SWP_NOZORDER make the size and insert-after arguments ignored, so only x and
    /// y are applied.
    /// </summary>
    public static void MoveTo(nint hWnd, int x, int y) =>
        SetWindowPos(hWnd, 0, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);

    /// <summary>The monitor of the process's largest visible window; null when it shows none.</summary>
    public static IntPtr? MonitorOfProcess(int pid)
    {
        nint best = 0;
        long bestArea = 0;
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            NativeMethods.GetWindowThreadProcessId(h, out var owner);
            if (owner != pid || !GetWindowRect(h, out var r)) return true;
            // The area is computed as a long. A 1920x1080 window (2073600) beats an 800x600 one
            // (480000), and on equal areas the first window found stays.
            long area = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
            if (area > bestArea) { bestArea = area; best = h; }
            return true;
        }, 0);
        // Null when the process shows no visible, unminimized window, and also when that window
        // lies on no monitor.
        return best == 0 ? null : MonitorOfWindow(best);
    }

    public static IntPtr? MonitorOfWindow(IntPtr hWnd)
    {
        // MONITOR_DEFAULTTONULL makes the call return 0 instead of the nearest monitor, and 0
        // becomes null here.
        var m = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONULL);
        return m == 0 ? null : m;
    }

    /// <summary>Clicks go through the window to what is under it.</summary>
    public static void SetClickThrough(nint hWnd, bool on)
    {
        var style = (long)GetWindowLongPtrW(hWnd, GWL_EXSTYLE);
        // Turning it on adds both the layered and transparent styles; turning it off removes only
        // transparent, so layered stays set.
        style = on ? style | WS_EX_TRANSPARENT | WS_EX_LAYERED : style & ~WS_EX_TRANSPARENT;
        SetWindowLongPtrW(hWnd, GWL_EXSTYLE, (nint)style);
    }

    /// <summary>Leaves the window out of screenshots, recordings and the stream.</summary>
    public static void ExcludeFromCapture(nint hWnd, bool on) =>
        SetWindowDisplayAffinity(hWnd, on ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE);

    public static PixelRect? WindowRect(nint hWnd) =>
        GetWindowRect(hWnd, out var r) ? Rect(r) : null;

    /// <summary>
    /// Changes only the z-order: NOMOVE and NOSIZE make the zero position and size ignored, and
    /// NOACTIVATE leaves the focus where it is.
    /// </summary>
    public static void KeepOnTop(nint hWnd) =>
        SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

    /// <summary>
    /// Width and height are the differences of the edges: (100, 50, 1380, 770) becomes 1280 x 720
    /// at (100, 50).
    /// </summary>
    static PixelRect Rect(RECT r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
}
