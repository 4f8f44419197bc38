using System.Text.Json;
using System.Text.RegularExpressions;
using SynoNia.Core.Discord;
using SynoNia.Core.Notifications;
using SynoNia.Core.Streaming;

namespace SynoNia.Core.Talkie;

/// <summary>
/// The page's tiny language.  The page sends a box of instruments — name of the game,
/// a voice command, "the sidebar is open" — and we send ours back: the buttons to
/// draw.  JSON in, JSON out, one small dialect, so every side is testable on its own.
/// </summary>
public static partial class TalkieMessages
{
    /// <summary>What this client can do, sent to the page with the session.</summary>
    public static readonly string[] Features =
        ["go-live", "voice-command", "notify", "talkie-stream", "go-live-menu", "discord",
         "notify-always", "gifs", "sign-out", "go-live-settings", "quick-stream", "copy-quick",
         "open-channel"];

    /// <summary>The only invite text passed on: a code, a join link or a call link
    /// on our own hosts.</summary>
    [GeneratedRegex(@"^((https://(hq|strm)\.voicehub\.example/talkie/join/)?[A-HJ-NP-Z2-9]{5}-[A-HJ-NP-Z2-9]{5}" +
        @"|https://hq\.voicehub\.example/talkie/call/[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4})\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex InviteText();

    /// <summary>A name or a code, made safe to quote into the overlay.</summary>
    private static string Clean(string s, int max = 40)
    {
        // Control characters are dropped before trimming, so a name can't carry a line break or
        // escape into the overlay; the cut then keeps at most max characters, e.g. a 50-character
        // name becomes its first 40.
        var kept = new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return kept.Length <= max ? kept : kept[..max];
    }

    /// <summary>The quiet line: nothing when you aren't talking.</summary>
    public static string Banner(TalkiePageMessage m) =>
        m.Connected && m.Room.Length > 0 ? "CONNECTED TO " + m.Room.ToUpperInvariant() : "";

    /// <summary>
    /// The game name is cleaned to 60 characters here, while the voice command below goes out as
    /// given.
    /// </summary>
    public static string Status(string game) =>
        JsonSerializer.Serialize(new { type = "status", game = Clean(game, 60) });

    public static string VoiceCommand(string command) =>
        JsonSerializer.Serialize(new { type = "voice-command", command });

    /// <summary>"full" is over the page; "sidebar" sits inside it, smaller than the screen.</summary>
    public static string Layout(bool sidebar) =>
        JsonSerializer.Serialize(new { type = "layout", layout = sidebar ? "sidebar" : "full" });

    /// <summary>Code as typed or as the invite link.</summary>
    public static string Join(string code) => JsonSerializer.Serialize(new { type = "join", code });

    /// <summary>
    /// Reads one page message into a record, or null when the text isn't JSON, isn't an object, or
    /// has no string "type". Every field the page leaves out or sends in another JSON kind falls
    /// back to false, "", zero or null, so callers never see a partly typed value.
    /// </summary>
    public static TalkiePageMessage? FromPage(string json)
    {
        // Only a JsonException is caught; any other exception still propagates to the caller.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var type)
                || type.ValueKind != JsonValueKind.String) return null;
            // Only a literal true counts; "true" as a string or 1 reads as false.
            bool Flag(string name) => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
            string Name(string name) => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                ? Clean(p.GetString()!) : "";
            // A longer line, cut to its own length.
            string Line(string name, int max) => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                ? Clean(p.GetString()!, max) : "";
            // Invite text is kept only when it has the shape of one of our invites.
            var invite = root.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() : null;
            // The length check runs before the pattern, so an overlong string is dropped without
            // being matched. The longest accepted shape, a call link, is well under 80 characters.
            if (invite != null && (invite.Length > 80 || !InviteText().IsMatch(invite))) invite = null;
            // Ids such as channelId, peer and serverId are kept only as positive 32-bit integers;
            // zero stands for none, as OpenHome and OpenChannel also read it. The guild id is kept
            // only when DiscordLinks accepts it.
            return new TalkiePageMessage(type.GetString()!, Flag("fresh"),
                Flag("unread"), invite, Flag("connected"), Name("room"), Name("server"),
                Flag("muted"), Flag("deaf"), Line("title", 60), Line("body", 160),
                root.TryGetProperty("channelId", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt32(out var cid) && cid > 0 ? cid : 0,
                Line("mode", 16), Line("capture", 80),
                root.TryGetProperty("id", out var gid) && gid.ValueKind == JsonValueKind.String && DiscordLinks.IsGuildId(gid.GetString()) ? gid.GetString()! : "",
                Line("kind", 16),
                root.TryGetProperty("peer", out var pp) && pp.ValueKind == JsonValueKind.Number && pp.TryGetInt32(out var pv) && pv > 0 ? pv : 0,
                Flag("quiet"), GoLiveOf(root), Flag("quick"),
                root.TryGetProperty("serverId", out var sv) && sv.ValueKind == JsonValueKind.Number && sv.TryGetInt32(out var srv) && srv > 0 ? srv : 0);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The go-live settings a message carries, or none when it has no
    /// "settings" object.</summary>
    private static TalkieGoLive? GoLiveOf(JsonElement root)
    {
        // No "settings" object means null, which tells the caller the message carried no go-live
        // settings, not that it carried the defaults.
        if (!root.TryGetProperty("settings", out var s) || s.ValueKind != JsonValueKind.Object)
            return null;

        // Whatever the sender offers, only these numbers — and these booleans — count.
        int Int(string name, int fallback) => s.TryGetProperty(name, out var p)
            && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : fallback;
        // A wrong-typed value keeps the default, not false, so a page sending "yes" doesn't
        // silently switch a sound off.
        bool Bool(string name, bool fallback) => s.TryGetProperty(name, out var p)
            && p.ValueKind is JsonValueKind.True or JsonValueKind.False ? p.ValueKind == JsonValueKind.True : fallback;

        // Unread fields start from a fresh TalkieGoLive's own values, and the result still goes
        // through Clean, so numbers the page sends are not passed on unchecked.
        var defaults = new TalkieGoLive();
        return new TalkieGoLive
        {
            Height = Int("height", defaults.Height),
            Fps = Int("fps", defaults.Fps),
            Kbps = Int("kbps", defaults.Kbps),
            GameSound = Bool("gameSound", defaults.GameSound),
            PcSound = Bool("pcSound", defaults.PcSound),
            TalkieVoice = Bool("talkieVoice", defaults.TalkieVoice),
            Cursor = Bool("cursor", defaults.Cursor),
        }.Clean();
    }

    /// <summary>The first message after signing in: who you are and what this
    /// client knows how to do.</summary>
    public static string Session(TalkieSession s) => JsonSerializer.Serialize(new
    {
        type = "session",
        token = s.Token,
        expiresAt = s.ExpiresAt.UtcDateTime.ToString("o"),
        user = new { id = s.User.Id, username = s.User.Username, displayName = s.User.DisplayName },
        features = Features,
    });

    /// <summary>What kind of notice a page message is: by its kind, or for a page
    /// that sends none, by its title.</summary>
    public static NoticeKind NoticeKindOf(TalkiePageMessage m) => m.Kind switch
    {
        "dm" => NoticeKind.DirectMessage,
        "request" => NoticeKind.Request,
        "invite" => NoticeKind.Invitation,
        "mention" => NoticeKind.Mention,
        _ => m.Title switch
        {
            "Friend request" => NoticeKind.Request,
            "Invitation" => NoticeKind.Invitation,
            _ => NoticeKind.DirectMessage,
        },
    };

    /// <summary>Open home for this page (zero: no DM is open).</summary>
    public static string OpenHome(int peer) => JsonSerializer.Serialize(new { type = "open-home", peer = Math.Max(0, peer) });

    /// <summary>Open a Talkie channel, in a Talkie server.</summary>
    public static string OpenChannel(int serverId, int channelId) => JsonSerializer.Serialize(new { type = "open-channel", serverId = Math.Max(0, serverId), channelId = Math.Max(0, channelId) });

    /// <summary>Our Discord servers, for the page's Go Live menu to list, each name
    /// cleaned like every other name that reaches the page.</summary>
    public static string DiscordServers(IEnumerable<DiscordGuild> servers) => JsonSerializer.Serialize(new
    {
        type = "discord-servers",
        servers = servers.Select(g => new { id = g.Id, name = Clean(g.Name, 60), icon = g.IconUrl }).ToArray(),
    });

    /// <summary>What the page's Go Live menu may choose from: the captures, whether
    /// it is live or could be, and — when given — the settings and their choices.</summary>
    public static string GoLiveOptions(IEnumerable<CaptureOption> captures, string selected, bool live, bool canStart, string note, bool hasGame = true, bool signedIn = true, TalkieGoLive? settings = null)
    {
        // One dictionary: "settings" and "choices" are added only when there are settings.
        var options = new Dictionary<string, object?>
        {
            ["type"] = "go-live-options",
            ["live"] = live,
            ["canStart"] = canStart,
            ["note"] = Clean(note, 160),
            ["captures"] = captures.Select(c => new { id = c.Id, label = Clean(c.Label, 80), group = c.Group }).ToArray(),
            ["selected"] = selected,
            ["hasGame"] = hasGame,
            ["signedIn"] = signedIn,
        };
        // Settings are cleaned again before sending, so the page is shown only values Clean
        // returns, even when the caller passed raw ones.
        if (settings?.Clean() is { } cleaned)
        {
            // The settings object always comes with "choices", so the page can render each value
            // against its allowed list.
            options["settings"] = new
            {
                height = cleaned.Height,
                fps = cleaned.Fps,
                kbps = cleaned.Kbps,
                gameSound = cleaned.GameSound,
                pcSound = cleaned.PcSound,
                talkieVoice = cleaned.TalkieVoice,
                cursor = cleaned.Cursor,
            };
            // What each setting may be set to.
            options["choices"] = new
            {
                heights = TalkieGoLive.Heights,
                fps = TalkieGoLive.FpsChoices,
                kbps = TalkieGoLive.KbpsChoices,
            };
        }
        return JsonSerializer.Serialize(options);
    }

    /// <summary>A go-live failure, shown bubble-small.</summary>
    public static string GoLiveError(string message) =>
        JsonSerializer.Serialize(new { type = "go-live-error", message = Clean(message, 200) });

    /// <summary>A session we held is gone (revoked, expired).</summary>
    public static string SignedOut() => JsonSerializer.Serialize(new { type = "signed-out" });

    /// <summary>An error for the page; <c>down</c> tells it the service is not there.</summary>
    public static string Error(string message, bool down = false) =>
        JsonSerializer.Serialize(new { type = "error", message, down });

    /// <summary>
    /// Reads only the "type" field, for routing before a full parse; null means not a JSON object
    /// with a string type.
    /// </summary>
    public static string? TypeOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
