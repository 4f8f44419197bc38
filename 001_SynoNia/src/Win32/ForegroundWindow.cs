using SynoNia.Core.Telemetry;

namespace SynoNia.Win32;

/// <summary>The foreground window's process id, for the telemetry.
/// 0 when no window has focus.</summary>
public sealed class ForegroundWindow : IForegroundSource
{
    public int ForegroundPid()
    {
        var h = NativeMethods.GetForegroundWindow();
        // With no focused window the result is 0 and no thread is looked up.
        if (h == 0) return 0;
        NativeMethods.GetWindowThreadProcessId(h, out var pid);
        return (int)pid;
    }
}
