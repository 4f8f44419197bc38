/*
 * Reads the GPU driver, AMD chipset software and board and BIOS facts from HKLM into one
 * InstalledDrivers value. Read gets the best-ranked display adapter from ReadGpu, the first
 * matching uninstall entry from ReadChipset, and then the BIOS key's values. A missing key or
 * value gives an empty string or null instead of a failure.
 */
using System.Globalization;
using Microsoft.Win32;
using SynoNia.Core.Drivers;

namespace SynoNia.Win32;

/// <summary>Registry reads: GPU driver install records under the
/// display-adapter device class, AMD chipset software under Uninstall, and
/// the system's own board and BIOS facts.</summary>
public static class InstalledDriversReader
{
    const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public static InstalledDrivers Read()
    {
        var (gpuVendor, gpuName, gpuVer, gpuDriver) = ReadGpu();
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        var d = new InstalledDrivers
        {
            GpuVendor = gpuVendor,
            GpuName = gpuName,
            GpuDriverVersion = gpuVer,
            GpuDriverName = gpuDriver,
            ChipsetVersion = ReadChipset(),
        };
        // Board vendor is kept as read, while product and BIOS version are trimmed.
        d.BoardVendor = bios?.GetValue("BaseBoardManufacturer") as string ?? "";
        d.BoardProduct = (bios?.GetValue("BaseBoardProduct") as string ?? "").Trim();
        d.BiosVersion = (bios?.GetValue("BIOSVersion") as string ?? "").Trim();
        // Only an exact two-digit month, two-digit day, four-digit year form parses; any other
        // shape, or no value, leaves BiosDate null.
        d.BiosDate = DateOnly.TryParseExact(bios?.GetValue("BIOSReleaseDate") as string, "MM/dd/yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var bd) ? bd : null;
        return d;
    }

    /// <summary>Whether CPU 0's VendorIdentifier names AMD; false when it
    /// cannot be read.</summary>
    public static bool IsAmdCpu()
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        // Case-insensitive substring test; a missing key or value yields false.
        return (k?.GetValue("VendorIdentifier") as string)?.Contains("AMD", StringComparison.OrdinalIgnoreCase) ?? false;
    }

    static (GpuVendor vendor, string name, string version, string driverName) ReadGpu()
    {
        var candidates = new List<(int rank, GpuVendor v, string name, string ver, string drv)>();
        using var cls = Registry.LocalMachine.OpenSubKey(DisplayClass);
        foreach (var sub in cls?.GetSubKeyNames() ?? Array.Empty<string>())
        {
            // Only four-digit numeric subkeys are adapter entries; other names are skipped.
            if (sub.Length != 4 || !sub.All(char.IsAsciiDigit)) continue;
            try
            {
                using var k = cls!.OpenSubKey(sub);
                var desc = k?.GetValue("DriverDesc") as string ?? "";
                var ver = k?.GetValue("DriverVersion") as string ?? "";
                var prov = k?.GetValue("ProviderName") as string ?? "";
                // Entries with no description or version, or whose provider contains "Microsoft",
                // are not candidates.
                if (desc.Length == 0 || ver.Length == 0 || prov.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)) continue;
                var vendor = prov.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Nvidia
                    : prov.Contains("Advanced Micro", StringComparison.OrdinalIgnoreCase) || prov.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Amd
                    : prov.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Intel : GpuVendor.Unknown;
                // Rank: NVIDIA first, then Radeon RX and Arc ahead of other AMD and Intel adapters.
                int rank = vendor switch { GpuVendor.Nvidia => 0, GpuVendor.Amd => desc.Contains("RX", StringComparison.Ordinal) ? 1 : 3,
                    GpuVendor.Intel => desc.Contains("Arc", StringComparison.Ordinal) ? 2 : 4, _ => 5 };
                // Read for every vendor; empty when the value is absent.
                var gpuDriver = k?.GetValue("RadeonSoftwareVersion") as string ?? "";
                // A subkey that throws while being read is skipped by the catch below, and the
                // scan goes on.
                candidates.Add((rank, vendor, desc, ver, gpuDriver));
            }
            catch { }
        }
        // No usable adapter gives Unknown with empty name, version and driver.
        if (candidates.Count == 0) return (GpuVendor.Unknown, "", "", "");
        // OrderBy is stable, so equal ranks keep registry order. Example: an Intel non-Arc adapter
        // (rank 4) and an AMD "RX" adapter (rank 1) give the AMD one.
        var top = candidates.OrderBy(x => x.rank).First();
        return (top.v, top.name, top.ver, top.drv);
    }

    static string? ReadChipset()
    {
        // The native Uninstall key is searched before the WOW6432Node one.
        foreach (var root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                                     @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
        {
            using var u = Registry.LocalMachine.OpenSubKey(root);
            foreach (var sub in u?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                try
                {
                    using var k = u!.OpenSubKey(sub);
                    // The display name must equal "AMD Chipset Software" exactly, ignoring case.
                    if ((k?.GetValue("DisplayName") as string)?.Equals("AMD Chipset Software", StringComparison.OrdinalIgnoreCase) != true) continue;
                    // The first match ends the search, even when its DisplayVersion is missing and
                    // null is returned.
                    return k!.GetValue("DisplayVersion") as string;
                }
                catch { }
            }
        }
        return null;
    }
}
