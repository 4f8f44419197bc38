using System.Diagnostics;

namespace SynoNia;

/// <summary>How long the start took to reach each milestone, one log line per milestone, the
/// first time only.</summary>
public static class StartupClock
{
    private static readonly HashSet<string> Marked = new();

    public static void Mark(string milestone)
    {
        lock (Marked)
            if (!Marked.Add(milestone)) return;
        double seconds;
        using (var self = Process.GetCurrentProcess()) seconds = (DateTime.Now - self.StartTime).TotalSeconds;
        App.Services?.Log.Log($"start: {milestone} after {seconds:F1} s");
    }
}
