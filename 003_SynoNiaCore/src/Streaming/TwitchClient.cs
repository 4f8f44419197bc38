/*
 * Wraps Twitch's OAuth device-code sign-in and a few Helix calls over one shared HttpClient and
 * client id. A caller starts with StartDeviceAsync, shows the user code and verification URI, then
 * calls PollDeviceAsync at the returned interval until it yields tokens or a state other than
 * Pending or SlowDown; RefreshAsync later renews those tokens. Helix calls all pass through
 * HelixAsync, which attaches the bearer token and Client-Id and turns a 401 into
 * TwitchSignInNeededException. Response bodies are read leniently: an empty or non-JSON body
 * becomes a default element, and Str and Int read absent fields as an empty string or a fallback.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SynoNia.Core.Streaming;

/// <summary>Tokens from a Twitch sign-in.</summary>
public sealed record TwitchTokens(
    string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, string Scopes);

/// <summary>
/// Filled from the first Helix users entry; any field Twitch leaves out arrives as an empty string.
/// </summary>
public sealed record TwitchUser(string Id, string Login, string DisplayName);

/// <summary>
/// One poll of the device-code sign-in, with the tokens once it is done or Twitch's message otherwise.
/// </summary>
public sealed record DevicePoll(DevicePollState State, TwitchTokens? Tokens, string Message = "");

/// <summary>
/// Thrown when a refresh is refused or Helix answers 401, telling the caller the stored tokens are
/// useless and a new device sign-in is needed.
/// </summary>
public sealed class TwitchSignInNeededException : Exception
{
    public TwitchSignInNeededException(string message) : base(message) { }
}

/// <summary>
/// Talks to Twitch's sign-in (device-code flow) and Helix API directly: the user, the stream key,
/// the stream title and category, and the ingest URL.
/// </summary>
public sealed class TwitchClient
{
    /// <summary>
    /// Both base URLs end in a slash because paths such as "device" or "users" are appended
    /// directly.
    /// </summary>
    private const string Id = "https://id.twitch.tv/oauth2/";
    private const string Helix = "https://api.twitch.tv/helix/";

    private readonly HttpClient _http;
    private readonly string _clientId;

    public TwitchClient(HttpClient http, string clientId)
    {
        _http = http;
        _clientId = clientId;
    }

    /// <summary>
    /// A failed status throws with Twitch's message; otherwise expires_in defaults to 1800 seconds
    /// and the poll interval is clamped to at least 1, so an interval of 0 becomes 1.
    /// </summary>
    public async Task<TwitchDeviceCode> StartDeviceAsync(CancellationToken ct = default)
    {
        using var res = await _http.PostAsync(Id + "device", Form(
            ("client_id", _clientId),
            ("scopes", "channel:read:stream_key channel:manage:broadcast " +
                       "moderator:read:followers channel:read:subscriptions bits:read user:read:chat")), ct);
        JsonElement j = await JsonAsync(res, ct);
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException("Twitch refused the sign-in: " + Str(j, "message"));
        return new TwitchDeviceCode(
            Str(j, "device_code"), Str(j, "user_code"), Str(j, "verification_uri"),
            Int(j, "expires_in", 1800), Math.Max(1, Int(j, "interval", 5)));
    }

    /// <summary>
    /// Repeats the same scope list as StartDeviceAsync together with the device code; a success
    /// status means the user approved and the body holds tokens.
    /// </summary>
    public async Task<DevicePoll> PollDeviceAsync(TwitchDeviceCode code, CancellationToken ct = default)
    {
        using var res = await _http.PostAsync(Id + "token", Form(
            ("client_id", _clientId),
            ("scopes", "channel:read:stream_key channel:manage:broadcast " +
                       "moderator:read:followers channel:read:subscriptions bits:read user:read:chat"),
            ("device_code", code.DeviceCode),
            ("grant_type", "urn:ietf:params:oauth:grant-type:device_code")), ct);
        JsonElement j = await JsonAsync(res, ct);
        if (res.IsSuccessStatusCode)
            return new DevicePoll(DevicePollState.Done, Tokens(j));

        // The outcome is read from Twitch's message text, matched in lower case. Order matters:
        // "pending" is tested first, and anything unrecognised becomes Failed rather than being
        // retried as Pending.
        string msg = Str(j, "message").ToLowerInvariant();
        // For example, "authorization_pending" lower-cases to a string containing "pending" and
        // maps to Pending.
        DevicePollState State =
            msg.Contains("pending") ? DevicePollState.Pending
            : msg.Contains("slow_down") || msg.Contains("slow down") ? DevicePollState.SlowDown
            : msg.Contains("invalid device code") || msg.Contains("expired") ? DevicePollState.Expired
            : msg.Contains("denied") ? DevicePollState.Denied
            : DevicePollState.Failed;
        // The original-case message is kept so the caller can show Twitch's own wording.
        return new DevicePoll(State, null, Str(j, "message"));
    }

    /// <summary>
    /// Any non-success status, server errors included, is reported as TwitchSignInNeededException
    /// rather than a transient failure.
    /// </summary>
    public async Task<TwitchTokens> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        using var res = await _http.PostAsync(Id + "token", Form(
            ("client_id", _clientId),
            ("grant_type", "refresh_token"),
            ("refresh_token", refreshToken)), ct);
        JsonElement j = await JsonAsync(res, ct);
        return !res.IsSuccessStatusCode
            ? throw new TwitchSignInNeededException("Twitch wants you to connect again (" + Str(j, "message") + ").")
            : Tokens(j);
    }

    /// <summary>
    /// The response status is never checked and every exception, cancellation included, is
    /// swallowed.
    /// </summary>
    public async Task RevokeAsync(string token, CancellationToken ct = default)
    {
        try
        {
            using var _ = await _http.PostAsync(Id + "revoke", Form(("client_id", _clientId), ("token", token)), ct);
        }
        catch
        {
            // Revocation is best effort.
        }
    }

    public async Task<TwitchUser> GetUserAsync(string access, CancellationToken ct = default)
    {
        JsonElement j = await HelixAsync(HttpMethod.Get, "users", access, null, ct);
        // Helix called with only a user token describes that token's user, so the first data entry
        // is the signed-in account.
        JsonElement u = j.GetProperty("data")[0];
        return new TwitchUser(Str(u, "id"), Str(u, "login"), Str(u, "display_name"));
    }

    public async Task<string> GetStreamKeyAsync(string access, string userId, CancellationToken ct = default)
    {
        // The user id is URL-escaped; a missing stream_key field yields an empty string.
        JsonElement j = await HelixAsync(HttpMethod.Get, "streams/key?broadcaster_id=" + Uri.EscapeDataString(userId), access, null, ct);
        return Str(j.GetProperty("data")[0], "stream_key");
    }

    /// <summary>Returns the id of the result whose name matches exactly, else the first result's id,
    /// or null if the name is blank or matches nothing.</summary>
    public async Task<string?> FindCategoryAsync(string access, string gameName, CancellationToken ct = default)
    {
        // A blank name returns null without any request.
        if (string.IsNullOrWhiteSpace(gameName)) return null;
        JsonElement j = await HelixAsync(HttpMethod.Get,
            "search/categories?first=10&query=" + Uri.EscapeDataString(gameName.Trim()), access, null, ct);
        var hits = j.GetProperty("data").EnumerateArray().Select(x => (Id: Str(x, "id"), Name: Str(x, "name"))).ToList();
        // Matching is case-insensitive on the trimmed name: results "Minecraft Dungeons" then
        // "minecraft" for query "Minecraft" pick the second. With no exact match the first hit
        // wins; an empty list gives a default tuple whose Id is null. A hit without an id yields
        // "" rather than null, so ?? does not skip past it.
        return hits.FirstOrDefault(h => string.Equals(h.Name, gameName.Trim(), StringComparison.OrdinalIgnoreCase)).Id
               ?? hits.FirstOrDefault().Id;
    }

    /// <summary>Sets the channel's title and/or category.</summary>
    public async Task SetChannelAsync(string access, string userId, string? title, string? gameId, CancellationToken ct = default)
    {
        // Only non-blank values are sent; the title is trimmed, the game id is sent unchanged, and
        // if both are blank no request is made.
        var patch = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(title)) patch["title"] = title.Trim();
        if (!string.IsNullOrWhiteSpace(gameId)) patch["game_id"] = gameId;
        if (patch.Count == 0) return;
        // The body is a JSON object such as {"title":"Hello","game_id":"123"}; the response is
        // used only for HelixAsync's error checks.
        await HelixAsync(HttpMethod.Patch,
            "channels?broadcaster_id=" + Uri.EscapeDataString(userId), access, JsonSerializer.Serialize(patch), ct);
    }

    /// <summary>The ingest URL to stream to, preferring the secure template of the first listed
    /// ingest. Falls back to the global RTMPS ingest if Twitch can't be asked.</summary>
    public async Task<string> IngestUrlAsync(CancellationToken ct = default)
    {
        try
        {
            // The ingest list is fetched without a token or Client-Id.
            using var res = await _http.GetAsync("https://ingest.twitch.tv/ingests", ct);
            if (!res.IsSuccessStatusCode)
                return "rtmps://ingest.global-contribute.live-video.net/app";
            using JsonDocument d = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            JsonElement ing = d.RootElement.GetProperty("ingests")[0];
            string url = Str(ing, "url_template_secure");
            if (url.Length == 0) url = Str(ing, "url_template");
            url = url.Replace("/{stream_key}", "").TrimEnd('/');
            // A result not starting with rtmp, such as an empty string when neither template
            // exists, falls back; a missing or empty ingests array throws and is caught below.
            return url.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase)
                ? url : "rtmps://ingest.global-contribute.live-video.net/app";
        }
        catch
        {
            return "rtmps://ingest.global-contribute.live-video.net/app";
        }
    }

    /// <summary>
    /// The 401 check comes before the body is read so an expired token always surfaces as
    /// TwitchSignInNeededException; other failures throw with the numeric status and Twitch's
    /// message.
    /// </summary>
    private async Task<JsonElement> HelixAsync(HttpMethod method, string path, string access, string? json, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, Helix + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        req.Headers.Add("Client-Id", _clientId);
        if (json is not null)
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage res = await _http.SendAsync(req, ct);
        if (res.StatusCode == HttpStatusCode.Unauthorized)
            throw new TwitchSignInNeededException("Twitch no longer accepts the sign-in.");
        JsonElement j = await JsonAsync(res, ct);
        return !res.IsSuccessStatusCode
            ? throw new InvalidOperationException($"Twitch said no ({(int)res.StatusCode}): {Str(j, "message")}")
            : j;
    }

    /// <summary>
    /// Scopes arrive as a JSON array and are joined with spaces. ExpiresAt is computed at parse
    /// time from expires_in, default 3600 and at least 60: 14400 gives now plus four hours, 10
    /// gives now plus one minute.
    /// </summary>
    private static TwitchTokens Tokens(JsonElement j)
    {
        string scopes = j.TryGetProperty("scope", out JsonElement s) && s.ValueKind == JsonValueKind.Array
            ? string.Join(' ', s.EnumerateArray().Select(x => x.GetString()))
            : "";
        return new TwitchTokens(Str(j, "access_token"), Str(j, "refresh_token"),
            DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, Int(j, "expires_in", 3600))), scopes);
    }

    private static FormUrlEncodedContent Form(params (string K, string V)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.K, f.V)));

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage res, CancellationToken ct)
    {
        string text = await res.Content.ReadAsStringAsync(ct);
        // Clone detaches the root from the parsed document so the element stays valid after this
        // returns; the default element has ValueKind Undefined, which Str and Int treat as having
        // no fields.
        try { return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// Returns "" unless the element is an object whose named property is a JSON string.
    /// </summary>
    private static string Str(JsonElement j, string name) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Returns the fallback when the element is not an object or lacks the property, or when its
    /// number is fractional or outside the int range.
    /// </summary>
    private static int Int(JsonElement j, string name, int fallback) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out JsonElement v) && v.TryGetInt32(out int i) ? i : fallback;
}
