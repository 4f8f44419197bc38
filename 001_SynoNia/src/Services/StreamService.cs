using System.Diagnostics;
using System.Net.Http;
using SynoNia.Core;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Streaming;

namespace SynoNia.Services;

/// <summary>
/// The Stream tab's face of the streamer: sign-in, FFmpeg, going live on the site, on Twitch, on YouTube, on a custom server or in a Talkie voice room, and the stream's health.
/// </summary>
public sealed class StreamService : IDisposable
{
    /// <summary>Where the downloadable copy of FFmpeg comes from.</summary>
    public const string FfmpegManifestUrl = "https://downloads.example/x3d/dl/ffmpeg.yml";

    private readonly AppServices _s;
    private readonly StreamStore _store;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly HttpClient _downloads = new() { Timeout = TimeSpan.FromMinutes(30) };  // the FFmpeg download is tens of MB on a slow line

    public StreamService(AppServices s)
    {
        _s = s;
        _store = new StreamStore(s.Docs, App.IsSnapshot);
        Profile = _store.Load();
        // For example "SynoNia/1.2.3": three parts of the assembly version, or "0" when there is
        // none.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SynoNia/" + (typeof(StreamService).Assembly.GetName().Version?.ToString(3) ?? "0"));
        Engine.Log += m => _s.Log.Log($"stream: {m}");
        Engine.StateChanged += OnEngineState;
        // Stopwatch.GetElapsedTime(0) is the monotonic clock in seconds. Encoder and studio
        // samples use the same time base, so the health can line them up.
        Engine.Stats += sample => Health?.AddEncoder(Stopwatch.GetElapsedTime(0).TotalSeconds, sample);
        Twitch = new TwitchService(s, this);
    }

    public StreamEngine Engine { get; } = new();
    public StreamProfile Profile { get; }
    public FfmpegInfo? Ffmpeg { get; private set; }
    public TwitchService Twitch { get; }
    public string? WatchUrl { get; private set; }
    public string? CoStreamingWith { get; private set; }
    public Destination LiveOn { get; private set; }
    public bool IsTest { get; private set; }
    public int Attempt { get; private set; } = 1;

    /// <summary>The channel address of the signed-in account, or null when there is none.</summary>
    public string? ChannelUrl => Profile.ChannelUrl.Length > 0 ? Profile.ChannelUrl : null;

    /// <summary>
    /// Starting counts as live, so the buttons act as soon as a start begins.
    /// </summary>
    public bool IsLive => Engine.State is StreamState.Starting or StreamState.Live;

    /// <summary>The streamer health part, fed while a stream is on.</summary>
    public StreamHealth? Health { get; private set; }
    /// <summary>The latest health report, for the window.</summary>
    public HealthReport HealthNow { get; private set; } = HealthReport.Waiting;
    /// <summary>The last stream's one line report, for the log.</summary>
    public string? LastReport { get; private set; }

    private void StartHealth()
    {
        // A leftover health from an earlier stream is dropped without a report.
        StopHealth(false);
        var settings = Engine.Settings;
        if (settings is null)
        {
            return;
        }
        // When the studio is the picture, its own stats line (once a second) feeds the health: its repeats and its audio gaps. Subscribed once.
        if (!_studioHooked && _s.Studio is { } studio)
        {
            _studioHooked = true;
            studio.Stats += st =>
            {
                _lastBreakdown = st.Breakdown;
                if (Health is { FromStudio: true } sh)
                {
                    sh.AddStudio(Stopwatch.GetElapsedTime(0).TotalSeconds, st.Fps, st.RenderMs, st.Frames, st.Repeated, st.AudioGaps + st.AudioDrops);
                }
            };
        }
        Health = new StreamHealth(StreamRates.CleanFps(settings.Fps), Engine.TotalKbps, Engine.FromStudio, settings.RateControl != RateControl.Vbr);
        HealthNow = HealthReport.Waiting;
        _healthStarted = DateTimeOffset.Now;
        // The first tick comes 10 s after the start, then one every 10 s. Exceptions are caught
        // because one escaping a timer callback would end the process.
        _healthTimer = new Timer(_ =>
        {
            try { HealthTick(); }
            catch (Exception e) { _s.Log.Log($"stream health: {e.Message}"); }
        }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Written by the studio's stats handler and read by the health timer, which can run on
    /// different threads.
    /// </summary>
    private volatile string _lastBreakdown = "";

    private void HealthTick()
    {
        var h = Health;
        if (h is null)
        {
            return;
        }
        var r = h.Now();
        HealthNow = r;
        h.Count(r);
        if (r.Level != HealthLevel.Good)
        {
            // Anything short of the best gets a log line, plus the studio's last-second breakdown when we have it.
            _s.Log.Log(r.LogLine(h.FromStudio) + (h.FromStudio && _lastBreakdown.Length > 0 ? " · last second (avg/worst ms): " + _lastBreakdown : ""));
        }
        Changed?.Invoke();
    }

    private void StopHealth(bool report)
    {
        _healthTimer?.Dispose(); _healthTimer = null;
        if (report && Health is { } h)
        {
            // The report covers the time since StartHealth, counted for each attempt.
            LastReport = h.Summary(DateTimeOffset.Now - _healthStarted);
            _s.Log.Log(LastReport);
        }
        Health = null;
        HealthNow = HealthReport.Waiting;
    }

    private Timer? _healthTimer;
    private DateTimeOffset _healthStarted;
    private bool _studioHooked;

    /// <summary>Starts streaming to Twitch, with Enhanced Broadcasting or as a bandwidth test when the profile asks for it.</summary>
    public async Task GoLiveTwitchAsync(StreamSettings settings, CaptureSource source, string title, string game)
    {
        LastError = null;
        if (Engine.IsBusy)
        {
            return;
        }
        var ff = await EnsureFfmpegAsync();
        if (ff is null || !ff.CanStream)
        {
            throw new InvalidOperationException(ff is null ? "FFmpeg is not installed yet." : ff.Summary);
        }
        if (!ff.Flv)
        {
            throw new InvalidOperationException("This FFmpeg cannot send RTMP, which Twitch needs.");
        }
        var test = Profile.TwitchTestStream;
        var target = await Twitch.PrepareAsync(title, game, !test);
        if (test)
        {
            // Outside Enhanced Broadcasting the test flag goes on the stream key.
            target = target with { Secret = target.Secret + "?bandwidthtest=true" };
        }
        if (Profile.TwitchEnhanced)
        {
            if (settings.Encoder != StreamEncoder.Nvenc)
            {
                throw new InvalidOperationException("Enhanced Broadcasting needs an NVIDIA graphics card (NVENC). Switch it off in the Twitch settings to stream the normal way.");
            }
            TwitchEnhanced.Config config;
            try
            {
                config = await Twitch.EnhancedConfigAsync(EnhancedWish());
            }
            catch (TwitchEnhancedException e)
            {
                throw new InvalidOperationException("Twitch Enhanced Broadcasting: " + e.Message + " Switch it off in the Twitch settings to stream the normal way.");
            }
            var url = config.PublishUrl(true) ?? throw new InvalidOperationException("Twitch Enhanced Broadcasting: Twitch gave no address to send to.");
            var video = config.Video[0];
            _s.Log.Log("stream: Twitch Enhanced Broadcasting: " + config.Summary() + (config.Status == TwitchEnhanced.Result.Warning ? " · warning: " + config.StatusText : ""));
            LastEnhanced = config.Summary();
            var key = config.PublishKey(true);
            // The first video track Twitch hands out sets the picture we send.
            settings = settings with
            {
                Width = video.Width,
                Height = video.Height,
                Fps = (int)Math.Round(video.Fps),
                VideoKbps = video.Kbps,
                Codec = video.Codec switch
                {
                    TwitchEnhanced.Codec.Hevc => StreamCodec.Hevc,
                    TwitchEnhanced.Codec.Av1 => StreamCodec.Av1,
                    _ => StreamCodec.H264,
                },
            };
            if (test)
            {
                url = url + (url.Contains('?') ? "&" : "?") + "bandwidthtest=true";
            }
            target = new IngestTarget(IngestProtocol.Rtmp, url, key, config);
        }
        if (test)
        {
            _s.Log.Log("stream: Twitch TEST stream (bandwidthtest): not shown on the channel, see inspector.twitch.tv");
        }
        StartPlatform(Destination.Twitch, Twitch.ChannelUrl, ff, settings, source, target, test);
    }

    /// <summary>The last Enhanced Broadcasting set-up Twitch gave, for the window.</summary>
    public string? LastEnhanced { get; private set; }

    /// <summary>What we ask Twitch for with Enhanced Broadcasting; zero limits mean none.</summary>
    public TwitchEnhanced.Wish EnhancedWish()
    {
        // Zero or a negative value means no limit, sent as null; for example 6000 stays 6000 and 0
        // becomes null.
        int? maxKbps = Profile.TwitchEnhancedMaxKbps <= 0 ? null : Profile.TwitchEnhancedMaxKbps;
        int? maxTracks = Profile.TwitchEnhancedMaxTracks <= 0 ? null : Profile.TwitchEnhancedMaxTracks;
        return new TwitchEnhanced.Wish(Profile.TwitchEnhancedWidth, Profile.TwitchEnhancedHeight, Profile.TwitchEnhancedFps, maxKbps, maxTracks, 0);
    }

    public async Task GoLiveYouTubeAsync(StreamSettings settings, CaptureSource source)
    {
        LastError = null;
        if (Engine.IsBusy)
        {
            return;
        }
        // Empty both when no key is stored and when the stored one cannot be read on this account.
        var key = StreamStore.Unprotect(Profile.YouTubeKeyEnc);
        if (key.Length == 0)
        {
            throw new InvalidOperationException("Paste your YouTube stream key first (YouTube Studio › Go live › Stream).");
        }
        var ff = await EnsureFfmpegAsync();
        if (ff is null || !ff.CanStream)
        {
            throw new InvalidOperationException(ff is null ? "FFmpeg is not installed yet." : ff.Summary);
        }
        if (!ff.Flv)
        {
            throw new InvalidOperationException("This FFmpeg cannot send RTMP, which YouTube needs.");
        }
        StartPlatform(Destination.YouTube, "https://studio.youtube.com/", ff, settings, source, new IngestTarget(IngestProtocol.Rtmp, YouTubeKey.Url(Profile.YouTubeUrl), key, null));
    }

    public async Task GoLiveCustomAsync(StreamSettings settings, CaptureSource source)
    {
        LastError = null;
        if (Engine.IsBusy)
        {
            return;
        }
        var key = StreamStore.Unprotect(Profile.CustomKeyEnc);
        var url = CustomServer.CleanUrl(Profile.CustomUrl);
        if (url is null)
        {
            throw new InvalidOperationException("Fill in the address of your server first (rtmp:// or rtmps://), in the stream settings.");
        }
        if (key.Length == 0)
        {
            throw new InvalidOperationException("Fill in the stream key of your server first, in the stream settings.");
        }
        var ff = await EnsureFfmpegAsync();
        if (ff is null || !ff.CanStream)
        {
            throw new InvalidOperationException(ff is null ? "FFmpeg is not installed yet." : ff.Summary);
        }
        if (!ff.Flv)
        {
            throw new InvalidOperationException("This FFmpeg cannot send RTMP, which that server needs.");
        }
        StartPlatform(Destination.Custom, "", ff, settings, source, new IngestTarget(IngestProtocol.Rtmp, url, key, null));
    }

    /// <summary>
    /// True only when the address cleans up and the stored key can be read here.
    /// </summary>
    public bool HasCustomServer => CustomServer.CleanUrl(Profile.CustomUrl) is not null && StreamStore.Unprotect(Profile.CustomKeyEnc).Length > 0;

    public string CustomServerName => CustomServer.Name(Profile.CustomName, Profile.CustomUrl);

    /// <summary>Stores the custom server; an empty pasted key keeps the stored one.</summary>
    public void SaveCustomServer(string url, string? name, string pastedKey)
    {
        Profile.CustomUrl = CustomServer.CleanUrl(url) ?? "";
        Profile.CustomName = name?.Trim() ?? "";
        // A pasted key that is empty after cleaning leaves the stored key as it is. An address
        // that does not clean up is stored as "".
        var key = CustomServer.CleanKey(pastedKey);
        if (key.Length > 0)
        {
            Profile.CustomKeyEnc = StreamStore.Protect(key);
        }
        Save();
        Changed?.Invoke();
    }

    public void ForgetCustomServer()
    {
        Profile.CustomUrl = "";
        Profile.CustomName = "";
        Profile.CustomKeyEnc = "";
        Save();
        Changed?.Invoke();
    }

    // One start for every outside platform: none of the site's or Talkie's state goes with it.
    private void StartPlatform(Destination where, string watchUrl, FfmpegInfo ff, StreamSettings settings, CaptureSource source, IngestTarget target, bool test = false)
    {
        // A platform stream clears the site and Talkie state first. Its stop then calls neither
        // the site nor Talkie, and co-stream polling stays off.
        IsPrivateLive = false;
        CoStreamingWith = null;
        WatchUrl = watchUrl.Length > 0 ? watchUrl : null;
        _liveKey = "";
        _liveRoom = null;
        _talkieChannel = 0;
        TalkieRoom = null;
        LiveOn = where;
        IsTest = test;
        _s.Log.Log($"stream: go live on {where} {settings.Describe} on {(source.IsStudio ? "the studio" : source.Label)}");
        _userStopped = false;
        _wentLive = false;
        Attempt = 1;
        _lastSource = source;
        _lastEncoder = settings.Encoder;
        // Run again for every retry, so each attempt resolves the source anew; for the studio this
        // asks PrepareOutput again. Storing the result in _lastSource lets StopAsync and the
        // failure message look at the source actually in use.
        _restart = () => Engine.Start(ff.Path, settings, _lastSource = Resolve(settings, source, target), target, _s.Topology.AllCpusMask);
        _restart();
    }

    public void SaveYouTubeKey(string pasted)
    {
        var key = YouTubeKey.Clean(pasted);
        // Unlike the custom server, an empty paste here clears the stored key.
        Profile.YouTubeKeyEnc = key.Length == 0 ? "" : StreamStore.Protect(key);
        Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// A key this Windows account cannot unprotect counts as no key.
    /// </summary>
    public bool HasYouTubeKey => Profile.YouTubeKeyEnc.Length > 0 && StreamStore.Unprotect(Profile.YouTubeKeyEnc).Length > 0;

    // FFmpeg in order: the user's chosen path, the usual places, our own download, PATH.
    public async Task<FfmpegInfo?> FindFfmpegAsync()
    {
        var exe = FfmpegLocator.Find(_s.DataDir, Profile.FfmpegPath);
        Ffmpeg = exe is null ? null : await FfmpegLocator.ProbeAsync(exe);
        Changed?.Invoke();
        return Ffmpeg;
    }

    private Task<FfmpegInfo?>? _ensure;
    private readonly object _ensureGate = new();

    /// <summary>
    /// What the Stream tab calls before it shows its buttons: the FFmpeg it can use, fetched once by itself if there is none that can stream. Safe to call again: one attempt at a time, and a failed one lets a later call try again.
    /// </summary>
    public Task<FfmpegInfo?> EnsureFfmpegAsync()
    {
        lock (_ensureGate)
        {
            // Every caller shares one attempt: the first call starts it and later callers get the
            // same task. A successful attempt stays cached, so later calls return its result
            // without looking again. Only the catch below clears it so another attempt can run.
            return _ensure ??= EnsureOnceAsync();
        }
    }

    private async Task<FfmpegInfo?> EnsureOnceAsync()
    {
        try
        {
            var found = Ffmpeg ?? await FindFfmpegAsync();
            // Download only when nothing here can stream; a snapshot run never downloads.
            if ((found is { CanStream: true }) || App.IsSnapshot)
            {
                return found;
            }
            _s.Log.Log("stream: no FFmpeg that can stream on this PC" + (found is null ? "" : $" ({found.Summary})") + ", downloading MELVITRA HQ's own copy");
            // Nobody watches the progress of this download, so the reporter ignores it.
            await InstallFfmpegAsync(new Progress<double>(_ => { }));
            return Ffmpeg;
        }
        catch (Exception e)
        {
            _s.Log.Log($"stream: FFmpeg could not be downloaded by itself: {e.Message}");
            // Let a later open of the tab try again: an offline start is no reason to give up for the whole process.
            lock (_ensureGate)
            {
                _ensure = null;
            }
            // After a failure this returns whatever was found before, which may be an FFmpeg that
            // cannot stream, or null.
            return Ffmpeg;
        }
    }

    /// <summary>Downloads the FFmpeg build for this computer, then looks it up.</summary>
    public async Task InstallFfmpegAsync(IProgress<double> progress)
    {
        _s.Log.Log($"stream: downloading FFmpeg from {FfmpegManifestUrl}");
        await FfmpegLocator.InstallAsync(_downloads, FfmpegManifestUrl, _s.DataDir, progress);
        await FindFfmpegAsync();
        _s.Log.Log($"stream: FFmpeg installed: {Ffmpeg?.Summary}");
    }

    // SIGN-IN. The password is used once; only the stream key is kept, protected.
    public async Task SignInAsync(string username, string password)
    {
        // The user name is trimmed, the password is sent as typed.
        var r = await new StrmApi(_http, Profile.Server).LoginAsync(username.Trim(), password);
        Profile.Username = r.Username;
        Profile.KeyEnc = StreamStore.Protect(r.StreamKey);
        Profile.ChannelUrl = r.Url;
        Save();
        _s.Log.Log($"stream: signed in as {r.Username}");
        Changed?.Invoke();
    }

    public async Task SignOutAsync()
    {
        // The stream is stopped before the key is erased, so the site's session is closed first.
        if (Engine.IsBusy)
        {
            await StopAsync();
        }
        Profile.KeyEnc = "";
        Profile.Username = "";
        Profile.ChannelUrl = "";
        Save();
        _s.Log.Log("stream: signed out");
        Changed?.Invoke();
    }

    public bool IsPrivateLive { get; private set; }

    /// <summary>Sends a feedback message to the site; signed in, the account's key goes with it. Returns the site's id.</summary>
    /// <param name="kind">"feedback", "idea" or "bug".</param>
    public async Task<int> SendFeedbackAsync(string kind, string message, string email)
    {
        // Not signed in, or a key this Windows account cannot read, sends the feedback without an
        // account, as null.
        string key = Profile.SignedIn
            ? StreamStore.Unprotect(Profile.KeyEnc)
            : "";
        var v = typeof(StreamService).Assembly.GetName().Version?.ToString(3) ?? "0";
        var id = await new StrmApi(_http, Profile.Server).SendFeedbackAsync(
            key.Length > 0 ? key : null, kind, message, email, v);
        _s.Log.Log($"feedback: sent ({kind}, id {id})");
        return id;
    }

    /// <summary>Whether feedback can go out in the account's name.</summary>
    public bool CanSendAsAccount => Profile.SignedIn && StreamStore.Unprotect(Profile.KeyEnc).Length > 0;

    public async Task<IReadOnlyList<LiveChannel>> LiveChannelsAsync()
    {
        // A "file:" server is the offline pretend site, which has no live channels.
        if (Profile.Server.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }
        // Talkie's list first; the site's own list when Talkie has none.
        IReadOnlyList<LiveChannel>? all = null;
        // A Talkie failure falls back to the site's list like an empty answer does. A failure of
        // the site's list is not caught.
        try { all = await _s.Talkie.LiveAsync(); }
        catch { }
        all ??= await new StrmApi(_http, Profile.Server).LiveAsync();
        // Our own channel is left out.
        var own = (Profile.ChannelUrl.TrimEnd('/').Split('/').LastOrDefault() ?? "").ToLowerInvariant();
        return all.Where(c => !c.Slug.Equals(own, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Start streaming to YOUR channel. <paramref name="coStream"/> streams into that channel instead of your own. <paramref name="isPrivate"/> makes a solo stream private.</summary>
    public async Task GoLiveAsync(
        StreamSettings settings, CaptureSource source, string title, string game,
        LiveChannel? coStream = null, bool isPrivate = false,
        CancellationToken ct = default)
    {
        LastError = null;
        if (Engine.IsBusy)
        {
            return;
        }
        var ff = await EnsureFfmpegAsync() ?? throw new InvalidOperationException("FFmpeg is not installed yet.");
        if (!ff.CanStream)
        {
            throw new InvalidOperationException(ff.Summary);
        }
        IngestTarget target;
        if (Profile.Server.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            // The whole flow offline against a pretend site: nothing goes out.
            target = new IngestTarget(IngestProtocol.File, Profile.Server[5..], "");
        }
        else
        {
            var key = StreamStore.Unprotect(Profile.KeyEnc);
            if (key.Length == 0)
            {
                throw new InvalidOperationException("Sign in first (the stored key cannot be read on this Windows account).");
            }
            // A co-stream asks the host first and waits for the answer.
            string? requestId = null;
            if (coStream is not null)
            {
                requestId = await AskHostAsync(key, coStream, ct);
            }
            var start = await new StrmApi(_http, Profile.Server).StartAsync(
                key, title.Trim(), game.Trim(), coStream?.Slug, coStream?.IsPrivate ?? isPrivate, requestId);
            // A co-stream takes the host channel's privacy; isPrivate applies only to a solo
            // stream.
            IsPrivateLive = coStream?.IsPrivate ?? isPrivate;
            // The answer carries the channel's address; a co-stream on someone else's channel is not ours to store.
            if (coStream is null && start.Url.Length > 0)
            {
                Profile.ChannelUrl = start.Url;
                Save();
            }
            _liveRoom = coStream?.Slug;
            CoStreamingWith = coStream is null ? null : coStream.Owner.Length > 0 ? coStream.Owner : coStream.Slug;
            // A private stream has no watch address. Otherwise the answer's address is used, or
            // the stored channel when the answer has none.
            WatchUrl = IsPrivateLive ? null : start.Url.Length > 0 ? start.Url : ChannelUrl;
            if (start.Preferred is null)
            {
                // The site already opened a session for this start. It is closed, best-effort,
                // before the error, so no session is left open.
                try { await new StrmApi(_http, Profile.Server).StopAsync(key, coStream?.Slug); } catch { }
                throw new InvalidOperationException("The site does not take streams from this app yet: its answer has no ingest address. The server side (LiveKit Ingress) still has to be switched on.");
            }
            target = start.Preferred;
            // The site's preferred ingest is WHIP; an FFmpeg without WHIP falls back to the RTMP
            // offer.
            if (target.Protocol == IngestProtocol.Whip && !ff.Whip)
            {
                target = start.Rtmp ?? throw new InvalidOperationException("This FFmpeg cannot send WHIP and the site offers no RTMP.");
            }
            // Set only after the site accepted the start. Stop, Dispose and the request polling
            // call the site only when this holds a key.
            _liveKey = key;
            WatchCoStreamRequests(coStream is null);
        }
        LiveOn = Destination.Site;
        IsTest = false;
        if (coStream is not null)
        {
            _s.Log.Log($"stream: co-streaming into {coStream.Slug} ({coStream.Owner})");
        }
        _s.Log.Log($"stream: go live \"{game}\" / \"{title}\" {settings.Describe} on {source.Label} via {target.Protocol}");
        _userStopped = false;
        _wentLive = false;
        Attempt = 1;
        _lastSource = source;
        _lastEncoder = settings.Encoder;
        _restart = () => Engine.Start(ff.Path, settings, _lastSource = Resolve(settings, source, target), target, _s.Topology.AllCpusMask);
        _restart();
    }

    /// <summary>Asks the host whether we may co-stream with them and waits for their answer. Returns the id the site aimed us at.</summary>
    private async Task<string?> AskHostAsync(string key, LiveChannel host, CancellationToken ct)
    {
        var api = new StrmApi(_http, Profile.Server);
        var first = await api.AskCoStreamAsync(key, host.Slug, host.IsPrivate, ct);
        // The name shown while waiting is the site's host name if given, else the channel owner,
        // else the slug.
        CoStreamWaitingFor = first.Host.Length > 0 ? first.Host : (host.Owner.Length > 0 ? host.Owner : host.Slug);
        _s.Log.Log($"stream: asked {host.Slug} to co-stream, waiting for the answer");
        Changed?.Invoke();
        // On an answer, a timeout, a cancel or an error, the finally clears the waiting name and
        // tells the window.
        try { return (await api.WaitForHostAsync(key, host.Slug, first, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(130), ct)).Id; }
        finally
        {
            CoStreamWaitingFor = null;
            Changed?.Invoke();
        }
    }

    // The co-stream requests on YOUR channel, polled while live. Only while this stream is on your own channel.
    private void WatchCoStreamRequests(bool on)
    {
        _requestsTimer?.Dispose();
        _requestsTimer = null;
        if (on)
        {
            // The first poll runs at once, then one every 4 s.
            _requestsTimer = new Timer(_ => _ = RefreshCoStreamRequestsAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(4));
        }
        else if (CoStreamRequests.Count > 0)
        {
            CoStreamRequests = [];
            Changed?.Invoke();
        }
    }

    private async Task RefreshCoStreamRequestsAsync()
    {
        // The 4 s timer, AnswerCoStreamAsync and RemoveCoStreamerAsync can all call this. A call
        // that overlaps one in flight returns at once, and the next tick picks up the change.
        if (Interlocked.Exchange(ref _requestsBusy, 1) == 1)
        {
            return;
        }
        try
        {
            var key = _liveKey;
            // A set _liveRoom means we stream into someone else's channel, which has no requests
            // of ours to poll.
            if (key.Length == 0 || _liveRoom is not null)
            {
                return;
            }
            var list = await new StrmApi(_http, Profile.Server).CoStreamRequestsAsync(key);
            // _liveKey is read again after the await: a stop during the request empties it, and
            // the list must not come back after the stream ended.
            if (_liveKey.Length == 0 || list.SequenceEqual(CoStreamRequests))
            {
                return;   // the stream ended while we asked, or nothing new
            }
            foreach (var r in list.Where(r => r.IsPending && !CoStreamRequests.Any(o => o.Id == r.Id)))
            {
                _s.Log.Log($"stream: {r.Username} asks to co-stream with you");
            }
            CoStreamRequests = list;
            Changed?.Invoke();
        }
        catch
        {
            // A missing answer is not worth an error every few seconds.
        }
        finally
        {
            Interlocked.Exchange(ref _requestsBusy, 0);
        }
    }

    /// <summary>The co-stream requests on OUR channel now. Empty while nobody asks.</summary>
    public IReadOnlyList<CoStreamRequest> CoStreamRequests { get; private set; } = [];

    /// <summary>Allow or refuse someone's co-stream on YOUR channel, then reload the list.</summary>
    public async Task AnswerCoStreamAsync(CoStreamRequest request, bool allow)
    {
        if (_liveKey.Length == 0)
        {
            return;
        }
        await new StrmApi(_http, Profile.Server).AnswerCoStreamAsync(_liveKey, request.Id, allow);
        _s.Log.Log($"stream: {(allow ? "allowed" : "said no to")} {request.Username}'s co-stream");
        await RefreshCoStreamRequestsAsync();
    }

    /// <summary>Remove someone who is co-streaming with you, then reload the list.</summary>
    public async Task RemoveCoStreamerAsync(CoStreamRequest request)
    {
        if (_liveKey.Length == 0)
        {
            return;
        }
        await new StrmApi(_http, Profile.Server).RemoveCoStreamerAsync(_liveKey, request.Id);
        _s.Log.Log($"stream: removed {request.Username}'s co-stream");
        await RefreshCoStreamRequestsAsync();
    }

    public string? LastError { get; private set; }

    /// <summary>The studio's picture, as a capture source, while the studio runs (PrepareOutput resolves it).</summary>
    public CaptureSource? StudioSource => _s.Studio.Available ? CaptureSource.FromStudio(0, 0, "pending", "pending", 60) : null;

    public event Action <object>? SettingsChanged;
    /// <summary>Something the window might want to show again (stream state, signed in).</summary>
    public event Action? Changed;
    /// <summary>FROM is the page that saved the settings.</summary>
    public void SettingsSaved(object? from)
    {
        Save();
        SettingsChanged?.Invoke(from);
    }

    public void Save()
    {
        if (App.IsSnapshot)
        {
            return;   // showcasing must not touch the user's own setup
        }
        try { _store.Save(Profile); }
        catch (Exception e) { _s.Log.Log($"stream: profile not saved: {e.Message}"); }
    }

    /// <summary>The screens DXGI offers.</summary>
    public IReadOnlyList<CaptureSource> Screens() => DxgiOutputs.List();

    /// <summary>The name of the first curated game that is running, or null.</summary>
    public string? RunningGameName()
    {
        try
        {
            foreach (var g in _s.GamesNow())
            {
                // Games without a process name are skipped; the first running game in GamesNow's
                // order wins.
                if (g.ProcessName.Length > 0 && _s.Proc.PidsOf(g.ProcessName).Count > 0)
                {
                    return g.Name;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>The window of a running curated game, as a capture source. Null when no curated game is running or its window is not there yet.</summary>
    public CaptureSource? FindGameWindow()
    {
        try
        {
            foreach (var g in _s.GamesNow())
            {
                if (g.ProcessName.Length == 0 || _s.Proc.PidsOf(g.ProcessName).Count == 0)
                {
                    continue;   // not running: nothing to capture for it
                }
                if (GameWindows.Find(g.ProcessName) is { } w)
                {
                    return w;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>The voice room's name while a Talkie stream is on.</summary>
    public string? TalkieRoom { get; private set; }
    /// <summary>The quick call's own channel id.</summary>
    private const int QuickCall = -1;
    private StreamSettings? _talkieSettings;
    private Task TellTalkieAsync(int channel, bool live) =>
        channel == QuickCall ? _s.Talkie.QuickStreamStateAsync(live) : _s.Talkie.StreamStateAsync(channel, live);

    public async Task GoLiveTalkieAsync(StreamSettings settings, CaptureSource source)
    {
        LastError = null;
        if (Engine.IsBusy)
        {
            return;
        }
        var voice = _s.Talkie.Voice;
        // A Talkie stream goes to a voice room or to the quick call, whichever Talkie's voice session is in.
        var quick = voice is { Connected: true, Quick: true };
        // A quick call is enough by itself. Otherwise the voice session must be connected to a
        // room with a positive id.
        if (!quick && (voice is null || !voice.Connected || voice.ChannelId <= 0))
        {
            throw new InvalidOperationException("Join a voice room in TALKIE first: a Talkie stream goes to the people in your voice room.");
        }
        var ff = await EnsureFfmpegAsync() ?? throw new InvalidOperationException("FFmpeg is not installed yet.");
        if (!ff.CanStream)
        {
            throw new InvalidOperationException(ff.Summary);
        }
        if (!ff.Whip)
        {
            throw new InvalidOperationException("This FFmpeg cannot send WHIP, which a Talkie stream needs. Install the FFmpeg the Stream tab offers.");
        }
        var target = quick
            ? await _s.Talkie.QuickStreamStartAsync()
            : await _s.Talkie.StreamStartAsync(voice!.ChannelId);
        _talkieChannel = quick ? QuickCall : voice!.ChannelId;
        TalkieRoom = voice.Room;
        LiveOn = Destination.Talkie;
        IsTest = false;
        IsPrivateLive = false;
        CoStreamingWith = null;
        WatchUrl = null;
        _liveKey = "";
        _liveRoom = null;
        _s.Log.Log($"stream: go live in {(quick ? "your quick call" : $"voice room \"{voice!.Room}\"")} {settings.Describe} on {source.Label}");
        _userStopped = false;
        _wentLive = false;
        Attempt = 1;
        _lastSource = source;
        _lastEncoder = settings.Encoder;
        // Kept so the stream can follow the user into another voice room.
        _talkieSettings = settings;
        _restart = () => Engine.Start(ff.Path, settings, _lastSource = Resolve(settings, source, target), target, _s.Topology.AllCpusMask);
        _restart();
    }

    /// <summary>Called when Talkie's voice session changes: the same room or call needs nothing, another room takes the stream along, else the stream stops.</summary>
    public void OnVoiceChanged()
    {
        // _talkieChannel 0 means no Talkie stream. A stream waiting between retry attempts still
        // counts as on, so it still follows the user.
        if (_talkieChannel == 0 || (!Engine.IsBusy && !IsRetrying))
        {
            return;
        }
        var voice = _s.Talkie.Voice;
        // QuickCall is -1 because 0 already means "none" and rooms have positive ids.
        if (_talkieChannel == QuickCall && voice is { Connected: true, Quick: true })
        {
            return;
        }
        if (voice is { Connected: true } && voice.ChannelId == _talkieChannel)
        {
            return;
        }
        // A move needs the settings and source of the last Talkie start. Without them the stream
        // stops instead.
        if (voice is { Connected: true, ChannelId: > 0 } && _talkieSettings is { } s && _lastSource is { } src)
        {
            _s.Log.Log($"stream: moved to the voice room \"{voice.Room}\", the stream moves with you");
            _ = MoveTalkieStreamAsync(s, src);
            return;
        }
        _s.Log.Log("stream: you left the voice room, the Talkie stream stops");
        _ = StopAsync();
    }

    // Close the old room's channel and open the new room's one.
    private async Task MoveTalkieStreamAsync(StreamSettings settings, CaptureSource source)
    {
        try
        {
            // The engine must stop first, because GoLiveTalkieAsync returns at once while the
            // engine is busy. The server stop then sets the old channel idle and clears
            // _talkieChannel before the new room opens.
            await Engine.StopAsync();
            await TellServerStoppedAsync();
            await GoLiveTalkieAsync(settings, source);
        }
        catch (Exception e)
        {
            _s.Log.Log($"stream: moving the stream to the other room failed: {e.Message}");
            LastError = e.Message;
        }
    }

    public async Task StopAsync()
    {
        _userStopped = true;
        // Setting _userStopped and clearing IsRetrying makes a retry that is still waiting do
        // nothing.
        IsRetrying = false;
        await Engine.StopAsync();
        // _lastSource is the resolved source, so this covers a studio stream even after retries.
        if (_lastSource is { } s && s.IsStudio)
        {
            _s.Studio.StopOutput();   // takes our stream off the studio's picture
        }
        await TellServerStoppedAsync();
    }

    // RECOVERY: a connection that fails before it ever goes live is tried again (up to MaxAttempts). One that was live and drops is not retried here.
    public bool IsRetrying { get; private set; }
    public string? CoStreamWaitingFor { get; private set; }
    public const int MaxAttempts = 3;
    private int _requestsBusy;
    private Timer? _requestsTimer;
    private int _talkieChannel;
    private string _liveKey = "";
    private string? _liveRoom;
    private Action? _restart;
    private CaptureSource? _lastSource;
    private StreamEncoder _lastEncoder;
    private bool _userStopped;
    private bool _wentLive;

    private bool TryAgain()
    {
        // Attempt starts at 1, so with MaxAttempts 3 there are at most two retries, three starts
        // in all. A stream that ever reached Live is never retried.
        if (_userStopped || _wentLive || _restart is null || Attempt >= MaxAttempts)
        {
            return false;
        }
        // An encoder that never opened will not open on a second try either.
        if (Engine.EncoderNeverOpened)
        {
            return false;
        }
        Attempt++;
        IsRetrying = true;
        _s.Log.Log($"stream: connection attempt failed before going live, trying again ({Attempt} of {MaxAttempts})");
        // Copied now, so the delayed call runs this stream's start even if _restart is replaced
        // during the wait.
        var retry = _restart;
        // Wait two seconds between attempts. IsRetrying is cleared first, so a stop during the
        // wait wins: with _userStopped set, or with the engine already busy from another start,
        // the retry does nothing.
        _ = Task.Delay(2000).ContinueWith(_ =>
        {
            IsRetrying = false;
            if (_userStopped || Engine.IsBusy)
            {
                Changed?.Invoke();
                return;
            }
            try
            {
                retry();
            }
            catch (Exception e)
            {
                _s.Log.Log($"stream: retry failed: {e.Message}");
                Changed?.Invoke();
            }
        });
        return true;
    }

    // Tells Talkie or the site that the stream ended; a failed call is only logged.
    private async Task TellServerStoppedAsync()
    {
        // Only one of these holds a value at a time, because every go-live clears the other.
        if (_talkieChannel != 0)
        {
            // Talkie keeps the room's channel; here it only goes back to idle.
            var channel = _talkieChannel;
            _talkieChannel = 0;
            TalkieRoom = null;
            await TellTalkieAsync(channel, false);
            return;
        }
        var key = _liveKey;
        _liveKey = "";
        var room = _liveRoom;
        _liveRoom = null;
        WatchCoStreamRequests(false);
        // Empty for platform streams and for the offline file target: there is no site session to
        // end.
        if (key.Length == 0)
        {
            return;
        }
        try
        {
            await new StrmApi(_http, Profile.Server).StopAsync(key, room);
        }
        catch (Exception e)
        {
            _s.Log.Log($"stream: stop call failed: {e.Message}");
        }
    }

    private CaptureSource Resolve(StreamSettings settings, CaptureSource source, IngestTarget target)
    {
        if (!source.IsStudio)
        {
            return source;
        }
        // The studio canvas is the frame, bent to the sizes the codec and encoder need.
        var c = _s.Studio.Collection.Canvas;
        // H.264 or the CPU encoder asks StreamSizes.Frame for strict sizes.
        var strict = settings.Codec == StreamCodec.H264 || settings.Encoder == StreamEncoder.X264;
        var (w, h) = StreamSizes.Frame(c.Width, c.Height, settings.Width, settings.Height, strict);
        var fps = StreamRates.CleanFps(settings.Fps);
        // With GPU encoding the studio gets its own recipe for the graphics card.
        var gpu = Profile.GpuEncode ? GpuEncodePlan.For(settings, target, w, h, fps) : null;
        return _s.Studio.PrepareOutput(w, h, fps, gpu);
    }

    private void OnEngineState(StreamState state)
    {
        // Each retry passes Starting again after Failed has cleared Health, so every attempt gets
        // its own health and report.
        if (state == StreamState.Starting && Health is null)
        {
            StartHealth();
        }
        else if (state is StreamState.Idle or StreamState.Failed)
        {
            StopHealth(true);
        }
        // Off the air the studio's picture goes back to being studio work only.
        if (state is StreamState.Idle or StreamState.Failed && _lastSource is { IsStudio: true })
        {
            // StopAsync also takes the stream off the studio's picture, so this can run twice for
            // one stop.
            _s.Studio.StopOutput();
        }
        if (state == StreamState.Live)
        {
            _wentLive = true;
            // Talkie shows the stream only once it is actually flowing.
            if (_talkieChannel != 0)
            {
                // Talkie is told the stream is live only once it reaches Live, not at Starting.
                _ = TellTalkieAsync(_talkieChannel, true);
            }
        }
        // A Talkie stream that was live and fell idle tells Talkie it ended.
        if (state is StreamState.Idle or StreamState.Failed && _talkieChannel != 0 && !IsRetrying && _wentLive)
        {
            var ch = _talkieChannel;
            _talkieChannel = 0;
            TalkieRoom = null;
            _ = TellTalkieAsync(ch, false);
        }
        if (state == StreamState.Failed)
        {
            // A retry returns before LastError and the server stop, so the site session or Talkie
            // channel stays open for the next attempt.
            if (TryAgain())
            {
                Changed?.Invoke();
                return;
            }
            // A window stream whose window is gone says so; otherwise the advice for the failure.
            LastError = _lastSource is { IsWindow: true } && FindGameWindow() is null
                ? "The game window closed, so the stream ended."
                : StreamAdvice.OnFailure(_lastEncoder, _wentLive, Engine.EncoderNeverOpened, Engine.Error);
            // Reached only when no retry follows, so the site's session ends once, after the last
            // attempt.
            _ = TellServerStoppedAsync();   // a failed stream is not on the air
        }
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Closing the app ends the channel even when an engine event is lost; best-effort and bounded.
        try
        {
            // Runs only while a site session is open. Task.Run keeps the async work off the
            // calling thread's context, so the bounded wait cannot block it. After 3 s closing
            // goes on regardless.
            if (_liveKey.Length > 0)
            {
                Task.Run(TellServerStoppedAsync).Wait(TimeSpan.FromSeconds(3));
            }
        }
        catch { }
        _requestsTimer?.Dispose();
        Engine.Dispose();
        _http.Dispose();
        _downloads.Dispose();
    }
}
