using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace SynoNia.Services;

// The startup task version one installed.
public static partial class LegacyTask
{
    public const string TaskName = "Pin games to X3D CCD";

    // The task's state, or null when there is no such task (which is the normal state).
    public static string? QueryStatus()
    {
        try
        {
            ProcessStartInfo psi = new(Sys("schtasks.exe"), $"/Query /TN \"{TaskName}\" /FO LIST")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using Process p = Process.Start(psi)!;
            string output = p.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, so a full pipe cannot stall schtasks. If
            // it has not exited in 5 s, ExitCode throws and the catch reports no task.
            p.WaitForExit(5000);
            if (p.ExitCode != 0) return null;                       // "cannot find the file", normally
            Match m = StatusLine().Match(output);
            // "Unknown" means the task exists but no Status line matched.
            return m.Success ? m.Groups[1].Value : "Unknown";
        }
        catch { return null; }
    }

    /// <summary>
    /// True for any status, including "Disabled" and "Unknown".
    /// </summary>
    public static bool Exists() => QueryStatus() != null;

    // The task is there and not disabled.
    public static bool IsActive()
        => QueryStatus() is { } s && !s.Equals("Disabled", StringComparison.OrdinalIgnoreCase);

    // End it, then turn it off, elevated in one prompt.
    public static bool TryDisableElevated()
    {
        try
        {
            string sch = Sys("schtasks.exe");
            // "&" runs /Change even when /End fails because the task is not running. The exit code
            // is that of /Disable.
            string cmd = $"\"{sch}\" /End /TN \"{TaskName}\" & \"{sch}\" /Change /TN \"{TaskName}\" /Disable";
            // Absolute paths and System32 as the working folder: only cmd and the task's two
            // commands get run, whatever is around.
            ProcessStartInfo psi = new(Sys("cmd.exe"), $"/c \"{cmd}\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Environment.SystemDirectory };
            using Process? p = Process.Start(psi);
            if (p == null) return false;
            if (!p.WaitForExit(30000)) return false;
            return p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }     // prompt refused
    }

    private static string Sys(string exe) => Path.Combine(Environment.SystemDirectory, exe);

    /// <summary>
    /// Captures the single non-space token after "Status:".
    /// </summary>
    [GeneratedRegex(@"Status:\s*(\S+)")] private static partial Regex StatusLine();
}
