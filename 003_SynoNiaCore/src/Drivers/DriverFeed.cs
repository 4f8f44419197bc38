namespace SynoNia.Core.Drivers;

/// <summary>
/// The newest driver release known for a video card maker: its version and where to get it.
/// </summary>
public sealed record DriverFeed(GpuVendor Vendor, string Version, string Url);
