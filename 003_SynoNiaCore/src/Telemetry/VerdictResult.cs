namespace SynoNia.Core.Telemetry;

/// <summary>
/// Result of a verdict: which kind, a headline and a detail.
/// </summary>
public sealed record VerdictResult(VerdictKind Kind, string Headline, string Detail);
