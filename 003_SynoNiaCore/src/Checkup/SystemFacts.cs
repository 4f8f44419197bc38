using System.Collections.Generic;
using SynoNia.Core.Drivers;

namespace SynoNia.Core.Checkup;

/// <summary>
/// A read of the machine that is not a process, a registry key or something <see cref="Settings"/>
/// owns.
/// <para>
/// Every probe is best effort: <c>null</c> means "could not read", it is never a guess, and a
/// facts object is never a thing that fails on its behalf. Run once per check-up click, never
/// inside a cycle.
/// </para>
/// </summary>
public sealed record SystemFacts
{
    /// <summary>Windows build number.</summary>
    public required int WindowsBuild { get; init; }
    /// <summary>Game Mode on or off for the current user; <c>null</c> is "never set", which is on now.</summary>
    public bool? GameModeOn { get; init; }
    /// <summary>Two or more CCDs, one of them carrying the V-Cache.</summary>
    public required bool DualCcdX3d { get; init; }
    /// <summary>The Xbox Game Bar app is present.</summary>
    public bool? GameBarInstalled { get; init; }
    /// <summary>The AMD V-Cache driver is present; <c>null</c> when it could not be read.</summary>
    public bool? VCacheDriver { get; init; }
    /// <summary>PPM provisioning state; <c>null</c> when the probe did not finish.</summary>
    public bool? PpmProvisioning { get; init; }
    /// <summary>The power plan the machine actually uses; <c>null</c> when the active scheme can't be read.</summary>
    public System.Guid? PowerPlan { get; init; }
    /// <summary>The plan's name (empty when it isn't known).</summary>
    public required string PowerPlanName { get; init; } = "";
    /// <summary>HAGS is capable — modern video card and WDDM 2.7+. The toggle only matters when this is true.</summary>
    public bool? HagsSupported { get; init; }
    /// <summary>HAGS is on.</summary>
    public bool? HagsEnabled { get; init; }
    /// <summary>Memory Integrity (HVCI) is running.</summary>
    public bool? MemoryIntegrityOn { get; init; }
    /// <summary>An Nvidia adapter is present.</summary>
    public bool NvidiaGpu { get; init; }
    /// <summary>BAR1 aperture in bytes.</summary>
    public long? Bar1Bytes { get; init; }
    /// <summary>Total VRAM in bytes.</summary>
    public long? VramBytes { get; init; }
    /// <summary>The Nvidia app's version.</summary>
    public System.Version? NvidiaAppVersion { get; init; }
    /// <summary>The installed memory modules.</summary>
    public required IReadOnlyList<MemoryModule> Memory { get; init; } = [];
    /// <summary>Every attached desktop, primary first.</summary>
    public required IReadOnlyList<ScreenMode> Screens { get; init; } = [];
    /// <summary>Recent video driver crashes.</summary>
    public required IReadOnlyList<DriverCrash> DriverCrashes { get; init; }
    /// <summary>Where the application event log already reaches, so acknowledging moves it.</summary>
    public DateTimeOffset? CrashesSeenUntil { get; init; }
    /// <summary>Run-key value names present at startup.</summary>
    public required IReadOnlySet<string> BootTweaksPresent { get; init; }
    /// <summary>The installed drivers, or <c>null</c> when they could not be read.</summary>
    public InstalledDrivers? Drivers { get; init; }
    /// <summary>The release to offer, or <c>null</c> when there is nothing to judge it by.</summary>
    public DriverFeed? Feed { get; init; }
    /// <summary>Driver release notices are on; on by default.</summary>
    public bool DriverNoticesOn { get; init; } = true;
    /// <summary>The machine runs on an AMD processor.</summary>
    public bool AmdCpu { get; init; }
}
