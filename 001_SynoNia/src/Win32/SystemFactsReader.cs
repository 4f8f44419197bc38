using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using SynoNia.Core.Checkup;
using SynoNia.Core.Telemetry;
using SynoNia.Core.Topology;

namespace SynoNia.Win32;

/// <summary>
/// The check-up's read of the machine: Windows settings in the registry, the power plan, the
/// graphics card, the memory sticks (SMBIOS), the screens and recent display driver crashes.
/// Every probe is best effort; what cannot be read stays null or empty.
/// </summary>
public static class SystemFactsReader
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    const int DisplayAttached = 0x1, DisplayPrimary = 0x4, EnumCurrentSettings = -1;
    const uint Rsmb = 0x52534D42;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplayDevicesW(string? device, uint index, ref DISPLAY_DEVICE dd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettingsW(string device, int mode, ref DEVMODE dm);
    [DllImport("kernel32.dll")] static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[]? buffer, uint size);
    [DllImport("powrprof.dll")] static extern uint PowerGetActiveScheme(nint root, out nint scheme);
    [DllImport("powrprof.dll")] static extern uint PowerSetActiveScheme(nint root, ref Guid scheme);
    [DllImport("powrprof.dll")] static extern uint PowerReadFriendlyName(nint root, ref Guid scheme, nint sub, nint setting, byte[]? buffer, ref uint size);
    [DllImport("kernel32.dll")] static extern nint LocalFree(nint mem);

    public static SystemFacts Read(Topology topo, NvmlGpuSource gpu, IReadOnlySet<string>? bootTweaks)
    {
        GpuStats? card = null;
        try { card = gpu.Read(); } catch { }
        var (plan, planName) = ReadPowerPlan();
        var (hagsSupported, hagsEnabled) = Try(Hags.Read, (null, null));
        return new SystemFacts
        {
            WindowsBuild = Environment.OSVersion.Version.Build,
            GameModeOn = Try(() => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\GameBar")?.GetValue("AutoGameModeEnabled") is int v ? v != 0 : (bool?)null, null),
            DualCcdX3d = topo.CanPin && topo.Ccds.Count >= 2,
            GameBarInstalled = Try(() => (bool?)(Registry.ClassesRoot.OpenSubKey("ms-gamebar") is not null), null),
            VCacheDriver = Try(() => (bool?)(Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\amd3dvcache") is not null), null),
            PowerPlan = plan,
            PowerPlanName = planName,
            HagsSupported = hagsSupported,
            HagsEnabled = hagsEnabled,
            MemoryIntegrityOn = Try(() => Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity")?.GetValue("Enabled") is int v ? v == 1 : (bool?)null, null),
            NvidiaGpu = card is not null,
            Bar1Bytes = Try(gpu.ReadBar1, null),
            VramBytes = card?.VramTotalBytes,
            Memory = Try(ReadMemory, []),
            Screens = Try(ReadScreens, []),
            DriverCrashes = Try(ReadCrashes, []),
            BootTweaksPresent = bootTweaks ?? new HashSet<string>(),
        };
    }

    /// <summary>The active power plan and its name; (null, "") when it cannot be read.</summary>
    public static (Guid? current, string name) ReadPowerPlan()
    {
        try
        {
            if (PowerGetActiveScheme(0, out var p) != 0) return (null, "");
            var guid = Marshal.PtrToStructure<Guid>(p);
            LocalFree(p);
            uint size = 0;
            PowerReadFriendlyName(0, ref guid, 0, 0, null, ref size);
            var buffer = new byte[size];
            var name = size > 0 && PowerReadFriendlyName(0, ref guid, 0, 0, buffer, ref size) == 0
                ? Encoding.Unicode.GetString(buffer).TrimEnd('\0') : "";
            return (guid, name);
        }
        catch { return (null, ""); }
    }

    public static bool SetPowerPlan(Guid plan)
    {
        try { return PowerSetActiveScheme(0, ref plan) == 0; }
        catch { return false; }
    }

    static IReadOnlyList<MemoryModule> ReadMemory()
    {
        var size = GetSystemFirmwareTable(Rsmb, 0, null, 0);
        if (size == 0) return [];
        var buffer = new byte[size];
        return GetSystemFirmwareTable(Rsmb, 0, buffer, size) == size ? SmbiosMemory.Parse(buffer) : [];
    }

    /// <summary>Attached screens, primary first, with the current and the highest refresh rate at
    /// the current size.</summary>
    static IReadOnlyList<ScreenMode> ReadScreens()
    {
        var list = new List<(bool Primary, ScreenMode Mode)>();
        var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        for (uint i = 0; EnumDisplayDevicesW(null, i, ref dd, 0); i++, dd.cb = Marshal.SizeOf<DISPLAY_DEVICE>())
        {
            if ((dd.StateFlags & DisplayAttached) == 0) continue;
            var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
            if (!EnumDisplaySettingsW(dd.DeviceName, EnumCurrentSettings, ref dm)) continue;
            int width = dm.dmPelsWidth, height = dm.dmPelsHeight, current = dm.dmDisplayFrequency, max = current;
            for (var m = 0; EnumDisplaySettingsW(dd.DeviceName, m, ref dm); m++)
                if (dm.dmPelsWidth == width && dm.dmPelsHeight == height) max = Math.Max(max, dm.dmDisplayFrequency);
            list.Add(((dd.StateFlags & DisplayPrimary) != 0, new ScreenMode(dd.DeviceString, current, max)));
        }
        return list.OrderByDescending(x => x.Primary).Select(x => x.Mode).ToList();
    }

    /// <summary>Display driver resets (event 4101) in the System log, newest first, last 30 days.</summary>
    static IReadOnlyList<DriverCrash> ReadCrashes()
    {
        var query = new EventLogQuery("System", PathType.LogName,
            "*[System[(EventID=4101) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]") { ReverseDirection = true };
        var list = new List<DriverCrash>();
        using var reader = new EventLogReader(query);
        for (var e = reader.ReadEvent(); e is not null && list.Count < 50; e = reader.ReadEvent())
            using (e)
            {
                string message = "";
                try { message = e.FormatDescription() ?? ""; } catch { }
                list.Add(new DriverCrash(e.TimeCreated ?? DateTime.Now, e.ProviderName ?? "", e.Id) { Message = message });
            }
        return list;
    }

    static T Try<T>(Func<T> read, T fallback)
    {
        try { return read(); } catch { return fallback; }
    }
}
