namespace SynoNia.Core.Studio;

/// <summary>
/// Sidecar to <see cref="StatsMessage"/>: per-source peak level (dB), keyed by source.
/// </summary>
public sealed record MetersMessage(System.Collections.Generic.Dictionary<string, double> PeakDb) : StudioMessage;
