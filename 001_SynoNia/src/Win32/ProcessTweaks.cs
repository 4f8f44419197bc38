using System.Runtime.InteropServices;
using SynoNia.Core.Pinning;

namespace SynoNia.Win32;

/// <summary>GAME MODE's hands on other processes through kernel32 and the graphics kernel: their
/// CPUs, Efficiency mode (EcoQoS and idle priority) and GPU scheduling class. Every change first
/// checks the start time, so a recycled pid is never touched.</summary>
public sealed class ProcessTweaks : IProcessTweaks
{
    private const uint Th32csSnapProcess = 0x2;
    private const uint ProcessSetInformation = 0x0200, ProcessQueryLimited = 0x1000;
    private const uint IdlePriorityClass = 0x40, NormalPriorityClass = 0x20;
    private const int ProcessPowerThrottling = 4;
    private const uint ThrottleExecutionSpeed = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version, ControlMask, StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snap, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snap, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(nint h, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll")]
    private static extern bool GetProcessAffinityMask(nint h, out nuint process, out nuint system);
    [DllImport("kernel32.dll")]
    private static extern bool SetProcessAffinityMask(nint h, nuint mask);
    [DllImport("kernel32.dll")]
    private static extern bool SetPriorityClass(nint h, uint cls);
    [DllImport("kernel32.dll")]
    private static extern bool SetProcessInformation(nint h, int infoClass, ref PROCESS_POWER_THROTTLING_STATE info, uint size);
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTGetProcessSchedulingPriorityClass(nint h, out int cls);
    [DllImport("gdi32.dll")]
    private static extern int D3DKMTSetProcessSchedulingPriorityClass(nint h, int cls);

    public IReadOnlyList<RunningProcess> List()
    {
        var list = new List<RunningProcess>();
        var snap = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (snap == -1) return list;
        try
        {
            var e = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            for (var ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e))
            {
                var pid = (int)e.th32ProcessID;
                if (pid <= 4 || pid == Environment.ProcessId) continue;
                var name = e.szExeFile.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? e.szExeFile[..^4] : e.szExeFile;
                var h = OpenProcess(ProcessSetInformation | ProcessQueryLimited, false, pid);
                var canChange = h != 0;
                if (h == 0) h = OpenProcess(ProcessQueryLimited, false, pid);
                if (h == 0) continue;
                try
                {
                    if (!GetProcessTimes(h, out var started, out _, out _, out _)) continue;
                    GetProcessAffinityMask(h, out var mask, out var system);
                    list.Add(new RunningProcess(pid, name, started, mask, system, canChange, Parent: (int)e.th32ParentProcessID));
                }
                finally { CloseHandle(h); }
            }
        }
        finally { CloseHandle(snap); }
        return list;
    }

    public IReadOnlyList<RunningProcess> List(IReadOnlySet<string> leaveClosed) =>
        List().Where(p => !leaveClosed.Contains(p.Name.ToLowerInvariant())).ToList();

    public bool SetCpus(int pid, long started, ulong mask) => With(pid, started, h => SetProcessAffinityMask(h, (nuint)mask));

    public ulong CpusOf(int pid, long started)
    {
        ulong mask = 0;
        With(pid, started, h => { var ok = GetProcessAffinityMask(h, out var m, out _); mask = m; return ok; });
        return mask;
    }

    public bool SetQuiet(int pid, long started, bool quiet) => With(pid, started, h =>
    {
        var state = new PROCESS_POWER_THROTTLING_STATE
        {
            Version = 1,
            ControlMask = ThrottleExecutionSpeed,
            StateMask = quiet ? ThrottleExecutionSpeed : 0,
        };
        var ok = SetProcessInformation(h, ProcessPowerThrottling, ref state, (uint)Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
        return SetPriorityClass(h, quiet ? IdlePriorityClass : NormalPriorityClass) && ok;
    });

    /// <summary>D3DKMT classes: 0 idle, 1 below normal, 2 normal and up; mapped to 2, 1, 0.</summary>
    public int GpuClass(int pid, long started)
    {
        var result = -1;
        With(pid, started, h =>
        {
            if (D3DKMTGetProcessSchedulingPriorityClass(h, out var cls) != 0) return false;
            result = cls switch { 0 => 2, 1 => 1, _ => 0 };
            return true;
        });
        return result;
    }

    public bool SetGpuClass(int pid, long started, int cls) =>
        With(pid, started, h => D3DKMTSetProcessSchedulingPriorityClass(h, cls switch { 2 => 0, 1 => 1, _ => 2 }) == 0);

    /// <summary>Runs the change only on the same process: same pid and same start time.</summary>
    private static bool With(int pid, long started, Func<nint, bool> change)
    {
        var h = OpenProcess(ProcessSetInformation | ProcessQueryLimited, false, pid);
        if (h == 0) return false;
        try
        {
            return GetProcessTimes(h, out var now, out _, out _, out _) && now == started && change(h);
        }
        finally { CloseHandle(h); }
    }
}
