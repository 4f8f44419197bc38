/*
 * Reads and sets the CPU affinity masks of processes found by executable name, and measures each
 * process's CPU share between two calls. Each method opens its own short-lived handle with only
 * the access rights it needs and closes it in a finally block. Failures come back as a Win32 error
 * message or as zero, not as exceptions. CpuPercent keeps the previous sample for each process id
 * in a shared dictionary, so the first call for an id only primes it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SynoNia.Core.Telemetry;

namespace SynoNia.Win32;

/// <summary>Processes by name through kernel32: their CPU masks, setting a mask, and each
/// process's CPU use between two reads.</summary>
public sealed class Kernel32ProcessControl : IProcessControl, IProcessCpuSource
{
    private const uint ProcessSetInformation = 0x0200, ProcessQueryLimited = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessAffinityMask(nint h, out nuint process, out nuint system);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessAffinityMask(nint h, nuint mask);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(nint h, out long creation, out long exit, out long kernel, out long user);

    /// <summary>
    /// Last CPU time and Stopwatch timestamp per process id. A lock on the dictionary itself guards
    /// both the read and the update.
    /// </summary>
    private readonly Dictionary<int, (long Cpu, long At)> _last = new();

    public IReadOnlyList<ProcessAffinity> FindByName(string processName)
    {
        var list = new List<ProcessAffinity>();
        foreach (var pid in PidsOf(processName))
        {
            var h = OpenProcess(ProcessQueryLimited, false, pid);
            // A process that cannot be opened still gets an entry, with mask 0 and the reason, so
            // the list has one row per matching id.
            if (h == 0) { list.Add(new ProcessAffinity(pid, 0, LastError())); continue; }
            try
            {
                // LastError runs inside the try, before the finally closes the handle, so
                // CloseHandle cannot overwrite the error being reported.
                list.Add(GetProcessAffinityMask(h, out var mask, out _)
                    ? new ProcessAffinity(pid, mask, null)
                    : new ProcessAffinity(pid, 0, LastError()));
            }
            finally { CloseHandle(h); }
        }
        return list;
    }

    public IReadOnlyList<int> PidsOf(string processName)
    {
        if (processName.Length == 0) return [];
        // The name is compared without ".exe", as Windows reports it.
        if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) processName = processName[..^4];
        var ps = Process.GetProcessesByName(processName);
        var pids = ps.Select(p => p.Id).ToList();
        // The ids are copied out first so that each Process object can be disposed before
        // returning.
        foreach (var p in ps) p.Dispose();
        return pids;
    }

    /// <summary>Sets the process's CPUs; null when done, else why not.</summary>
    public string? SetMask(int pid, ulong mask)
    {
        var h = OpenProcess(ProcessSetInformation | ProcessQueryLimited, false, pid);
        if (h == 0) return LastError();
        try { return SetProcessAffinityMask(h, (nuint)mask) ? null : LastError(); }
        finally { CloseHandle(h); }
    }

    /// <summary>The share of the whole machine the process used since the last read of it; 0 on
    /// the first read.</summary>
    public double CpuPercent(int pid)
    {
        var h = OpenProcess(ProcessQueryLimited, false, pid);
        if (h == 0) return 0;
        try
        {
            if (!GetProcessTimes(h, out _, out _, out var kernel, out var user)) return 0;
            var now = Stopwatch.GetTimestamp();
            var cpu = kernel + user;     // 100 ns units
            lock (_last)
            {
                var had = _last.TryGetValue(pid, out var was);
                _last[pid] = (cpu, now);
                if (!had) return 0;
                // Stopwatch.GetElapsedTime's ticks are also 100 ns units, so the CPU delta and the
                // wall time divide directly. For example, 2 s of CPU over 1 s on 8 processors
                // gives 2e7 * 100 / 1e7 / 8 = 25.
                var wall = Stopwatch.GetElapsedTime(was.At, now).Ticks;
                return wall <= 0 ? 0 : Math.Clamp((cpu - was.Cpu) * 100.0 / wall / Environment.ProcessorCount, 0, 100);
            }
        }
        finally { CloseHandle(h); }
    }

    private static string LastError() => new Win32Exception(Marshal.GetLastWin32Error()).Message;
}
