/*
 * Immutable records hold GPU statistics and CPU package and per-core readings; a null field means
 * the value was not measured.
 */
using System;
using System.Collections.Generic;

namespace SynoNia.Core.Telemetry;

public sealed record GpuStats(
    string Name,
    int? TemperatureC,
    int? LoadPercent,
    double? PowerWatts,
    int? CoreMhz,
    int? MemoryMhz,
    long? VramUsedBytes,
    long? VramTotalBytes,
    int? FanPercent
);

public sealed record CpuCoreReading(int Index, double? TempC, double? Mhz);

public sealed record CpuSensors(
    DateTimeOffset At,
    double? PackageTempC,
    double? PackagePowerWatts,
    string Source,
    string? Error,
    double? PackagePowerLimitWatts = null,   // package power limit, W
    IReadOnlyList<CpuCoreReading>? Cores = null)   // per-core temp/clock (null = unavailable)
{
    /// <summary>
    /// Fresh means under six seconds old: a reading aged exactly 6 s is stale, and an `At` in the
    /// future counts as fresh.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) => now - At < TimeSpan.FromSeconds(6);
}
