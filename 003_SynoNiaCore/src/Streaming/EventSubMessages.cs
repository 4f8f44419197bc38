namespace SynoNia.Core.Streaming;

/// <summary>
/// Abstract record base: derived message records get value equality and ToString.
/// </summary>
public abstract record EventSubMessage;

/// <summary>The first message on a new socket: the session to subscribe with, and how quiet it may go.</summary>
public sealed record Welcome(string SessionId, int KeepaliveSeconds) : EventSubMessage;

/// <summary>An event arrived; null when it is of a kind the show does not use.</summary>
public sealed record Notification(TwitchEvent? Event) : EventSubMessage;

/// <summary>Twitch is moving the session: connect here, then drop the old socket.</summary>
public sealed record Reconnect(string Url) : EventSubMessage;

/// <summary>Twitch stopped one subscription, and why (e.g. "authorization_revoked").</summary>
public sealed record Revocation(string Type, string Status) : EventSubMessage;
