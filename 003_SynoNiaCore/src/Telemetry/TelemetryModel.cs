namespace SynoNia.Core.Telemetry;

/// <summary>Live CPU, RAM and VRAM counters.</summary>
public interface ICounterSource
{
    /// <summary>
    /// When false, the counter reads are not backed by live data.
    /// </summary>
    bool Available { get; }

    IReadOnlyList<CpuCounterRow> ReadCpus();

    (long, long) ReadRam();

    (long?, long?) ReadVram();
}

/// <summary>Live CPU sensor readings.</summary>
public interface ICpuSensorSource
{
    CpuSensors Read();
}

/// <summary>The process that owns the foreground window.</summary>
public interface IForegroundSource
{
    /// <summary>
    /// The process id that owns the foreground window.
    /// </summary>
    int ForegroundPid();
}

/// <summary>Live GPU readings.</summary>
public interface IGpuSource
{
    GpuStats Read();
}

/// <summary>The CPU use of one process.</summary>
public interface IProcessCpuSource
{
    /// <summary>
    /// The CPU use of the process with the given pid, as a percentage.
    /// </summary>
    double CpuPercent(int pid);
}

/// <summary>
/// Why the badge is where it is.
/// </summary>
public enum VerdictKind
{
    /// <summary>
    /// These are the reasons behind the badge's placement, relating the game's cores to the V-Cache
    /// die.
    /// </summary>
    Pinned,
    OnVCache,
    OnOtherDie,
    Split,
    NoGame,
    NotForeground,
    NoTelemetry,
    AllVCache,
    NothingToSteer,
}
