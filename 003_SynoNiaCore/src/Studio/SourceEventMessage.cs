namespace SynoNia.Core.Studio;

/// <summary>
/// An unsolicited per-source diagnostic the UI surfaces which isn't a
/// ready/stats/error payload.
/// </summary>
public sealed record SourceEventMessage(string SourceId, string Event) : StudioMessage;
