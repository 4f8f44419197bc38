/*
 * Immutable records for stream events covering subscriptions, gifts, resubs, cheers, raids, chat
 * messages and chat moderation, all deriving from TwitchEvent so they can be passed around as one
 * base type.
 */
using System.Collections.Generic;

namespace SynoNia.Core.Streaming;
public sealed record SubEvent(string Name, string Tier, bool IsGift) : TwitchEvent;
public sealed record GiftEvent(string Name, int Count, string Tier) : TwitchEvent;
public sealed record ResubEvent(string Name, int Months, string Message) : TwitchEvent;
public sealed record CheerEvent(string Name, int Bits, string Message) : TwitchEvent;
public sealed record RaidEvent(string Name, int Viewers) : TwitchEvent;
/// <summary>
/// Record equality compares Badges and Parts by list reference, not by their contents.
/// </summary>
public sealed record ChatEvent(string Id, string Name, string Color, List<string> Badges, List<ChatPart> Parts) : TwitchEvent;
public sealed record ChatPart(string Text, string EmoteId);
public sealed record ChatDeleteEvent(string MessageId) : TwitchEvent;
public sealed record ChatClearEvent() : TwitchEvent;
public sealed record ChatClearUserEvent(string UserName) : TwitchEvent;
