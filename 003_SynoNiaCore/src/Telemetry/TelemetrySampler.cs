using SynoNia.Core.Games;
using SynoNia.Core.Pinning;
using SynoNia.Core.Topology;

namespace SynoNia.Core.Telemetry;

public sealed record GameStatus(string Name, int Pid, ulong Affinity, bool PinnedToVCache, bool Foreground, double CpuPercent, string? Error);

public sealed record Snapshot(
    DateTimeOffset At,
    IReadOnlyList<CpuSample> Cpus,
    IReadOnlyList<CcdSummary> Ccds,
    double CpuTotal,
    long RamUsedBytes,
    long RamTotalBytes,
    long? VramUsedBytes,
    long? VramTotalBytes,
    GameStatus? Game,
    bool CountersAvailable,
    GpuStats? Gpu = null,
    CpuSensors? CpuSensors = null);

// One CPU's counter row. EffectiveMhz is the average clock the Fluent Core tile reports
// (% Processor Performance x nominal frequency), or 0 when the counter is unavailable.
public sealed record CpuCounterRow(int Cpu, double LoadPercent, bool Parked, double EffectiveMhz = 0);

public sealed class TelemetrySampler(
    ICounterSource counters,
    IForegroundSource foreground,
    IProcessControl proc,
    IProcessCpuSource cpu,
    Topology.Topology topo,
    IGpuSource? gpu = null,
    ICpuSensorSource? cpuSensors = null)
{
    private readonly object _gate = new();

    /// <summary>
    /// Serialises ticks so concurrent callers never interleave reads from the shared sources.
    /// </summary>
    public Snapshot Sample(GameEntry? game) { lock (_gate) return SampleNow(game); }

    private Snapshot SampleNow(GameEntry? game)
    {
        IReadOnlyList<CpuCounterRow> counterRows = counters.Available ? counters.ReadCpus() : [];
        // ToDictionary throws on a duplicate Cpu, so the counter source must report each logical
        // CPU once; the per-CCD clock lookup below relies on every sampled CPU having an entry
        // here.
        var byCpu = counterRows.ToDictionary(r => r.Cpu, r => r);

        var cpus = counterRows
            .Select(r => new CpuSample(r.Cpu, topo.CcdOf(r.Cpu), Math.Clamp(r.LoadPercent, 0, 100), r.Parked))
            .OrderBy(c => c.Cpu).ToList();

        var ccds = topo.Ccds.Select(c =>
        {
            var members = cpus.Where(x => x.Ccd == c.Index).ToList();

            // Average effective clock over this CCD's CPUs, counting only those whose clock is
            // known (> 0). Mirrors the Fluent Core tile, which averages displayed cores.
            var mhz = members.Select(x => byCpu[x.Cpu].EffectiveMhz).Where(m => m > 0).ToList();

            // When pinning is possible the flag marks the die games are sent to; otherwise it
            // marks the V-Cache die.
            return new CcdSummary(c.Index, topo.CanPin ? topo.IsGameDie(c) : topo.IsVCacheDie(c),
                                  members.Count == 0 ? 0 : members.Average(x => x.Load),
                                  members.Count(x => x.Parked), c.LogicalCpus, c.L3Bytes,
                                  mhz.Count == 0 ? 0 : mhz.Average());
        }).ToList();

        var (ramUsed, ramTotal) = counters.ReadRam();

        // Dedicated VRAM: prefer the GPU source's reading, and fall back to the counter
        // source for whichever value it didn't provide.
        GpuStats? gpuStats = null;
        // A failing GPU source is treated as absent, so one bad read never loses the rest of the
        // snapshot.
        try { gpuStats = gpu?.Read(); } catch { gpuStats = null; }

        long? vramUsed = gpuStats?.VramUsedBytes, vramTotal = gpuStats?.VramTotalBytes;

        if (vramUsed == null || vramTotal == null)
        {
            var (u, t) = counters.ReadVram();

            // Each value falls back separately: a GPU reading with used but no total still takes
            // only the total from the counters.
            vramUsed ??= u; vramTotal ??= t;
        }

        // CPU package temperature + power from the ring-0 driver, when installed. Read every tick
        // so the cached service reading stays fresh; null when the driver isn't available.
        CpuSensors? sensors = null;
        try { sensors = cpuSensors?.Read(); } catch { sensors = null; }

        GameStatus? gs = null;

        if (game is not null && game.ProcessName.Length > 0)
        {
            var procs = proc.FindByName(game.ProcessName);
            var main = procs.FirstOrDefault();

            if (main is not null)
            {
                int fg = foreground.ForegroundPid();
                // Every game now pinned to the V-Cache CCD runs on the game die.
                bool pinned = main.Error is null && topo.CanPin && main.Mask == topo.VCacheMask;

                gs = new GameStatus(game.Name, main.Pid, main.Mask, pinned,
                    procs.Any(x => x.Pid == fg), cpu.CpuPercent(main.Pid), main.Error);
            }
        }

        // An empty CPU list yields a total of 0 and marks counters unavailable, so a zero load
        // isn't mistaken for idle.
        return new Snapshot(DateTimeOffset.Now, cpus, ccds,
                            cpus.Count == 0 ? 0 : cpus.Average(c => c.Load),
                            ramUsed, ramTotal, vramUsed, vramTotal, gs, counters.Available && cpus.Count > 0, gpuStats, sensors);
    }
}
