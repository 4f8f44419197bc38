using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SynoNia.Core.Topology;

/// <summary>
/// One cache group is one last-level cache domain - on AMD that is a CCD. L3 size is what
/// tells the V-Cache die from the frequency die.
/// </summary>
public sealed record CcdInfo(int Index, ulong Mask, long L3Bytes, int PhysicalCores, int LogicalCpus)
{
    /// <summary>
    /// The range check matters because a ulong shift by 64 or more wraps, so CPU 64 would otherwise
    /// test bit 0.
    /// </summary>
    public bool Contains(int cpu) => cpu is >= 0 and < 64 && (Mask & (1UL << cpu)) != 0;

    /// <summary>
    /// An empty mask gives 64 here and -1 for LastCpu; mask 0xFF00 gives 8 and 15.
    /// </summary>
    public int FirstCpu => BitOperations.TrailingZeroCount(Mask);

    public int LastCpu => 63 - BitOperations.LeadingZeroCount(Mask);
}

/// <summary>
/// What the machine's cores and caches look like. Fixed for the life of the boot.
/// </summary>
public sealed record Topology(
    IReadOnlyList<CcdInfo> Ccds,
    int LogicalCpuCount,
    ulong AllCpusMask)
{
    /// <summary>
    /// The die games are pinned to: the 3D V-Cache die, or on a two-die part whose dies share
    /// one L3 size, the first die (then <see cref="PreferredDieIsVCache"/> is false). Null when
    /// the CPU is single-CCD or has no usable cache asymmetry. Chosen from the relation between
    /// L3 sizes, never from a model name.
    /// </summary>
    public CcdInfo? VCacheCcd { get; init; }

    /// <summary>Whether <see cref="VCacheCcd"/> is really a 3D V-Cache die.</summary>
    public bool PreferredDieIsVCache { get; init; } = true;

    /// <summary>User-facing name of the die games are pinned to, empty when there is none.</summary>
    public string GameDieName =>
        VCacheCcd is null ? "" : PreferredDieIsVCache ? "the V-Cache die" : $"one die (CCD{VCacheCcd.Index})";

    /// <summary>
    /// False for every die when none was chosen.
    /// </summary>
    public bool IsGameDie(CcdInfo c) => VCacheCcd?.Index == c.Index;

    /// <summary>
    /// Why there is no die to prefer, in user-facing wording. Null when a die was chosen.
    /// </summary>
    public string? WhyCannotPin { get; init; }

    /// <summary>Mask for the V-Cache die, 0 when there is no pinnable pair.</summary>
    public ulong VCacheMask => VCacheCcd?.Mask ?? 0;

    /// <summary>
    /// A die chosen by position on an equal-L3 pair also counts as pinnable.
    /// </summary>
    public bool CanPin => VCacheCcd is not null;

    /// <summary>L3 size from which a die counts as carrying 3D V-Cache.</summary>
    public const long StackedL3Bytes = 64L * 1024 * 1024;

    /// <summary>
    /// Every core sits on a die with 3D V-Cache - single-CCD desktop parts (9800X3D/7800X3D and
    /// kin), where there is no frequency-die core left for anything to land on.
    /// </summary>
    public bool AllCoresHaveVCache => Ccds.Count > 0 && Ccds.All(c => c.L3Bytes >= StackedL3Bytes);

    /// <summary>
    /// With no chosen die, or one chosen only by position, this falls back to the 64 MiB threshold;
    /// otherwise only the chosen die counts.
    /// </summary>
    public bool IsVCacheDie(CcdInfo c) =>
        VCacheCcd is null || !PreferredDieIsVCache
            ? c.L3Bytes >= StackedL3Bytes
            : VCacheCcd.Index == c.Index;

    /// <summary>
    /// -1 when no CCD contains the CPU; with overlapping masks the first listed CCD wins.
    /// </summary>
    public int CcdOf(int cpu) => Ccds.FirstOrDefault(c => c.Contains(cpu))?.Index ?? -1;

    /// <summary>The logical CPUs of each physical core.</summary>
    public IReadOnlyList<ulong> CoreMasks { get; init; } = Array.Empty<ulong>();
}

/// <summary>
/// Parses the OS cache/processor topology records. Pure - callers supply the bytes.
/// </summary>
public static class CpuTopology
{
    /// <summary>
    /// Parses a GetLogicalProcessorInformationEx buffer: level-3 cache entries define CCDs;
    /// processor-core entries give each core's logical CPUs. The L3 CCDs are numbered by
    /// ascending mask (CCD0 = lowest logical CPU) - the index is only a display label.
    /// </summary>
    public static Topology Parse(ReadOnlySpan<byte> buffer, int logicalCpuCount)
    {
        var cacheUnified = new List<(long L3, ulong Mask)>();
        var coreCpuSets = new List<ulong>();

        int offset = 0;
        // Every record starts with an 8-byte header: relationship then total record size.
        while (offset + 8 <= buffer.Length)
        {
            int relationship = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(offset, 4));
            int size = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(offset + 4, 4));
            // A zero or negative size would never advance the offset, and an oversize one would
            // read past the buffer, so either ends the walk.
            if (size <= 0 || offset + size > buffer.Length) break;

            // PROCESSOR_RELATIONSHIP: GroupMask@32(8).
            // CACHE_RELATIONSHIP: Level@8, CacheSize@12(4), GroupMask@40(8).
            if (relationship == 0 /* RelationProcessorCore */ && size >= 40)
            {
                // Only the first group mask is read, so CPUs in other processor groups are not
                // seen.
                coreCpuSets.Add(BinaryPrimitives.ReadUInt64LittleEndian(buffer.Slice(offset + 32, 8)));
            }
            else if (relationship == 2 /* RelationCache */ && size >= 48 && buffer[offset + 8] == 3 /* L3 */)
            {
                // CacheSize is an unsigned 32-bit field, widened so sizes above 2 GiB stay
                // positive.
                var cacheSize = (long)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset + 12, 4));
                var mask = BinaryPrimitives.ReadUInt64LittleEndian(buffer.Slice(offset + 40, 8));
                cacheUnified.Add((cacheSize, mask));
            }
            offset += size;
        }

        return Build(cacheUnified, coreCpuSets, logicalCpuCount);
    }

    /// <summary>
    /// Builds a topology from already-decoded facts.
    /// CCD index = ascending mask order; the V-Cache CCD is the one with the largest L3 when
    /// the L3 sizes differ.
    /// </summary>
    public static Topology Build(
        IReadOnlyList<(long L3, ulong Mask)> l3,
        IReadOnlyList<ulong> cores,
        int logicalCpuCount)
    {
        // Dies are ordered by their lowest CPU, so the die holding CPU 0 is CCD0. PhysicalCores
        // counts cores whose mask touches the die: with two threads per core, mask 0xFFFF gives 8
        // cores and 16 logical CPUs.
        var ccds = l3.OrderBy(g => BitOperations.TrailingZeroCount(g.Mask))
            .Select((g, i) => new CcdInfo(
                i, g.Mask, g.L3, cores.Count(c => (c & g.Mask) != 0), BitOperations.PopCount(g.Mask)))
            .ToList();

        // All 64 CPUs is a full ulong: a shift by 64 would wrap to a shift by 0.
        var allMask = logicalCpuCount >= 64 ? ulong.MaxValue : (1UL << logicalCpuCount) - 1;

        CcdInfo? vcache = null;
        string? why = null;
        var preferOnVCache = true;

        // Zero or one L3 domain: nothing to choose between, so only the reason is set.
        if (ccds.Count < 2)
        {
            why = ccds.Count == 1 && ccds[0].L3Bytes >= Topology.StackedL3Bytes
                ? "This CPU has one die and every core on it has 3D V-Cache (like a 9800X3D or 7800X3D): there is no wrong die, so nothing needs pinning."
                : "This CPU has one die and no 3D V-Cache die to prefer, so there is nothing to pin.";
        }
        else
        {
            // Only the two largest L3 sizes are compared; a tie between them means no single die
            // stands out.
            var byL3 = ccds.OrderByDescending(c => c.L3Bytes).ToList();
            // The equal-L3 pin applies to exactly two dies, each with at least 6 cores; three or
            // more tied dies, or a smaller die, fall through to the next branch and get a reason.
            if (byL3[0].L3Bytes == byL3[1].L3Bytes && ccds.Count == 2 &&
                ccds.All(c => c.PhysicalCores >= 6))
            {
                // Two identical-L3 dies of six or more cores each: pin to the first die,
                // which is not known to be a V-Cache die.
                vcache = ccds[0];
                // Marks the choice as positional, so IsVCacheDie and GameDieName don't call it
                // V-Cache.
                preferOnVCache = false;
            }
            else if (byL3[0].L3Bytes == byL3[1].L3Bytes)
            {
                // The wording depends on whether the shared size reaches the 64 MiB stacked
                // threshold.
                why = byL3[0].L3Bytes >= Topology.StackedL3Bytes
                    ? "Both dies have the same L3 size and every core has 3D V-Cache: there is no wrong die to avoid."
                    : "Both CCDs have the same L3 size: there is no V-Cache die to prefer.";
            }
            else
            {
                // The top L3 is strictly larger than the runner-up here, so the choice is unique.
                vcache = byL3[0]; // byL3 is sorted descending
            }
        }

        return new Topology(ccds, logicalCpuCount, allMask)
        {
            VCacheCcd = vcache,
            WhyCannotPin = why,
            PreferredDieIsVCache = preferOnVCache,
            CoreMasks = cores.ToList(),
        };
    }
}
