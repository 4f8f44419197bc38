/*
 * Talks to a streaming site's JSON HTTP API: logging in, starting and stopping streams, co-stream
 * requests, feedback and the live list. Every call except the live list goes through PostAsync.
 * PostAsync posts JSON to the server plus a path and turns network failures and timeouts into
 * StrmApiException. It also surfaces the site's "error" text on a failed status and insists on a
 * JSON object back. Str and Int read fields leniently, with fallbacks, so a missing or mistyped
 * field never throws. A co-stream is asked with AskCoStreamAsync, then WaitForHostAsync polls
 * CoStreamStateAsync until the host decides.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace SynoNia.Core.Streaming;

/// <summary>
/// The streaming site's app API: login, starting streams, co-stream
/// requests, feedback and the live list.
/// </summary>
public sealed class StrmApi(HttpClient http, string server = StrmApi.DefaultServer)
{
    public const string DefaultServer = "https://hq.streamsite.example";
    public const string OldServer = "https://mirror.streamsite.example";

    private readonly string _server = server.TrimEnd('/');

    /// The stored server, moved forward from the old one.
    public static string Migrated(string server) =>
        string.Equals(
            (server ?? "").Trim().TrimEnd('/'), OldServer,
            StringComparison.OrdinalIgnoreCase)
            ? DefaultServer
            : server ?? DefaultServer;

    /// A created stream's site link with its host moved forward, or the
    /// link itself if it is not on the old server.
    public static string MigratedLink(string link) =>
        link is not null && link.StartsWith(OldServer + "/", StringComparison.OrdinalIgnoreCase)
            ? DefaultServer + link[OldServer.Length..]
            : link ?? "";

    /// <summary>
    /// Posts the credentials and builds the login from the answer; a username missing from the
    /// answer falls back to the one typed in, while url and slug fall back to "".
    /// </summary>
    public async Task<StrmLogin> LoginAsync(
        string username, string password, CancellationToken ct = default)
    {
        var j = await PostAsync(
            "/api/app/login", new { username, password }, ct);
        var key = Str(j, "streamKey", "");
        // A successful status with an empty or missing streamKey still counts as a failed login,
        // since later calls need the key.
        if (key.Length == 0)
            throw new StrmApiException("the site answered without a stream key");
        return new StrmLogin(
            key,
            Str(j, "username", username),
            Str(j, "url", ""),
            Str(j, "slug", ""));
    }

    /// <summary>
    /// Optional fields are added to the body only when they carry something, so the site sees them
    /// absent rather than null or false.
    /// </summary>
    public async Task<StrmStart> StartAsync(
        string streamKey, string title, string game,
        string? room = null, bool isPrivate = false, string? request = null,
        CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["streamKey"] = streamKey,
            ["title"] = title,
            ["game"] = game,
            ["publisher"] = "ingest",
        };
        // Both null and "" leave room and request out of the body.
        if (room is { Length: > 0 }) body["room"] = room;
        if (request is { Length: > 0 }) body["request"] = request;
        if (isPrivate) body["private"] = true;

        // Each ingest target is optional: it exists only if its object under "ingest" has a
        // non-empty url, so whip, rtmp or both may come back null. WHIP pairs its url with a
        // bearer, RTMP with a key.
        var j = await PostAsync("/api/streams/start-key", body, ct);
        IngestTarget? whip = null, rtmp = null;
        if (j.TryGetProperty("ingest", out var ing) &&
            ing.ValueKind == JsonValueKind.Object)
        {
            if (ing.TryGetProperty("whip", out var w) &&
                Str(w, "url", "").Length > 0)
                whip = new IngestTarget(
                    IngestProtocol.Whip,
                    Str(w, "url", ""),
                    Str(w, "bearer", ""));
            if (ing.TryGetProperty("rtmp", out var r) &&
                Str(r, "url", "").Length > 0)
                rtmp = new IngestTarget(
                    IngestProtocol.Rtmp,
                    Str(r, "url", ""),
                    Str(r, "key", ""));
        }
        return new StrmStart(
            Str(j, "url", ""), Str(j, "slug", ""), whip, rtmp);
    }

    /// Ends the stream the key started; the room names the channel of a co-stream.
    public async Task StopAsync(string streamKey, string? room = null, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?> { ["streamKey"] = streamKey };
        // As at the start, only a co-stream names its room.
        if (room is { Length: > 0 }) body["room"] = room;
        await PostAsync("/api/streams/stop-key", body, ct);
    }

    /// <summary>
    /// The slug is escaped so it stays a single path segment; the answer's id is what
    /// CoStreamStateAsync and WaitForHostAsync need afterwards.
    /// </summary>
    public async Task<CoStreamAsk> AskCoStreamAsync(
        string streamKey, string slug, bool isPrivate, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?> { ["streamKey"] = streamKey };
        if (isPrivate) body["private"] = true;
        return Ask(await PostAsync(
            $"/api/streams/{Uri.EscapeDataString(slug)}/costream", body, ct));
    }

    /// <summary>
    /// Re-reads one co-stream request's state by its id; this is the poll WaitForHostAsync repeats.
    /// </summary>
    public async Task<CoStreamAsk> CoStreamStateAsync(
        string streamKey, string slug, string id, CancellationToken ct = default) =>
        Ask(await PostAsync(
            $"/api/streams/{Uri.EscapeDataString(slug)}/costream/{Uri.EscapeDataString(id)}",
            new { streamKey }, ct));

    /// Re-asks on a fixed cadence until the host answers or the time ends.
    public async Task<CoStreamAsk> WaitForHostAsync(
        string streamKey, string slug, CoStreamAsk ask,
        TimeSpan every, TimeSpan giveUp, CancellationToken ct = default)
    {
        // The deadline is checked only before each delay, so the whole wait can overrun giveUp by
        // one interval plus a request. With giveUp 60 s and every 5 s, a poll started at 59 s
        // still runs and ends near 64 s.
        var until = DateTime.UtcNow + giveUp;
        // The host name is only for the error messages; an answer without one names the slug
        // instead.
        var host = ask.Host.Length > 0 ? ask.Host : slug;
        // Only "pending" keeps the loop going; the three final states stop it, and any other state
        // breaks out at once to the switch.
        while (ask.State is not "allowed" and not "denied" and not "removed")
        {
            if (ask.State != "pending")
                break;                      // active, or gone: nothing to wait for
            if (DateTime.UtcNow >= until)
            {
                // "expired" never comes from the site; it is set here so the switch can report a
                // timeout.
                ask = ask with { State = "expired" };
                break;
            }
            // A cancelled token ends the wait by throwing out of the delay, before the switch is
            // reached.
            await Task.Delay(every, ct);
            ask = await CoStreamStateAsync(streamKey, slug, ask.Id, ct);
        }
        // Only "allowed" returns; every other state, including an empty one, ends in a
        // StrmApiException carrying a message for the user.
        switch (ask.State)
        {
            case "allowed":
                return ask;
            case "denied":
                throw new StrmApiException(host + " said no to your co-stream.");
            case "expired":
                throw new StrmApiException(
                    host + " did not answer in time. You can ask again in a moment.");
            case "removed":
                throw new StrmApiException(host + " took the co-stream back.");
            case "active":
                throw new StrmApiException(
                    "This co-stream was started already (from the website?). Ask again to start it here.");
            default:
                throw new StrmApiException(
                    "The co-stream did not start (" + ask.State + ").");
        }
    }

    /// The co-stream requests the site holds for this key.
    public async Task<IReadOnlyList<CoStreamRequest>> CoStreamRequestsAsync(
        string streamKey, CancellationToken ct = default)
    {
        // A missing or non-array "requests" gives an empty list, and entries without an id are
        // skipped. A name falls back to the username, and private is set only by a literal JSON
        // true.
        var j = await PostAsync("/api/costream/requests", new { streamKey }, ct);
        var list = new List<CoStreamRequest>();
        if (j.TryGetProperty("requests", out var arr) &&
            arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
            {
                var id = Str(e, "id", "");
                if (id.Length == 0) continue;
                list.Add(new CoStreamRequest(
                    id,
                    Str(e, "name", Str(e, "username", "")),
                    Str(e, "username", ""),
                    Str(e, "state", ""),
                    e.TryGetProperty("private", out var p) &&
                        p.ValueKind == JsonValueKind.True));
            }
        return list;
    }

    /// Answers a co-stream request: allow or deny.
    public async Task AnswerCoStreamAsync(
        string streamKey, string id, bool allow, CancellationToken ct = default) =>
        await PostAsync("/api/costream/answer", new { streamKey, id, allow }, ct);

    public async Task RemoveCoStreamerAsync(
        string streamKey, string id, CancellationToken ct = default) =>
        await PostAsync("/api/costream/remove", new { streamKey, id }, ct);

    /// <summary>
    /// Missing fields become "", so an answer without a state lands in WaitForHostAsync's default
    /// branch.
    /// </summary>
    static CoStreamAsk Ask(JsonElement r) => new(
        Str(r, "id", ""), Str(r, "state", ""), Str(r, "host", ""));

    /// Feedback out. With a key the stream key is sent; without one the
    /// e-mail is sent instead.
    public async Task<int> SendFeedbackAsync(
        string? streamKey, string kind, string message, string? email,
        string appVersion, CancellationToken ct = default) =>
        Int(await PostAsync(
            "/api/app/feedback",
            streamKey is { Length: > 0 }
                ? new
                {
                    streamKey,
                    kind,
                    message = message.Trim(),
                    appVersion,
                }
                : new
                {
                    kind,
                    message = message.Trim(),
                    email = (email ?? "").Trim(),
                    appVersion,
                },
            ct),
            "id");

    /// The live channels the server lists.
    public async Task<IReadOnlyList<LiveChannel>> LiveAsync(CancellationToken ct = default)
    {
        string body;
        try
        {
            // GetStringAsync throws HttpRequestException on a failed status as well as on a
            // network failure, so both end up as the "cannot reach" message here.
            body = await http.GetStringAsync($"{_server}/api/live", ct);
        }
        catch (HttpRequestException e)
        {
            throw new StrmApiException($"cannot reach {_server}: {e.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // An HttpClient timeout arrives as TaskCanceledException while the caller's token is
            // not cancelled; the filter lets a real cancellation pass through unchanged.
            throw new StrmApiException("the site did not answer in time");
        }

        return ParseLive(body);
    }

    /// <summary>
    /// Reads the "streams" array of the live list. A root without that array gives an empty list,
    /// entries without a slug are skipped, and missing counts read as 0.
    /// </summary>
    public static IReadOnlyList<LiveChannel> ParseLive(string json)
    {
        var list = new List<LiveChannel>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("streams", out var arr) ||
                arr.ValueKind != JsonValueKind.Array)
                return list;
            foreach (var e in arr.EnumerateArray())
            {
                var slug = Str(e, "slug", "");
                if (slug.Length == 0) continue;
                list.Add(new LiveChannel(
                    slug,
                    Str(e, "title", ""),
                    Str(e, "game", ""),
                    Str(e, "owner", ""),
                    Int(e, "publishers"),
                    Int(e, "viewers"),
                    e.TryGetProperty("private", out var p) &&
                        p.ValueKind == JsonValueKind.True));
            }
        }
        catch (JsonException) { /* empty list: nothing is live */ }
        return list;
    }

    static int Int(JsonElement e, string name)
    {
        // Returns 0 unless the field is a JSON number that fits an int: 3.5 and 3e10 both fail
        // TryGetInt32 and give 0.
        return e.ValueKind == JsonValueKind.Object &&
            e.TryGetProperty(name, out var p) &&
            p.ValueKind == JsonValueKind.Number &&
            p.TryGetInt32(out var v)
            ? v
            : 0;
    }

    /// <summary>
    /// Shared request path for every POST: transport errors are wrapped first, then the status is
    /// judged, and only a JSON object is handed back.
    /// </summary>
    async Task<JsonElement> PostAsync(string path, object body, CancellationToken ct)
    {
        HttpResponseMessage res;
        try
        {
            res = await http.PostAsJsonAsync($"{_server}{path}", body, ct);
        }
        catch (HttpRequestException e)
        {
            throw new StrmApiException($"cannot reach {_server}: {e.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new StrmApiException("the site did not answer in time");
        }

        using (res)
        {
            // The body is read before the status is checked, so a failed answer can still supply
            // its "error" text.
            var text = await res.Content.ReadAsStringAsync(ct);
            // Empty or unparsable text leaves j at default, whose ValueKind is Undefined, so both
            // later checks see "no object".
            JsonElement j = default;
            try
            {
                if (text.Length > 0)
                    j = JsonDocument.Parse(text).RootElement.Clone();
            }
            catch (JsonException) { }

            if (!res.IsSuccessStatusCode)
            {
                var msg = j.ValueKind == JsonValueKind.Object
                    ? Str(j, "error", "")
                    : "";
                // With no "error" string in the body the message falls back to the code, for
                // example "the site said 503"; the status is passed along either way.
                throw new StrmApiException(
                    msg.Length > 0 ? msg : $"the site said {(int)res.StatusCode}",
                    (int)res.StatusCode);
            }
            // A success must carry an object, because callers read its properties; an array or
            // empty body throws here instead.
            if (j.ValueKind != JsonValueKind.Object)
                throw new StrmApiException("the site answered with something that is not JSON");
            return j;
        }
    }

    /// <summary>
    /// Gives the fallback when e is not an object, or the field is missing or not a string; a
    /// number 5 under that name yields the fallback.
    /// </summary>
    static string Str(JsonElement e, string name, string fallback = "") =>
        e.ValueKind == JsonValueKind.Object &&
        e.TryGetProperty(name, out var p) &&
        p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? fallback
            : fallback;
}
