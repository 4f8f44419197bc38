namespace SynoNia.Core.Drivers;

/// <summary>
/// The drivers and firmware Windows has on record: the main video card's driver, the AMD chipset
/// software, and the board and BIOS. Empty text when a value is not on record.
/// </summary>
public sealed class InstalledDrivers
{
    public GpuVendor GpuVendor { get; set; }
    public string GpuName { get; set; } = "";
    /// <summary>The Windows driver version, e.g. 32.0.15.6094.</summary>
    public string GpuDriverVersion { get; set; } = "";
    /// <summary>The vendor's own release name (AMD's software version); empty when none.</summary>
    public string GpuDriverName { get; set; } = "";
    /// <summary>Null when the AMD chipset software is not installed.</summary>
    public string? ChipsetVersion { get; set; }
    public string BoardVendor { get; set; } = "";
    public string BoardProduct { get; set; } = "";
    public string BiosVersion { get; set; } = "";
    public DateOnly? BiosDate { get; set; }
}
