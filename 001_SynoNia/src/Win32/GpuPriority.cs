using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SynoNia.Win32;

/// <summary>The app's own processes onto the GPU's high-priority lane
/// (D3DKMTSetProcessSchedulingPriorityClass): REALTIME, then HIGH when
/// refused. The app's child processes get the same, and its own helpers are
/// placed on the CPUs given for them. Nobody else's process.</summary>
public static class GpuPriority
{
    /// <summary>
    /// Priority classes passed to D3DKMTSetProcessSchedulingPriorityClass.
    /// </summary>
    const int Realtime = 5, High = 4;
    /// <summary>
    /// PROCESS_SET_INFORMATION and PROCESS_QUERY_LIMITED_INFORMATION: enough to set priority and to
    /// get or set affinity.
    /// </summary>
    const uint ProcessSetInformation = 0x0200;
    const uint ProcessQueryLimited = 0x1000;

    static System.Threading.Timer? _timer;
    static Action<string>? _log;

    [DllImport("gdi32.dll")]
    static extern int D3DKMTSetProcessSchedulingPriorityClass(nint process, int priority);

    [DllImport("kernel32.dll")]
    static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll")]
    static extern bool GetProcessAffinityMask(nint h, out nuint process, out nuint system);

    [DllImport("kernel32.dll")]
    static extern bool SetProcessAffinityMask(nint h, nuint mask);

    /// <summary>Boosts the app now and keeps boosting the helpers that come
    /// and go after it. <paramref name="cpuMask"/> is the CPUs for the app's
    /// own helpers (0 = no placement), read each time a helper is placed.</summary>
    public static void Start(Action<string> log, Func<ulong>? cpuMask = null)
    {
        _log = log;
        // Without a mask function, placement is off.
        _cpuMask = cpuMask ?? (() => 0UL);
        // Read here only for the log line. Place reads it again for each helper.
        var mask = _cpuMask();
        log("gpu: the app's GPU scheduling " + Apply(Environment.ProcessId)
            + (mask != 0 ? $", its helpers on CPUs 0x{mask:X}" : ""));
        // Children come and go after us: checked after 2 seconds, then every 5.
        _timer = new System.Threading.Timer(_ => ApplyToChildren(), null,
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));
    }

    // Every new child gets the priority boost; the app's own helpers also
    // get the placement.
    static void ApplyToChildren()
    {
        try
        {
            var kids = Descendants(Environment.ProcessId);
            // Pids that are no longer descendants are dropped. A reused pid is then treated as a
            // new child.
            done.IntersectWith(kids);
            foreach (var p in kids)
                if (done.Add(p))
                {
                    var r = Apply(p);
                    string name = "";
                    try { using var pr = Process.GetProcessById(p); name = pr.ProcessName; }
                    catch { }
                    // An empty name (the process has already exited) never matches, so it gets no
                    // placement.
                    if (OwnHelpers.Contains(name, StringComparer.OrdinalIgnoreCase)) r += Place(p);
                    _log?.Invoke($"gpu: {name} (pid {p}) {r}");
                }
        }
        catch { }
    }

    public static string Apply(int pid)
    {
        var h = OpenProcess(ProcessSetInformation | ProcessQueryLimited, false, pid);
        if (h == 0) return "not changed (no access)";
        try
        {
            // Zero is success. REALTIME is tried first and HIGH only when REALTIME is refused.
            if (D3DKMTSetProcessSchedulingPriorityClass(h, Realtime) == 0) return "realtime";
            return D3DKMTSetProcessSchedulingPriorityClass(h, High) == 0
                ? "high (realtime refused)" : "not changed (refused)";
        }
        finally { CloseHandle(h); }
    }

    /// <summary>The app's own helpers back on all CPUs, only where the mask
    /// is still the one they were placed on.</summary>
    public static void ReleaseHelpers(ulong placed)
    {
        if (placed == 0) return;
        try
        {
            foreach (var pid in Descendants(Environment.ProcessId))
            {
                string name;
                try { using var pr = Process.GetProcessById(pid); name = pr.ProcessName; }
                catch { continue; }
                if (!OwnHelpers.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                var h = OpenProcess(ProcessSetInformation | ProcessQueryLimited, false, pid);
                if (h == 0) continue;
                try
                {
                    // Only a mask still equal to placed & sys is reset. Example: placed 0xFF00,
                    // sys 0xFFFF, cur 0xFF00 resets to 0xFFFF. A helper moved to 0x00F0 is left
                    // alone.
                    if (GetProcessAffinityMask(h, out var cur, out var sys) && cur == (placed & sys)
                        && SetProcessAffinityMask(h, sys))
                        _log?.Invoke($"gpu: {name} (pid {pid}) back on all CPUs (the die it was on is parked)");
                }
                finally { CloseHandle(h); }
            }
        }
        catch { }
    }

    /// <summary>
    /// Pids already boosted, so each child is handled once while it lives.
    /// </summary>
    static readonly HashSet<int> done = new();
    static Func<ulong> _cpuMask = () => 0UL;   // the helpers' CPUs, read live
    static readonly string[] OwnHelpers = { "msedgewebview2", "ffmpeg", "VELLETOR", "VellaVo" };

    static string Place(int pid)
    {
        var mask = _cpuMask();
        if (mask == 0) return "";
        var h = OpenProcess(ProcessSetInformation | ProcessQueryLimited, false, pid);
        if (h == 0) return ", CPUs not changed (no access)";
        try
        {
            if (!GetProcessAffinityMask(h, out var cur, out var sys)) return ", CPUs not changed";
            // The child inherited the app's placement, so nothing is set.
            if (cur == (mask & sys)) return $", CPUs 0x{(ulong)cur:X} (inherited)";
            // Already pinned elsewhere: its own choice, keep it.
            if (cur != sys) return $", CPUs already its own (0x{(ulong)cur:X})";
            var want = mask & sys;
            // The mask shares no CPU with the system's set, so nothing is changed.
            if (want == 0) return "";
            return SetProcessAffinityMask(h, (nuint)want)
                ? $", CPUs 0x{want:X} (the die without V-Cache)" : ", CPUs not changed (refused)";
        }
        finally { CloseHandle(h); }
    }

    /// <summary>All descendants of a process, by parent chains on one
    /// process snapshot.</summary>
    static List<int> Descendants(int root)
    {
        var parent = new Dictionary<int, int>();
        var snap = CreateToolhelp32Snapshot(0x2 /*TH32CS_SNAPPROCESS*/, 0);
        // A failed snapshot (0 or INVALID_HANDLE_VALUE) gives no descendants.
        if (snap == 0 || snap == new nint(-1)) return new();
        try
        {
            // dwSize must be set before Process32FirstW, or the walk fails.
            var pe = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (Process32FirstW(snap, ref pe))
                do { parent[(int)pe.th32ProcessID] = (int)pe.th32ParentProcessID; }
                while (Process32NextW(snap, ref pe));
        }
        finally { CloseHandle(snap); }
        var found = new List<int>();
        var wave = new List<int> { root };
        while (wave.Count > 0)
        {
            // Walked wave by wave from root. Example: root 100 → [200] → [300] → []. Self-parented
            // entries, pids already found and root itself are skipped, so a cycle of reused pids
            // cannot loop.
            var next = parent.Where(kv => wave.Contains(kv.Value) && kv.Key != kv.Value
                                          && !found.Contains(kv.Key) && kv.Key != root)
                             .Select(kv => kv.Key).ToList();
            found.AddRange(next);
            wave = next;
        }
        return found;
    }

    [DllImport("kernel32.dll")]
    static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool Process32FirstW(nint snap, ref ProcessEntry32 e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool Process32NextW(nint snap, ref ProcessEntry32 e);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ProcessEntry32
    {
        /// <summary>
        /// Field order and sizes follow PROCESSENTRY32W. th32DefaultHeapID is pointer-sized.
        /// </summary>
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// 260 UTF-16 characters, MAX_PATH.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }
}
