using System.Runtime.InteropServices;

namespace LorsaLor.Capture;

/// <summary>A monitor, by the handle Windows gives it.</summary>
public sealed record CaptureMonitor(nint Handle);

/// <summary>
/// What the capture sources ask Windows about the monitors and windows they capture.
/// </summary>
public static class CaptureTargets
{
    /// <summary>The monitor at <paramref name="index"/> in the order Windows lists them, or null.</summary>
    public static CaptureMonitor? MonitorByIndex(int index)
    {
        var monitors = new List<nint>();
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) => { monitors.Add(monitor); return true; }, 0);
        return index >= 0 && index < monitors.Count ? new CaptureMonitor(monitors[index]) : null;
    }

    /// <summary>The window still exists.</summary>
    public static bool IsAlive(nint hwnd) => IsWindow(hwnd);

    /// <summary>The window is the one in the foreground.</summary>
    public static bool IsInFront(nint hwnd) => GetForegroundWindow() == hwnd;

    public static bool IsMinimized(nint hwnd) => IsIconic(hwnd);

    /// <summary>The monitor the window is on, or the nearest one.</summary>
    public static nint MonitorOf(nint hwnd) => MonitorFromWindow(hwnd, 2); // MONITOR_DEFAULTTONEAREST

    /// <summary>The window covers the whole of its monitor, as an exclusive-fullscreen game does.</summary>
    public static bool CoversItsMonitor(nint hwnd)
    {
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (!GetWindowRect(hwnd, out var window) || !GetMonitorInfoW(MonitorOf(hwnd), ref info)) return false;
        var m = info.Monitor;
        return window.Left <= m.Left && window.Top <= m.Top && window.Right >= m.Right && window.Bottom >= m.Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }

    private delegate bool MonitorEnumProc(nint monitor, nint dc, nint rect, nint data);

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc callback, nint data);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
}
