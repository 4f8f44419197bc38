using SynoNia.Core.Topology;

namespace SynoNia.Core.Pinning;

/// <summary>Where the game and the background go. Three masks over logical cpus:
/// one for the game, one for everything else, and one for MelvitraHQ (0 = leave it alone).</summary>
public sealed record CpuPlan(ulong GameMask, ulong BackgroundMask, ulong MelvitraMask, string Explanation)
{
    /// <summary>Splitting needs both a game side and a background side.</summary>
    public bool CanSplit => GameMask != 0 && BackgroundMask != 0;

    /// <summary>
    /// Two paths: on a multi-die CPU with a pinnable extra-cache die the game gets that die;
    /// otherwise the last few physical cores become the background.
    /// </summary>
    public static CpuPlan For(Topology.Topology t, CpuPlanSettings s)
    {
        var all = t.AllCpusMask;
        ulong game, background;
        string why;

        if (t.CanPin && t.Ccds.Count >= 2)
        {
            // Masked with all so bits beyond the present CPUs never reach the plan.
            game = t.VCacheMask & all;
            background = all & ~game;
            why = $"The game gets {t.GameDieName} (CPUs {Cpus(game)}), everything else the other die (CPUs {Cpus(background)}).";
        }
        else
        {
            var cores = PhysicalCores(t);
            // The user's count is clamped to 1..3, so a zero or large setting still leaves at
            // least one core and never more than three.
            var leave = Math.Clamp(s.BackgroundCores, 1, 3);
            // Needs at least four cores and the background under half of them; e.g. 6 cores with
            // leave 3 fails because 3 >= 6/2.
            if (cores.Count < 4 || leave >= cores.Count / 2)
            {
                // Too few cores to give the game its own.
                return new CpuPlan(0, 0, s.Melvitra == MelvitraCores.Custom ? s.MelvitraCustomMask & all : 0,
                    "This CPU has too few cores to give the game its own: Game mode cannot help here.");
            }
            // Taking the last cores in core order keeps the game on the low-numbered CPUs; SMT
            // siblings move together because each entry is a whole core.
            background = cores.TakeLast(leave).Aggregate(0UL, (m, c) => m | c) & all;
            game = all & ~background;
            why = $"The game gets CPUs {Cpus(game)}, everything else " +
                  $"{(leave == 1 ? "the last core" : $"the last {leave} cores")} (CPUs {Cpus(background)}).";
        }

        // A custom mask with no bits on this machine falls back to the background mask instead of
        // producing an empty affinity.
        var melvitra = s.Melvitra switch
        {
            MelvitraCores.AllCores => 0UL,                            // 0 = leave MelvitraHQ alone
            MelvitraCores.Custom when (s.MelvitraCustomMask & all) != 0 => s.MelvitraCustomMask & all,
            _ => background,                                      // follow the background
        };

        return new CpuPlan(game, background, melvitra, why);
    }

    /// <summary>One mask of logical CPUs per physical core, in core order.</summary>
    public static List<ulong> PhysicalCores(Topology.Topology t)
    {
        if (t.CoreMasks.Count > 0)
        {
            // Cores with no bits inside the CPU mask are dropped, and sorting by lowest set bit
            // gives core order regardless of the input order.
            return t.CoreMasks.Where(m => (m & t.AllCpusMask) != 0)
                    .OrderBy(System.Numerics.BitOperations.TrailingZeroCount)
                    .ToList();
        }
        // Fallback without a core layout: assume siblings are adjacent pairs.
        var cores = new List<ulong>();
        // Mask 3 covers cpu and cpu+1; with an odd count the last core holds one CPU, e.g. 5 CPUs
        // give 0-1, 2-3, 4.
        for (var cpu = 0; cpu < t.LogicalCpuCount; cpu += 2) cores.Add((ulong)3 << cpu & t.AllCpusMask);
        return cores;
    }

    /// <summary>CPU list as range text: 0-11, 24-35.</summary>
    public static string Cpus(ulong mask)
    {
        var parts = new List<string>();
        var cpu = 0;
        while (cpu < 64)
        {
            if ((mask & (1UL << cpu)) == 0) { cpu++; continue; }
            var start = cpu;
            while (cpu + 1 < 64 && (mask & (1UL << (cpu + 1))) != 0) cpu++;
            parts.Add(start == cpu ? $"{start}" : $"{start}-{cpu}");
            cpu++;
        }
        return parts.Count == 0 ? "none" : string.Join(", ", parts);
    }

    /// <summary>Parses "0-11,24-35" into a CPU mask; null if it does not look like that.</summary>
    public static ulong? ParseCpus(string text, int logicalCpuCount)
    {
        ulong mask = 0;
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var range = part.Split('-', StringSplitOptions.TrimEntries);
            // Text like "1-2-3" splits into three pieces and is rejected; a single number is a
            // range of one.
            if (range.Length is < 1 or > 2) return null;
            if (!int.TryParse(range[0], out var from) || !int.TryParse(range[^1], out var to)) return null;
            // Rejects reversed ranges and CPUs outside both this machine and the 64-bit mask.
            if (from > to || from < 0 || to >= logicalCpuCount || to >= 64) return null;
            for (var cpu = from; cpu <= to; cpu++) mask |= 1UL << cpu;
        }
        // An empty or all-blank input yields no bits and returns null, so callers never receive a
        // zero mask.
        return mask == 0 ? null : mask;
    }
}
