using System.Diagnostics;
using System.IO;
using System.Text;
using SynoNia.Core.Pinning;
using SynoNia.Win32;

namespace SynoNia.Services;

/// <summary>
/// --game-mode-test: what GAME MODE would do to every process running now, without changing any.
/// Writes one line per process to the file; the exit code is 0, or 1 when the list could not be
/// read.
/// </summary>
public static class GameModeTest
{
    public static int Run(string outPath)
    {
        var sb = new StringBuilder();
        try
        {
            var topo = LogicalProcessorInfo.Detect();
            var plan = CpuPlan.For(topo, new CpuPlanSettings());
            sb.AppendLine(plan.Explanation);
            var none = new HashSet<string>();
            foreach (var p in new ProcessTweaks().List().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                sb.AppendLine($"{p.Name} (pid {p.Pid}) {GameModeRules.Decide(p.Name, none, none)}"
                    + (p.CanChange ? "" : " [no access]") + $" CPUs {CpuPlan.Cpus(p.Mask)}");
            File.WriteAllText(outPath, sb.ToString());
            return 0;
        }
        catch (Exception ex)
        {
            sb.AppendLine("FAILED: " + ex);
            File.WriteAllText(outPath, sb.ToString());
            return 1;
        }
    }
}

/// <summary>
/// --game-mode-bench and --cpu-noise: how busy the game's CPUs are with everything else, with
/// GAME MODE off and then on, this app standing in for the game.
/// </summary>
public static class GameModeBench
{
    /// <summary>Measures for <paramref name="seconds"/> each way and writes both to the file.</summary>
    public static int Run(double seconds, string outPath)
    {
        var topo = LogicalProcessorInfo.Detect();
        var plan = CpuPlan.For(topo, new CpuPlanSettings());
        if (!plan.CanSplit)
        {
            File.WriteAllText(outPath, plan.Explanation + Environment.NewLine);
            return 1;
        }
        var off = Measure(plan.GameMask, seconds);
        var log = new StringBuilder();
        var mode = new GameModeEngine(new ProcessTweaks(), () => plan, line => log.AppendLine(line));
        var self = GameModeRules.Names([Process.GetCurrentProcess().ProcessName]);
        double on;
        try
        {
            mode.Tick(true, self, new HashSet<string>(), true);
            on = Measure(plan.GameMask, seconds);
        }
        finally { mode.RestoreAll(); }
        File.WriteAllText(outPath,
            $"{plan.Explanation}{Environment.NewLine}Game CPUs busy with others: off {off:F1} %, on {on:F1} %{Environment.NewLine}{log}");
        return 0;
    }

    /// <summary>How busy the game's CPUs are over <paramref name="seconds"/>; the exit code is
    /// that load in tenths of a percent.</summary>
    public static int Noise(double seconds)
    {
        var plan = CpuPlan.For(LogicalProcessorInfo.Detect(), new CpuPlanSettings());
        return (int)Math.Round(Measure(plan.CanSplit ? plan.GameMask : ulong.MaxValue, seconds) * 10);
    }

    /// <summary>The average load of the CPUs in the mask, from two counter reads.</summary>
    private static double Measure(ulong mask, double seconds)
    {
        var pdh = new PdhCounterSource();
        pdh.ReadCpus();
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        var rows = pdh.ReadCpus().Where(r => r.Cpu < 64 && (mask & (1UL << r.Cpu)) != 0).ToList();
        return rows.Count == 0 ? 0 : rows.Average(r => r.LoadPercent);
    }
}
