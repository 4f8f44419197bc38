using System.Diagnostics;
using System.IO;
using System.Reflection;
using SynoNia.Core.Logging;
using SynoNia.Core.Storage;

namespace SynoNia.Services;

/// <summary>
/// The small program that reads the CPU's own sensors (AMD's public SDK), which are
/// what makes the watts and the temperature come out right. It is carried inside this
/// exe and unpacked when it is needed, rather than shipped as a second file for the
/// updater and the portable zip to forget.
/// </summary>
public static class SensorHelper
{
    public const string TaskName = "MELVITRA HQ Helper";
    /// <summary>
    /// The older task is still ended and deleted by TryDisableElevated and checked by OnlyOldTask.
    /// </summary>
    public const string OldTaskName = "MELVITRA X3D Sensors";
    public const string ExeName = "SPKRHQHelper.exe";

    /// <summary>
    /// The resource is read once, on first use; the value is null when this build carries no
    /// helper.
    /// </summary>
    private static readonly Lazy<byte[]?> _embedded = new(() =>
    {
        using var s = typeof(SensorHelper).Assembly.GetManifestResourceStream(ExeName);
        if (s == null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    });

    /// <summary>Where the helper is installed by Enable.</summary>
    public static string InstalledDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "MELVITRA", "SPKRHQ", "helper");

    public static string InstalledExe => Path.Combine(InstalledDir, ExeName);

    /// <summary>True when a build of this app carries the helper executable.</summary>
    public static bool IsAvailable =>
        typeof(SensorHelper).Assembly.GetManifestResourceInfo(ExeName) is not null;

    /// <summary>True while a helper process (current or older name) is running.</summary>
    public static bool IsRunning =>
        AnyRunning("SPKRHQHelper") || AnyRunning("RentaTroSensors");

    private static bool AnyRunning(string name)
    {
        var found = Process.GetProcessesByName(name);
        // Only the count is needed, so the process objects are disposed right away.
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }

    /// <summary>Always the real folder, whatever the launch was redirected away from.</summary>
    private static string Sys(string exe) => Path.Combine(Environment.SystemDirectory, exe);

    /// <summary>Is its task registered and its file in place.</summary>
    public static bool IsInstalled() => TaskExists(TaskName) && File.Exists(InstalledExe);

    /// <summary>Only the older task is registered.</summary>
    public static bool OnlyOldTask() => !TaskExists(TaskName) && TaskExists(OldTaskName);

    /// <summary>
    /// Taken from the "HelperVersion" assembly metadata. When it is missing or unparsable the
    /// result is 0.0.0, which any installed version meets.
    /// </summary>
    public static Version CarriedVersion { get; } = Version.TryParse(
        typeof(SensorHelper).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "HelperVersion")?.Value, out var v) ? v : new Version(0, 0, 0);

    /// <summary>
    /// Installed and at least as new as the one this app carries, decided from the
    /// installed file's version.
    /// </summary>
    public static bool IsUpToDate()
    {
        try
        {
            // A build that carries no helper never counts as up to date.
            if (!IsAvailable || !File.Exists(InstalledExe)) return false;
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(InstalledExe).FileVersion, out var installed))
                return false;
            return new Version(installed.Major, installed.Minor, Math.Max(installed.Build, 0))
                >= new Version(CarriedVersion.Major, CarriedVersion.Minor, Math.Max(CarriedVersion.Build, 0));
        }
        catch { return false; }
    }

    private static bool TaskExists(string name)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Sys("schtasks.exe"), $"/Query /TN \"{name}\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            // The output is read to the end before waiting, so the child is not left writing into
            // a full pipe.
            p!.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
            // If the query is still running after 5 s, reading ExitCode throws, and the catch
            // counts the task as absent.
            p.WaitForExit(5000);
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    // -- turning it on and off ---------------------------------------------

    /// <summary>
    /// Unpack a fresh copy of the carried helper into its own setup folder. Null when this
    /// build carries none.
    /// </summary>
    private static string? SetupCopy(string dataDir)
    {
        var bytes = _embedded.Value;
        if (bytes == null) return null;
        var storage = new DataLayout(dataDir, null);
        // A copy left by an earlier attempt is in the way of a new one, so the old ones
        // are cleared first (best effort) and each attempt gets its own folder.
        try { if (Directory.Exists(storage.HelperSetup)) Directory.Delete(storage.HelperSetup, true); } catch { }
        // Each attempt gets a new folder, so a copy still locked from an earlier attempt cannot
        // block the write.
        var folder = Path.Combine(storage.HelperSetup, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var exe = Path.Combine(folder, ExeName);
        File.WriteAllBytes(exe, bytes);
        return exe;
    }

    /// <summary>
    /// Lay down and register the helper. One Windows prompt, for the copy that is already
    /// in MELVITRA HQ; there is never a silent install.
    /// </summary>
    public static bool TryEnableElevated(string dataDir)
    {
        var exe = SetupCopy(dataDir);
        if (exe == null) return false;
        // The stop request goes out before the prompt.
        AskToStop(dataDir);       // a running helper is asked to stop first
        var ok = RunElevated(exe, "--install");
        // The request is removed whatever the outcome, so a helper started later is not stopped by
        // one left over.
        RemoveStopRequest(dataDir);
        // The return value still reports that the elevated install failed.
        if (!ok && IsInstalled()) TryStartTask();   // already registered: start it anyway
        return ok;
    }

    /// <summary>
    /// Lay the carried helper down again over the installed one. One prompt.
    /// </summary>
    public static bool TryRepairElevated(string dataDir)
    {
        AskToStop(dataDir);       // a running helper holds its own files open
        var exe = SetupCopy(dataDir);
        // With no carried helper this returns false without showing a prompt.
        var ok = exe != null && RunElevated(exe, "--install --repair");
        RemoveStopRequest(dataDir);
        return ok;
    }

    /// <summary>
    /// Put the helper away: stop and unregister its task and the older one. One Windows
    /// prompt.
    /// </summary>
    public static bool TryDisableElevated(string dataDir)
    {
        AskToStop(dataDir);
        var sc = "\"" + Sys("schtasks.exe") + "\"";
        // One cmd runs all four schtasks calls under a single prompt. "&" runs each one even if
        // the one before failed, such as when a task is absent.
        var ok = RunElevated(Sys("cmd.exe"),
            $"/c {sc} /End /TN \"{TaskName}\" & {sc} /Delete /TN \"{TaskName}\" /F & {sc} /End /TN \"{OldTaskName}\" & {sc} /Delete /TN \"{OldTaskName}\" /F");
        RemoveStopRequest(dataDir);
        return ok;
    }

    /// <summary>
    /// Ask a running helper to stop, by leaving a stop request file for it.
    /// </summary>
    private static void AskToStop(string dataDir)
    {
        try { File.WriteAllText(StopRequest(dataDir), ""); } catch { }
    }

    private static void RemoveStopRequest(string dataDir)
    {
        try { File.Delete(StopRequest(dataDir)); } catch { }
    }

    private static string StopRequest(string dataDir) => new DataLayout(dataDir, null).HelperStopRequest;

    /// <summary>
    /// Start it now without a prompt: the task already exists, so running the task is
    /// allowed of the user.
    /// </summary>
    public static bool TryStartTask()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Sys("schtasks.exe"), $"/Run /TN \"{TaskName}\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            p!.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
            p.WaitForExit(10000);
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Does nothing: the helper is not restarted from here.
    /// </summary>
    public static void RestartIfGone(DataLayout layout, Action<string> log)
    {
    }

    /// <summary>
    /// The file an elevated action has to be given (it cannot use the copy the helper is
    /// running from): the installed one when it is current, or the same setup copy
    /// <see cref="TryEnableElevated"/> makes. Null when there is nothing to give.
    /// </summary>
    public static string? AdminExe(string dataDir)
    {
        // When the installed helper is not current, a fresh setup copy is made instead; that is
        // null when none is carried.
        if (!IsUpToDate()) return SetupCopy(dataDir);
        return InstalledExe;
    }

    // -- helpers ------------------------------------------------------------

    private static bool RunElevated(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            if (p == null) return false;
            if (!p.WaitForExit(60000)) return false;
            return p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { return false; } // the prompt was declined
    }

    public static string? LicenseText()
    {
        using var s = typeof(SensorHelper).Assembly.GetManifestResourceStream("LICENSE-AMD-Ryzen-Master-Monitoring-SDK.txt");
        // Null when this build does not carry the licence text.
        return s == null ? null : new StreamReader(s).ReadToEnd();
    }
}
