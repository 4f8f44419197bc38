using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Pinning;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>
/// The CPU panel: this processor's dies and caches, which one games go to, and how the cores
/// are split between the game, the background and MELVITRA HQ.
/// </summary>
public sealed class CpuInfoViewModel : ObservableObject
{
    public CpuInfoViewModel(AppServices s)
    {
        var t = s.Topology;
        Summary = t.CanPin
            ? $"{t.Ccds.Count} dies, {t.LogicalCpuCount} CPUs. Games go to {t.GameDieName}."
            : $"{t.LogicalCpuCount} CPUs. " + (t.AllCoresHaveVCache ? "Every core has 3D V-Cache: nothing to pin." : t.WhyCannotPin ?? "Nothing to pin.");
        // One line per die, e.g. "CCD0 · CPUs 0-15 · 8 cores · 96 MB L3 · games".
        Dies = t.Ccds.Select(c => $"CCD{c.Index} · CPUs {CpuPlan.Cpus(c.Mask)} · {c.PhysicalCores} cores · {c.L3Bytes >> 20} MB L3"
            + (t.IsGameDie(c) ? " · games" : "")).ToList();
        Plan = s.CpuPlan.Explanation;
    }

    public string Summary { get; }
    public IReadOnlyList<string> Dies { get; }
    public string Plan { get; }
}
