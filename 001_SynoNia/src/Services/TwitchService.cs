using System.Diagnostics;
using System.Net.Http;
using SynoNia.Core.Streaming;
using SynoNia.Streaming;

namespace SynoNia.Services;

/// <summary>
/// Twitch for the Stream tab: the device-code sign-in, the stream key, the title and category,
/// and Enhanced Broadcasting's set-up. The sign-in is kept in the stream profile: the refresh
/// token protected for this Windows user, plus the channel's id and names.
/// </summary>
public sealed class TwitchService
{
    private readonly AppServices _s;
    private readonly StreamService _stream;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly TwitchClient _client;
    /// <summary>The tokens of this run; only the refresh token is saved.</summary>
    private TwitchTokens? _tokens;
    /// <summary>Stops the event client of this sign-in; null while none runs.</summary>
    private CancellationTokenSource? _events;

    public TwitchService(AppServices s, StreamService stream)
    {
        _s = s;
        _stream = stream;
        _client = new TwitchClient(_http, TwitchApp.ClientId);
    }

    private StreamProfile Profile => _stream.Profile;

    /// <summary>A saved sign-in this Windows account can read.</summary>
    public bool Connected => StreamStore.Unprotect(Profile.TwitchEnc).Length > 0;
    public string Name => Profile.TwitchName.Length > 0 ? Profile.TwitchName : Profile.TwitchLogin;
    public string ChannelUrl => "https://www.twitch.tv/" + Profile.TwitchLogin;
    /// <summary>Connected, disconnected, or the sign-in was lost.</summary>
    public event Action? Changed;
    /// <summary>The channel's alerts and chat, from a background thread, while an event client runs.</summary>
    public event Action<TwitchEvent>? Event;

    /// <summary>
    /// Stops the event client that runs, then, when <paramref name="run"/> and Twitch is connected,
    /// starts one for this sign-in.
    /// </summary>
    public void RunEvents(bool run)
    {
        _events?.Cancel();
        _events = null;
        if (!run || !Connected) return;
        var stop = _events = new CancellationTokenSource();
        var client = new TwitchEventClient(() => new ClientSocket(), _http, TwitchApp.ClientId,
            async (refused, _) => await AccessAsync(refused), Profile.TwitchUserId, alerts: true, chat: true);
        client.Event += e => Event?.Invoke(e);
        client.State += m => _s.Log.Log("twitch events: " + m);
        _ = Task.Run(() => client.RunAsync(stop.Token));
    }

    /// <summary>Shows the code, opens Twitch's page to type it in, and waits until the sign-in is done, refused or expired.</summary>
    public async Task ConnectAsync(Action<TwitchDeviceCode> showCode, CancellationToken ct)
    {
        var code = await _client.StartDeviceAsync(ct);
        showCode(code);
        if (code.VerificationUri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            try { Process.Start(new ProcessStartInfo(code.VerificationUri) { UseShellExecute = true }); } catch { }
        var wait = code.Interval;
        var until = DateTimeOffset.UtcNow.AddSeconds(code.ExpiresIn);
        TwitchTokens? tokens = null;
        while (tokens is null)
        {
            if (DateTimeOffset.UtcNow > until) throw new InvalidOperationException("The code ran out. Press Connect again.");
            await Task.Delay(TimeSpan.FromSeconds(wait), ct);
            var poll = await _client.PollDeviceAsync(code, ct);
            switch (poll.State)
            {
                case DevicePollState.Done: tokens = poll.Tokens; break;
                case DevicePollState.SlowDown: wait += 5; break;
                case DevicePollState.Pending: break;
                case DevicePollState.Expired: throw new InvalidOperationException("The code ran out. Press Connect again.");
                case DevicePollState.Denied: throw new InvalidOperationException("Twitch says you did not allow it.");
                default: throw new InvalidOperationException("Twitch refused the sign-in: " + poll.Message);
            }
        }
        var user = await _client.GetUserAsync(tokens.AccessToken, ct);
        _tokens = tokens;
        Profile.TwitchEnc = StreamStore.Protect(tokens.RefreshToken);
        Profile.TwitchUserId = user.Id;
        Profile.TwitchLogin = user.Login;
        Profile.TwitchName = user.DisplayName;
        _stream.Save();
        _s.Log.Log($"twitch: connected as {user.Login}");
        Changed?.Invoke();
    }

    /// <summary>Tells Twitch to cancel the sign-in and forgets it.</summary>
    public async Task DisconnectAsync()
    {
        var refresh = StreamStore.Unprotect(Profile.TwitchEnc);
        if (_tokens is { } t) await _client.RevokeAsync(t.AccessToken);
        if (refresh.Length > 0) await _client.RevokeAsync(refresh);
        Forget();
        _s.Log.Log("twitch: disconnected");
    }

    private void Forget()
    {
        _tokens = null;
        Profile.TwitchEnc = Profile.TwitchUserId = Profile.TwitchLogin = Profile.TwitchName = "";
        _stream.Save();
        Changed?.Invoke();
    }

    /// <summary>A fresh access token, new from Twitch when it <paramref name="refused"/> the last; a refresh Twitch refuses forgets the sign-in.</summary>
    private async Task<string> AccessAsync(bool refused = false)
    {
        if (!refused && _tokens is { } t && t.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1)) return t.AccessToken;
        var refresh = StreamStore.Unprotect(Profile.TwitchEnc);
        if (refresh.Length == 0) throw new InvalidOperationException("Connect Twitch first, in the stream settings.");
        try { _tokens = await _client.RefreshAsync(refresh); }
        catch (TwitchSignInNeededException) { Forget(); throw; }
        // Twitch hands out a new refresh token with every refresh.
        Profile.TwitchEnc = StreamStore.Protect(_tokens.RefreshToken);
        _stream.Save();
        return _tokens.AccessToken;
    }

    private async Task<string> StreamKeyAsync() => await _client.GetStreamKeyAsync(await AccessAsync(), Profile.TwitchUserId);

    /// <summary>Where to send the stream, with the channel's title and category set first when asked.</summary>
    public async Task<IngestTarget> PrepareAsync(string title, string game, bool updateChannel)
    {
        var key = await StreamKeyAsync();
        if (updateChannel)
        {
            // A title or category Twitch refuses is no reason not to go live.
            try
            {
                var access = await AccessAsync();
                await _client.SetChannelAsync(access, Profile.TwitchUserId, title, await _client.FindCategoryAsync(access, game));
            }
            catch (Exception e) when (e is not TwitchSignInNeededException) { _s.Log.Log("twitch: title or category not set: " + e.Message); }
        }
        return new IngestTarget(IngestProtocol.Rtmp, await _client.IngestUrlAsync(), key);
    }

    /// <summary>Asks Twitch which qualities it wants for Enhanced Broadcasting.</summary>
    public async Task<TwitchEnhanced.Config> EnhancedConfigAsync(TwitchEnhanced.Wish wish) =>
        await TwitchEnhancedClient.AskAsync(_http, await StreamKeyAsync(), wish);
}
