using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LorsaLor;

/// <summary>
/// A high-resolution waitable timer, waited on against a Stopwatch that knows where each frame
/// was meant to land. The Stopwatch stops an imprecise wake from drifting, and frames that were
/// missed are skipped rather than waited for, so a stall costs only the frames it covered.
/// </summary>
public sealed class FrameClock : IDisposable {
    // CREATE_WAITABLE_TIMER_HIGH_RESOLUTION and the access SetWaitableTimerEx requires.
    const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x00000002;
    const uint TIMER_ALL_ACCESS = 0x001F0003;

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateWaitableTimerExW(IntPtr attrs, string? name, uint flags, uint access);

    [DllImport("kernel32", SetLastError = true)]
    static extern bool SetWaitableTimerEx(IntPtr timer, ref long due, int period, IntPtr completion, IntPtr arg, IntPtr wakeContext, uint tolerableDelay);

    [DllImport("kernel32")] static extern uint WaitForSingleObject(IntPtr handle, uint ms);
    [DllImport("kernel32")] static extern bool CloseHandle(IntPtr handle);

    readonly IntPtr _timer;
    readonly long _start;
    readonly double _periodTicks;

    public long Frame { get; private set; }
    public long Late { get; private set; }
    public int Fps { get; }

    public FrameClock(int fps, long? startTimestamp = null) {
        Fps = fps;
        _start = startTimestamp ?? Stopwatch.GetTimestamp();
        // Kept as a double so a rate like 60 fps doesn't pile up rounding error frame after frame.
        _periodTicks = (double)Stopwatch.Frequency / fps;
        _timer = CreateWaitableTimerExW(IntPtr.Zero, null, CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS);
        if (_timer == IntPtr.Zero) throw new InvalidOperationException("no high-resolution timer: " + Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Waits for the next frame's time. When more than a period has already passed, the missed
    /// frames are counted in Late and skipped, and false is returned without waiting.
    /// </summary>
    public bool WaitNext() {
        Frame++;
        // Each due time comes from the start, not the previous wake, so a late wake never moves
        // the frames after it.
        long due = _start + (long)(Frame * _periodTicks);
        long now = Stopwatch.GetTimestamp();
        // A lag under one period still waits; beyond that, whole missed periods are skipped and
        // the frame counter jumps past them.
        if (now - due > _periodTicks) { long skipped = (long)((now - due) / _periodTicks); Late += skipped; Frame += skipped; return false; }
        // Stopwatch ticks turned into the 100 ns units the timer uses; the negative value given to
        // the timer means a relative wait.
        long ticks = (due - now) * 10000000L / Stopwatch.Frequency;
        // Each wait is capped at one second.
        if (ticks > 0) { long d = -ticks; SetWaitableTimerEx(_timer, ref d, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0); WaitForSingleObject(_timer, 1000); }
        return true;
    }

    public double Seconds => (Stopwatch.GetTimestamp() - _start) / (double)Stopwatch.Frequency;
    public void Dispose() => CloseHandle(_timer);
}
