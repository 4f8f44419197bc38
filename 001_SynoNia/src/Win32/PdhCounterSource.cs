/*
 * Gathers per-CPU figures, RAM use and GPU dedicated memory. One PDH query holds every counter,
 * added by English name in the constructor. A counter that cannot be added keeps handle 0 and is
 * left out of readings. Each read takes the lock, collects the query once and reads formatted
 * arrays. ReadCpus and ReadVram collect the same query, so either call also moves the starting
 * point of the next load reading.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SynoNia.Core.Telemetry;

namespace SynoNia.Win32;

/// <summary>
/// Per-CPU load, parking and effective clock from the "Processor Information" counters (PDH),
/// RAM from GlobalMemoryStatusEx, and the graphics card's dedicated memory in use from the
/// "GPU Adapter Memory" counters. Loads come from the difference between two reads, so the first
/// read only primes them.
/// </summary>
public sealed partial class PdhCounterSource : ICounterSource
{
    /// <summary>
    /// FmtNoCap100 lets percentages pass 100, which % Processor Performance does when a CPU runs
    /// above its base clock.
    /// </summary>
    private const uint FmtDouble = 0x200, FmtNoCap100 = 0x8000;
    /// <summary>
    /// The status PDH returns when the buffer is too small; the sizing call in Items expects it.
    /// </summary>
    private const uint PdhMoreData = 0x800007D2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CounterItem
    {
        /// <summary>
        /// One formatted array item: a pointer to the instance name, then the status and the double
        /// value; sequential layout supplies the padding, and Items steps by this marshalled size.
        /// </summary>
        public nint Name;
        public uint Status;
        public double Value;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(string? dataSource, nint userData, out nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(nint query, string path, nint userData, out nint counter);
    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint size, out uint count, nint buffer);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

    private readonly object _gate = new();
    private readonly nint _query, _load, _parked, _performance, _frequency, _vram;

    public PdhCounterSource()
    {
        try
        {
            if (PdhOpenQueryW(null, 0, out _query) != 0) { _query = 0; return; }
            // Falls back to % Processor Time when % Processor Utility cannot be added; if both
            // fail, the load handle is 0 and Available is false.
            if (PdhAddEnglishCounterW(_query, @"\Processor Information(*)\% Processor Utility", 0, out _load) != 0
                && PdhAddEnglishCounterW(_query, @"\Processor Information(*)\% Processor Time", 0, out _load) != 0)
                _load = 0;
            if (PdhAddEnglishCounterW(_query, @"\Processor Information(*)\Parking Status", 0, out _parked) != 0) _parked = 0;
            if (PdhAddEnglishCounterW(_query, @"\Processor Information(*)\% Processor Performance", 0, out _performance) != 0) _performance = 0;
            if (PdhAddEnglishCounterW(_query, @"\Processor Information(*)\Processor Frequency", 0, out _frequency) != 0) _frequency = 0;
            if (PdhAddEnglishCounterW(_query, @"\GPU Adapter Memory(*)\Dedicated Usage", 0, out _vram) != 0) _vram = 0;
        }
        catch (DllNotFoundException) { _query = 0; }
    }

    /// <summary>
    /// Only the query and the load counter are required; parking, performance, frequency and VRAM
    /// counters are optional.
    /// </summary>
    public bool Available => _query != 0 && _load != 0;

    public IReadOnlyList<CpuCounterRow> ReadCpus()
    {
        if (!Available) return [];
        lock (_gate)
        {
            PdhCollectQueryData(_query);
            var load = ByCpu(_load);
            var parked = ByCpu(_parked);
            var performance = ByCpu(_performance);
            var frequency = ByCpu(_frequency);
            // Rows follow the CPUs that have a load value, in CPU-number order. A CPU missing from
            // the other counters counts as not parked with a clock of 0. The clock is the
            // performance percent times the base frequency: 120 and 3000 give 120 * 3000 / 100 =
            // 3600.
            return load.OrderBy(x => x.Key).Select(x => new CpuCounterRow(x.Key, x.Value,
                parked.TryGetValue(x.Key, out var p) && p != 0,
                performance.TryGetValue(x.Key, out var perf) && frequency.TryGetValue(x.Key, out var f) ? perf * f / 100 : 0)).ToList();
        }
    }

    public (long, long) ReadRam()
    {
        var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (!GlobalMemoryStatusEx(ref m)) return (0, 0);
        // In use is total minus available physical memory; a failed call gives (0, 0).
        return ((long)(m.ullTotalPhys - m.ullAvailPhys), (long)m.ullTotalPhys);
    }

    /// <summary>The dedicated memory in use over every adapter; the total is not known here.</summary>
    public (long?, long?) ReadVram()
    {
        if (_query == 0 || _vram == 0) return (null, null);
        lock (_gate)
        {
            PdhCollectQueryData(_query);
            var items = Items(_vram);
            // The usage of every adapter instance is added into one figure; no instances gives
            // nulls.
            return items.Count == 0 ? (null, null) : ((long)items.Sum(i => i.Value), null);
        }
    }

    /// <summary>Group-0 CPU instances ("0,N") of one counter, by CPU number.</summary>
    private static Dictionary<int, double> ByCpu(nint counter)
    {
        var by = new Dictionary<int, double>();
        if (counter == 0) return by;
        foreach (var (name, value) in Items(counter))
        {
            var m = Cpu().Match(name);
            // Only instances named exactly "0,N" match, so "0,12" gives CPU 12. Names such as
            // "1,3" from another group, or with no number after the comma, are skipped, as are CPU
            // numbers of 64 and up.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var cpu) && cpu < 64) by[cpu] = value;
        }
        return by;
    }

    private static List<(string Name, double Value)> Items(nint counter)
    {
        var list = new List<(string, double)>();
        uint size = 0;
        // The first call, with size 0 and no buffer, only reports the bytes needed; any other
        // status, or a size of 0, means no items.
        if (PdhGetFormattedCounterArrayW(counter, FmtDouble | FmtNoCap100, ref size, out _, 0) != PdhMoreData || size == 0) return list;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArrayW(counter, FmtDouble | FmtNoCap100, ref size, out var count, buffer) != 0) return list;
            var step = Marshal.SizeOf<CounterItem>();
            for (var i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<CounterItem>(buffer + i * step);
                // A status other than valid or new data means no reading for that instance.
                if (item.Status > 1) continue;
                // Each name is copied into a managed string here, before the finally frees the
                // buffer.
                list.Add((Marshal.PtrToStringUni(item.Name) ?? "", item.Value));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return list;
    }

    [GeneratedRegex("^0,(\\d+)$")]
    private static partial Regex Cpu();
}
