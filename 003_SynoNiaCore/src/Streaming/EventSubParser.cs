/*
 * Turns EventSub websocket text into typed messages and builds the subscription requests that ask
 * for them. Parse reads the metadata message type and the payload, and Event maps a notification's
 * subscription type to the show's event. The Str, Int and Bool helpers turn a missing or mistyped
 * field into an empty string, a fallback or false instead of throwing. EventSubSubscriptions lists
 * the types to subscribe to for a user, and Body wraps one of them with a session id, such as the
 * one a Welcome carries.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SynoNia.Core.Streaming;

/// <summary>
/// Reads one EventSub websocket message. Keepalives, unknown message types and text that is
/// not JSON are nothing.
/// </summary>
public static class EventSubParser
{
    public static EventSubMessage? Parse(string text)
    {
        JsonObject? j;
        // Only JsonException is caught. Text that parses to an array or a plain value becomes null
        // through the cast, so the message type reads as empty and the message is ignored.
        try { j = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
        var payload = j?["payload"];
        var session = payload?["session"];
        // A welcome without keepalive_timeout_seconds gets 10. A notification whose type is not
        // mapped still returns a Notification, carrying a null event.
        return Str(j?["metadata"]?["message_type"]) switch
        {
            "session_welcome" => new Welcome(Str(session?["id"]), Int(session?["keepalive_timeout_seconds"], 10)),
            "session_reconnect" => new Reconnect(Str(session?["reconnect_url"])),
            "revocation" => new Revocation(Str(payload?["subscription"]?["type"]), Str(payload?["subscription"]?["status"])),
            "notification" => new Notification(Event(Str(payload?["subscription"]?["type"]), payload?["event"])),
            _ => null,
        };
    }

    /// <summary>The show's event for one notification; null for a type it does not use.</summary>
    private static TwitchEvent? Event(string type, JsonNode? e) => e is null ? null : type switch
    {
        "channel.follow" => new FollowEvent(Str(e["user_name"])),
        "channel.subscribe" => new SubEvent(Str(e["user_name"]), Str(e["tier"]), Bool(e["is_gift"])),
        "channel.subscription.gift" => new GiftEvent(Bool(e["is_anonymous"]) ? "Anonymous" : Str(e["user_name"]),
            Int(e["total"], 1), Str(e["tier"])),
        "channel.subscription.message" => new ResubEvent(Str(e["user_name"]), Int(e["cumulative_months"], 0),
            Str(e["message"]?["text"])),
        "channel.cheer" => new CheerEvent(Bool(e["is_anonymous"]) ? "Anonymous" : Str(e["user_name"]),
            Int(e["bits"], 0), Str(e["message"])),
        "channel.raid" => new RaidEvent(Str(e["from_broadcaster_user_name"]), Int(e["viewers"], 0)),
        "channel.chat.message" => new ChatEvent(Str(e["message_id"]), Str(e["chatter_user_name"]), Str(e["color"]),
            (e["badges"] as JsonArray ?? []).Select(b => Str(b?["set_id"])).Where(b => b.Length > 0).ToList(),
            (e["message"]?["fragments"] as JsonArray ?? []).Select(f => new ChatPart(Str(f?["text"]),
                Str(f?["type"]) == "emote" ? Str(f?["emote"]?["id"]) : "")).ToList()),
        "channel.chat.message_delete" => new ChatDeleteEvent(Str(e["message_id"])),
        "channel.chat.clear" => new ChatClearEvent(),
        "channel.chat.clear_user_messages" => new ChatClearUserEvent(Str(e["target_user_name"])),
        _ => null,
    };

    /// <summary>
    /// Only a JSON string counts; a number or an object reads as empty.
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// Only a value that reads as an int counts, so a quoted "5", 5.5 or a missing field gives the
    /// fallback.
    /// </summary>
    private static int Int(JsonNode? n, int fallback) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : fallback;

    /// <summary>
    /// True only for a JSON true; a missing or non-boolean field is false.
    /// </summary>
    private static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}

/// <summary>
/// The EventSub subscriptions the show needs: the alert events, the chat events, or both,
/// each sent over the websocket session.
/// </summary>
public static class EventSubSubscriptions
{
    /// <summary>
    /// Yields lazily: six alert subscriptions and four chat subscriptions, so passing false for
    /// both yields nothing.
    /// </summary>
    public static IEnumerable<(string Type, string Version, JsonObject Condition)> For(string userId, bool alerts, bool chat)
    {
        // Each call builds a new object, so no two yielded conditions share a node.
        JsonObject Broadcaster() => new() { ["broadcaster_user_id"] = userId };
        JsonObject AsUser() => new() { ["broadcaster_user_id"] = userId, ["user_id"] = userId };
        if (alerts)
        {
            // Follow version 2 also names the user as moderator, and raid keys on the receiving
            // broadcaster, so neither can use the shared builders.
            yield return ("channel.follow", "2", new JsonObject { ["broadcaster_user_id"] = userId, ["moderator_user_id"] = userId });
            yield return ("channel.subscribe", "1", Broadcaster());
            yield return ("channel.subscription.gift", "1", Broadcaster());
            yield return ("channel.subscription.message", "1", Broadcaster());
            yield return ("channel.cheer", "1", Broadcaster());
            yield return ("channel.raid", "1", new JsonObject { ["to_broadcaster_user_id"] = userId });
        }
        if (chat)
        {
            // Chat types subscribe as the user in their own channel, so user_id equals the
            // broadcaster id.
            yield return ("channel.chat.message", "1", AsUser());
            yield return ("channel.chat.message_delete", "1", AsUser());
            yield return ("channel.chat.clear", "1", AsUser());
            yield return ("channel.chat.clear_user_messages", "1", AsUser());
        }
    }

    /// <summary>The JSON body of one subscription request on this session.</summary>
    public static string Body(string type, string version, JsonObject condition, string sessionId) => new JsonObject
    {
        ["type"] = type,
        ["version"] = version,
        // A copy, since a node has one parent and the same condition is sent again on a retry.
        ["condition"] = condition.DeepClone(),
        ["transport"] = new JsonObject { ["method"] = "websocket", ["session_id"] = sessionId },
    }.ToJsonString();
}
