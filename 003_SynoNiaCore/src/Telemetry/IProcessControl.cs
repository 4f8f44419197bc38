namespace SynoNia.Core.Telemetry;

/// <summary>One running process found by name: its pid and CPU mask, or why the mask can't be read.</summary>
public sealed record ProcessAffinity(int Pid, ulong Mask, string? Error);

/// <summary>Finding running processes by name.</summary>
public interface IProcessControl
{
    /// <summary>Every process running under the name (no ".exe"), with its CPU mask.</summary>
    IReadOnlyList<ProcessAffinity> FindByName(string processName);

    /// <summary>The ids of every process running under the name.</summary>
    IReadOnlyList<int> PidsOf(string processName);
}
