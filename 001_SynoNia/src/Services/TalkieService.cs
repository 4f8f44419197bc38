using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SynoNia.Core.Streaming;
using SynoNia.Core.Talkie;
using SynoNia.Streaming;

namespace SynoNia.Services;

/// <summary>
/// TALKIE as the app sees it: what the embedded page last told (voice, unread, busy), the
/// commands the app sends it, and the site calls made in the signed-in account's name (the
/// page's session, the live list, and streams into a voice room or the quick call).
/// </summary>
public sealed class TalkieService(AppServices s)
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private TalkieSession? _session;
    private string _sessionKey = "";

    /// <summary>True once the page has signed in and said it is ready.</summary>
    public bool PageIsLive { get; set; }
    /// <summary>The user set "busy": notices stay quiet.</summary>
    public bool Busy { get; set; }
    public bool SignedIn => s.Stream.Profile.SignedIn;

    public bool Unread { get; private set; }
    public event Action? UnreadChanged;

    /// <summary>Who voice mode is talking to; null when idle.</summary>
    public TalkiePageMessage? Voice { get; private set; }
    public event Action? VoiceChanged;

    /// <summary>A voice command for the page, e.g. "toggle-mute".</summary>
    public event Action<string>? CommandRequested;

    public void SetVoice(TalkiePageMessage? voice)
    {
        var was = Voice;
        Voice = voice;
        if (was?.Connected == voice?.Connected && was?.ChannelId == voice?.ChannelId && was?.Quick == voice?.Quick
            && was?.Room == voice?.Room && was?.Muted == voice?.Muted && was?.Deaf == voice?.Deaf) return;
        VoiceChanged?.Invoke();
    }

    public void SetUnread(bool unread)
    {
        if (unread == Unread) return;
        Unread = unread;
        UnreadChanged?.Invoke();
    }

    public void SendCommand(string command) => CommandRequested?.Invoke(command);

    /// <summary>The page's session for the signed-in account; null when signed out. A session is
    /// kept until a minute before it ends unless <paramref name="fresh"/>.</summary>
    public async Task<TalkieSession?> GetSessionAsync(bool fresh)
    {
        var key = Key();
        if (key.Length == 0) { _session = null; return null; }
        if (!fresh && _session is { } kept && _sessionKey == key && kept.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
            return kept;
        var j = await PostAsync("/api/talkie/session", new { streamKey = key });
        var user = j.TryGetProperty("user", out var u) ? u : default;
        _session = new TalkieSession(Str(j, "token"),
            DateTimeOffset.TryParse(Str(j, "expiresAt"), out var at) ? at : DateTimeOffset.UtcNow.AddHours(1),
            new TalkieUser(Int(user, "id"), Str(user, "username"), Str(user, "displayName")));
        _sessionKey = key;
        return _session;
    }

    /// <summary>The channels live in TALKIE; null when signed out.</summary>
    public async Task<IReadOnlyList<LiveChannel>?> LiveAsync()
    {
        if (await GetSessionAsync(false) is not { } session) return null;
        using var req = new HttpRequestMessage(HttpMethod.Get, Server + "/api/talkie/live");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        using var res = await _http.SendAsync(req);
        if (!res.IsSuccessStatusCode) throw new StrmApiException($"TALKIE said {(int)res.StatusCode}", (int)res.StatusCode);
        return StrmApi.ParseLive(await res.Content.ReadAsStringAsync());
    }

    /// <summary>Where a stream into this voice room goes (WHIP).</summary>
    public async Task<IngestTarget> StreamStartAsync(int channelId) =>
        Whip(await PostAsync($"/api/talkie/channels/{channelId}/stream", new { streamKey = Key() }));

    /// <summary>Where a stream into the quick call goes (WHIP).</summary>
    public async Task<IngestTarget> QuickStreamStartAsync() =>
        Whip(await PostAsync("/api/talkie/call/stream", new { streamKey = Key() }));

    /// <summary>Tells the room whether the stream is on.</summary>
    public Task StreamStateAsync(int channel, bool live) =>
        PostAsync($"/api/talkie/channels/{channel}/stream/state", new { streamKey = Key(), live });

    public Task QuickStreamStateAsync(bool live) =>
        PostAsync("/api/talkie/call/stream/state", new { streamKey = Key(), live });

    private string Server => s.Stream.Profile.Server.TrimEnd('/');

    private string Key()
    {
        try { return StreamStore.Unprotect(s.Stream.Profile.KeyEnc); }
        catch { return ""; }
    }

    private static IngestTarget Whip(JsonElement j)
    {
        var url = Str(j, "url");
        if (url.Length == 0) throw new StrmApiException("TALKIE answered without a stream address");
        return new IngestTarget(IngestProtocol.Whip, url, Str(j, "bearer"));
    }

    private async Task<JsonElement> PostAsync(string path, object body)
    {
        HttpResponseMessage res;
        try { res = await _http.PostAsJsonAsync(Server + path, body); }
        catch (HttpRequestException e) { throw new StrmApiException($"cannot reach {Server}: {e.Message}"); }
        catch (TaskCanceledException) { throw new StrmApiException("TALKIE did not answer in time"); }
        using (res)
        {
            var text = await res.Content.ReadAsStringAsync();
            JsonElement j = default;
            try { if (text.Length > 0) j = JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) { }
            if (!res.IsSuccessStatusCode)
                throw new StrmApiException(Str(j, "error") is { Length: > 0 } m ? m : $"TALKIE said {(int)res.StatusCode}", (int)res.StatusCode);
            return j;
        }
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    private static int Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : 0;
}
