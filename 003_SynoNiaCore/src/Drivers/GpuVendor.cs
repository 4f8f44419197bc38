namespace SynoNia.Core.Drivers;

/// <summary>The GPU maker, so the drivers screen can point to the right vendor's driver page.</summary>
public enum GpuVendor { Unknown, Nvidia, Amd, Intel }
