namespace SynoNia.Core.Streaming;

/// <summary>
/// Where the stream is sent: the address, the key or bearer token that goes with it, and,
/// for Twitch Enhanced Broadcasting, the set-up Twitch gave.
/// </summary>
public sealed record IngestTarget(IngestProtocol Protocol, string Url, string Secret, TwitchEnhanced.Config? Enhanced = null);
