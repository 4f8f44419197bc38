using SynoNia.Core.Streaming;

namespace SynoNia.Core.Studio;

/// <summary>Wraps a TwitchEvent for delivery to the overlay.</summary>
public sealed record OverlayEventMessage(TwitchEvent Event) : StudioMessage;
