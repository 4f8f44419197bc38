using System.Text.Json.Serialization;

namespace SynoNia.Core.Streaming;

/// <summary>
/// What one EventSub message means. The websocket asking for a reconnection is kept apart
/// from a notification: it is not an event the show lives by, it is Twitch saying the connection is going.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "e")]
[JsonDerivedType(typeof(FollowEvent), "follow")]
[JsonDerivedType(typeof(SubEvent), "sub")]
[JsonDerivedType(typeof(GiftEvent), "gift")]
[JsonDerivedType(typeof(ResubEvent), "resub")]
[JsonDerivedType(typeof(CheerEvent), "cheer")]
[JsonDerivedType(typeof(RaidEvent), "raid")]
[JsonDerivedType(typeof(ChatEvent), "chat")]
[JsonDerivedType(typeof(ChatDeleteEvent), "chatDelete")]
[JsonDerivedType(typeof(ChatClearEvent), "chatClear")]
[JsonDerivedType(typeof(ChatClearUserEvent), "chatClearUser")]
public abstract record TwitchEvent;

public sealed record FollowEvent(string Name) : TwitchEvent;
