using SynoNia.Core.Streaming;

namespace SynoNia.Core.Talkie;

/// <summary>
/// One message from the Talkie page, as <see cref="TalkieMessages.FromPage"/> reads it. Fields the
/// page leaves out are false, "", zero or null.
/// </summary>
/// <param name="Type">What the message is, e.g. "ready", "voice", "notify".</param>
/// <param name="CopyText">An invite code or link to copy; only our own invite shapes.</param>
/// <param name="ChannelId">A Talkie channel, zero for none.</param>
/// <param name="GuildId">A Discord server id, "" for none.</param>
/// <param name="Peer">The person a DM is with, zero for none.</param>
/// <param name="GoLive">The go-live settings the message carries, or null.</param>
/// <param name="ServerId">A Talkie server, zero for none.</param>
public sealed record TalkiePageMessage(
    string Type,
    bool Fresh,
    bool Unread,
    string? CopyText,
    bool Connected,
    string Room,
    string Server,
    bool Muted,
    bool Deaf,
    string Title,
    string Body,
    int ChannelId,
    string Mode,
    string Capture,
    string GuildId,
    string Kind,
    int Peer,
    bool Quiet,
    TalkieGoLive? GoLive,
    bool Quick,
    int ServerId);
