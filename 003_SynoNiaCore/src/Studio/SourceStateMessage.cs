namespace SynoNia.Core.Studio;

/// <summary>
/// A live source's lifecycle state changed, with the reason for the change and,
/// where known, the source's frame size.
/// </summary>
public sealed record SourceStateMessage(string SourceId, string State, string Reason,
    int Width = 0,
    int Height = 0) : StudioMessage;
