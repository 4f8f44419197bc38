using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SynoNia.Win32;

/// <summary>Which CPUs Windows has parked right now, read from the
/// "Parking Status" counter of the "Processor Information" category, one
/// instance per CPU ("0,{cpu}").</summary>
public static partial class CoreParking
{
    static PerformanceCounterCategory? _category;

    /// <summary>Bit per parked group-0 CPU. 0 when nothing reads cleanly.</summary>
    public static ulong ParkedMask()
    {
        try
        {
            // Created on the first read and reused by later calls.
            _category ??= new PerformanceCounterCategory("Processor Information");
            var data = _category.ReadCategory();
            if (!data.Contains("Parking Status")) return 0;
            var inst = data["Parking Status"];
            ulong mask = 0;
            foreach (InstanceData d in inst.Values)
            {
                var m = Cpu().Match(d.InstanceName);
                // Only group-0 instances of the form "0,N" with N below 64 fit the ulong. For
                // example, "0,5" sets bit 5 (0x20).
                if (!m.Success || !int.TryParse(m.Groups[1].Value, out var cpu) || cpu >= 64) continue;
                // Any non-zero raw value counts as parked.
                if (d.RawValue != 0) mask |= 1UL << cpu;
            }
            return mask;
        }
        catch { return 0; }
    }

    [GeneratedRegex("^0,(\\d+)$")]
    private static partial Regex Cpu();
}
