using System.Globalization;

namespace SynoNia.Core.Telemetry;

/// <summary>
/// How the app watches the telemetry helper. It covers what the helper's exit codes mean
/// and how long to wait before trying it again. It also covers what the overlay says
/// while the helper is not reporting. The wait grows with each failure in a row, from
/// five seconds up to five minutes. When AMD's files for the helper are missing, the
/// wait is ten minutes.
/// </summary>
public static class HelperSupervision
{
    /// <summary>
    /// Exit codes the helper uses to explain itself, shared with what reads them.
    /// Anything else it exits with — a crash, a kill, an exception that escaped —
    /// is a failure of the same kind.
    /// </summary>
    public const int ExitStopped = 0;
    /// <summary>
    /// These numbers are read by the app as well as written by the helper, so changing one breaks
    /// FromExitCode for the other side.
    /// </summary>
    public const int ExitInitFailed = 10, ExitReadsFailed = 11, ExitBridgeMissing = 12, ExitDriverNotPrepared = 13;

    /// <summary>
    /// AMD's init answer meaning the driver gets no answer from the CPU, as opposed to
    /// an answer the helper can explain in its own words.
    /// </summary>
    public const int InitRefused = 10;

    /// <summary>What is shown while the helper opens AMD's driver.</summary>
    public const string Starting = "Opening AMD's driver…";

    /// <summary>One answer to why the helper is not reporting, shared by the helper and the app.</summary>
    public enum End { Stopped, InitFailed, ReadsFailed, BridgeMissing, DriverNotPrepared, Hung, Crashed }

    /// <summary>How long the helper gets to open AMD's driver.</summary>
    public static readonly TimeSpan InitLimit = TimeSpan.FromSeconds(45);

    /// <summary>How long the helper may go without reporting before it counts as hung.</summary>
    public static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(20);

    /// <summary>How long the helper has to be reading before what ended it last is forgotten.</summary>
    public static readonly TimeSpan HealthyAfter = TimeSpan.FromMinutes(10);

    /// <summary>How long a failure has to last before the message suggests restarting Windows.</summary>
    public static readonly TimeSpan RestartHintAfter = TimeSpan.FromMinutes(30);

    /// <summary>The waits before the next try, by failures in a row.</summary>
    private static readonly int[] WaitSeconds = { 5, 15, 30, 60, 120, 300 };

    /// <summary>The end named by the helper's exit code. Anything unrecognised — a crash, a kill — is a failure.</summary>
    public static End FromExitCode(int code) => code switch
    {
        ExitStopped => End.Stopped,
        ExitInitFailed => End.InitFailed,
        ExitReadsFailed => End.ReadsFailed,
        ExitBridgeMissing => End.BridgeMissing,
        ExitDriverNotPrepared => End.DriverNotPrepared,
        _ => End.Crashed,
    };

    /// <summary>How long to wait before the next try, from five seconds up to five minutes by failures in a row; ten minutes when AMD's files are missing.</summary>
    public static TimeSpan NextWait(int failuresInARow, End end)
    {
        // These two ends mean AMD's files are absent, which no quick retry can change, so they
        // skip the growing wait and do not depend on the failure count.
        if (end is End.BridgeMissing or End.DriverNotPrepared)
        {
            // Ten minutes is longer than the last step of the table, so a helper whose files are
            // missing is tried less often than one that keeps failing.
            return TimeSpan.FromMinutes(10);
        }
        // Failures in a row below one count as one and above six as six, so a count of 0 waits 5
        // seconds and a count of 9 waits 300.
        var step = Math.Clamp(failuresInARow, 1, WaitSeconds.Length) - 1;
        return TimeSpan.FromSeconds(WaitSeconds[step]);
    }

    /// <summary>The overlay's words for why the helper is not there, so two failures on two screens are the same two failures.</summary>
    public static string Message(End end, int initCode, string detail, DateTimeOffset? lastReading, DateTimeOffset failingSince, DateTimeOffset nextTry, DateTimeOffset now)
    {
        // The time of the last reading is only added when there was one; with no reading ever, the
        // cause text stands on its own.
        var when = lastReading is { } good ? $" (last reading {When(good, now)})" : "";
        var cause = end switch
        {
            End.InitFailed when initCode != InitRefused && !string.IsNullOrWhiteSpace(detail) => detail.TrimEnd('.'),
            End.InitFailed => lastReading is null
                ? "AMD's driver gets no answer from the CPU (or this CPU is not supported)"
                : $"AMD's driver gets no answer from the CPU right now{when}",
            End.ReadsFailed => $"AMD's driver stopped getting answers from the CPU{when}",
            End.Hung => $"AMD's driver stopped answering{when}",
            End.BridgeMissing or End.DriverNotPrepared => string.IsNullOrWhiteSpace(detail) ? "AMD's files for the helper are missing" : detail.TrimEnd('.'),
            _ => $"AMD's driver software stopped unexpectedly{when}",
        };
        // A next try at or before now reads as happening now, so a past time is never shown as the
        // time of the next try.
        var retry = nextTry > now
            ? $" The helper tries again by itself at {nextTry.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}."
            : " The helper is trying again now.";
        // The Windows hint is never given for missing files, since a restart does not put them
        // back. For other ends it waits until failingSince is thirty minutes past.
        var restart = now - failingSince >= RestartHintAfter && end is not (End.BridgeMissing or End.DriverNotPrepared)
            ? " If it stays like this, a restart of Windows brings it back."
            : "";
        // The cause carries no full stop of its own, since detail is trimmed of trailing dots.
        // This adds one, so a detail ending in "." does not end in "..".
        return $"{cause}.{retry}{restart}";
    }

    /// <summary>What the main app shows while readings keep failing.</summary>
    public static string ReadsFailing(int inARow) =>
        $"AMD's driver is not getting answers from the CPU for a moment ({inARow} tries in a row); still trying.";

    /// <summary>
    /// When the app itself should start the helper's task: the helper is not running,
    /// the sensors have not been written for GoneAfter, and the last start was at least
    /// StartTaskEvery ago.
    /// </summary>
    public static readonly TimeSpan GoneAfter = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan StartTaskEvery = TimeSpan.FromMinutes(10);

    /// <summary>
    /// All three rules must hold. A missing sensors time counts as gone. The ten-minute spacing
    /// holds even when the helper has been gone far longer than GoneAfter.
    /// </summary>
    public static bool AppShouldStartTask(bool helperRunning, DateTime? sensorsWrittenUtc, DateTime lastStartUtc, DateTime nowUtc) =>
        !helperRunning
        && (sensorsWrittenUtc is not { } written || nowUtc - written >= GoneAfter)
        && nowUtc - lastStartUtc >= StartTaskEvery;

    /// <summary>A time is the time when it is today, day and time when it is not.</summary>
    private static string When(DateTimeOffset t, DateTimeOffset now) =>
        t.ToString(t.Date == now.Date ? "HH:mm" : "d MMM HH:mm", CultureInfo.InvariantCulture);
}

/// <summary>One logical CPU, the numbers the overlay shows for it.</summary>
public sealed record CpuSample(int Cpu, int Ccd, double Load, bool Parked);

/// <summary>One core chiplet, the numbers the overlay shows for it.</summary>
public sealed record CcdSummary(int Index, bool IsVCache, double Load, int Parked, int Cpus, long L3Bytes, double ClockMhz = 0);
