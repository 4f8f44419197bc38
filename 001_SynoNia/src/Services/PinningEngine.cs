using SynoNia.Core.Games;
using SynoNia.Core.Topology;
using SynoNia.Win32;

namespace SynoNia.Services;

/// <summary>One change of a game's CPUs: from which mask to which, and why it failed if it did.</summary>
public sealed record PinAction(string Game, int Pid, ulong From, ulong To, string? Error);

/// <summary>
/// Puts every running game that is switched on onto the extra-cache die, and gives games all
/// cores back on request. A process that refused once is left alone from then on.
/// </summary>
public sealed class PinningEngine(Kernel32ProcessControl proc, Topology topo)
{
    private readonly HashSet<int> _denied = new();

    /// <summary>While paused, nothing is pinned.</summary>
    public bool Paused { get; set; }

    /// <summary>True when Windows refused to change this process.</summary>
    public bool IsDenied(int pid)
    {
        lock (_denied) return _denied.Contains(pid);
    }

    /// <summary>One pass over the games; only what changed is returned.</summary>
    public IReadOnlyList<PinAction> Tick(IEnumerable<GameEntry> games)
    {
        if (Paused || !topo.CanPin) return [];
        var actions = new List<PinAction>();
        foreach (var g in games)
        {
            if (!g.Enabled || g.ProcessName.Length == 0) continue;
            foreach (var p in proc.FindByName(g.ProcessName))
            {
                if (p.Error is not null || p.Mask == topo.VCacheMask || IsDenied(p.Pid)) continue;
                var error = proc.SetMask(p.Pid, topo.VCacheMask);
                if (error is not null) lock (_denied) _denied.Add(p.Pid);
                actions.Add(new PinAction(g.Name, p.Pid, p.Mask, topo.VCacheMask, error));
            }
        }
        return actions;
    }

    /// <summary>Every running process of these games back on all CPUs.</summary>
    public IEnumerable<PinAction> ReleaseAll(IEnumerable<GameEntry> games)
    {
        var actions = new List<PinAction>();
        foreach (var g in games)
        {
            if (g.ProcessName.Length == 0) continue;
            foreach (var p in proc.FindByName(g.ProcessName))
            {
                if (p.Error is not null || p.Mask == topo.AllCpusMask) continue;
                actions.Add(new PinAction(g.Name, p.Pid, p.Mask, topo.AllCpusMask, proc.SetMask(p.Pid, topo.AllCpusMask)));
            }
        }
        return actions;
    }
}
