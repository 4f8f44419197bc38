using SynoNia.Core.Pinning;
using SynoNia.Win32;

namespace SynoNia.Services;

/// <summary>
/// GAME MODE: while one of the games runs, every other process is moved to the background CPUs,
/// and the ones not known to need full speed are made quiet too. When the game ends, each change
/// is undone, and only where the process still is as Game mode left it.
/// </summary>
public sealed class GameModeEngine(IProcessTweaks tweaks, Func<CpuPlan> plan, Action<string> log)
{
    private readonly object _gate = new();
    private readonly List<GameModeChange> _changes = new();
    private bool _asleep;

    /// <summary>True while a game runs and Game mode has moved the others.</summary>
    public bool Active { get; private set; }

    /// <summary>What Game mode changed, process by process.</summary>
    public IReadOnlyList<GameModeChange> Changes
    {
        get { lock (_gate) return _changes.ToList(); }
    }

    /// <summary>True while Windows has parked every CPU of the background die.</summary>
    public bool OtherDieAsleep
    {
        get
        {
            var background = plan().BackgroundMask;
            return background != 0 && (CoreParking.ParkedMask() & background) == background;
        }
    }

    /// <summary>One pass: moves the processes not yet moved while <paramref name="gameRunning"/>,
    /// undoes everything once it is not.</summary>
    public void Tick(bool gameRunning, IReadOnlySet<string> games, IReadOnlySet<string> leaveAlone, bool efficiency)
    {
        var p = plan();
        // The app's own helpers leave a parked die at once.
        var asleep = OtherDieAsleep;
        if (asleep && !_asleep) GpuPriority.ReleaseHelpers(p.MelvitraMask);
        _asleep = asleep;

        if (!gameRunning || !p.CanSplit)
        {
            if (Active) RestoreAll();
            return;
        }
        lock (_gate)
        {
            if (!Active) log("game mode: a game runs, the other programs move to CPUs " + CpuPlan.Cpus(p.BackgroundMask));
            Active = true;
            foreach (var proc in tweaks.List(leaveAlone))
            {
                if (!proc.CanChange || _changes.Any(c => c.Pid == proc.Pid && c.Started == proc.Started)) continue;
                var action = GameModeRules.Decide(proc.Name, games, leaveAlone);
                if (action == GameModeAction.Leave) continue;
                var mask = p.BackgroundMask & proc.SystemMask;
                if (mask == 0 || !tweaks.SetCpus(proc.Pid, proc.Started, mask)) continue;
                var quiet = efficiency && action == GameModeAction.MoveQuiet && tweaks.SetQuiet(proc.Pid, proc.Started, true);
                var gpuWas = -1;
                if (quiet)
                {
                    gpuWas = tweaks.GpuClass(proc.Pid, proc.Started);
                    if (!tweaks.SetGpuClass(proc.Pid, proc.Started, 2)) gpuWas = -1;
                }
                _changes.Add(new GameModeChange(proc.Pid, proc.Started, proc.Name, proc.Mask, mask, quiet, gpuWas));
            }
        }
    }

    /// <summary>Everything back as it was, where it still is as Game mode left it.</summary>
    public void RestoreAll()
    {
        lock (_gate)
        {
            foreach (var c in _changes)
            {
                if (tweaks.CpusOf(c.Pid, c.Started) == c.NewMask) tweaks.SetCpus(c.Pid, c.Started, c.OldMask);
                if (c.Quiet) tweaks.SetQuiet(c.Pid, c.Started, false);
                if (c.GpuWas >= 0) tweaks.SetGpuClass(c.Pid, c.Started, c.GpuWas);
            }
            if (Active) log($"game mode: off, {_changes.Count} program(s) given back");
            _changes.Clear();
            Active = false;
        }
    }
}
