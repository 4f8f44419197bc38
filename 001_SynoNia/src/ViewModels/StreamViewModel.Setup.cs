using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Core.Talkie;
using SynoNia.Services;
using SynoNia.Streaming;
using SynoNia.Views;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace SynoNia.ViewModels;

public partial class StreamViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The size the box settles on: a studio size pick, otherwise whatever is typed in
    /// (rounded down to even and kept sane).
    /// </summary>
    (int width, int height)? WantedCanvas()
    {
        // A picked size always wins over the boxes. The typed text counts only when the pick is
        // missing or has no size.
        var size = SelectedCanvas?.Size;
        if (size != null) return (size.Width, size.Height);
        if (int.TryParse(CanvasWidth, out var w) && int.TryParse(CanvasHeight, out var h)
            && w > 0 && h > 0)
            return (Math.Clamp(w, StudioLimits.MinWidth, StudioLimits.MaxWidth) & ~1, Math.Clamp(h, StudioLimits.MinHeight, StudioLimits.MaxHeight) & ~1);
        return null;
    }

    // The studio owns the size.
    void LoadCanvas()
    {
        if (!UsesStudio) return;
        var canvas = _s.Studio.Collection.Canvas;
        // The flag is restored, not cleared, because the constructor calls this while still
        // loading and clears the flag itself at the end.
        var wasLoading = _loading;
        _loading = true;
        SelectedCanvas = Sizes.FirstOrDefault(x => x.Size?.Is(canvas.Width, canvas.Height) == true)
                         ?? Sizes[^1];
        CanvasWidth = canvas.Width.ToString();
        CanvasHeight = canvas.Height.ToString();
        _loading = wasLoading;
        CanvasText = $"Now {canvas.Width} × {canvas.Height} · "
                   + $"{StreamSizes.AspectOf(canvas.Width, canvas.Height)} · {canvas.Fps} fps";
        OnPropertyChanged(nameof(CanvasChanged));
    }

    [RelayCommand]
    void ApplyCanvas()
    {
        // The size never changes while live. A null wanted size means the input is unusable, so
        // nothing is done.
        if (IsLive || WantedCanvas() is not { } size) return;
        _s.Studio.ChangeCanvas(size.width, size.height);
        // The canvas is read back from the studio after the change, so the screen shows what the
        // studio holds.
        LoadCanvas();
        UpdateAdvice();
        _svc.SettingsSaved(this);
    }

    // Encoder: NVIDIA, AMD or CPU. Filled after FFmpeg has been looked for.
    public ObservableCollection<EncoderOption> Encoders { get; } = new();
    public IReadOnlyList<string> X264Presets => FfmpegCommand.X264Presets;
    public ObservableCollection<CoreToggle> Cores { get; } = new();

    /// <summary>What pick cores follows: "Other die" on a pinned engine (and never the games' die).</summary>
    public string DefaultCoresLabel => _s.Topology.CanPin ? "Other die only" : "Upper half";

    public string CoresHint => !_s.Topology.CanPin
        ? "CPUs the encoder may use (the game runs on all of them: the fewer you tick, the less the encoder gets in its way)"
        : "CPUs the encoder may use (green border = the die your games are pinned to)";

    public bool IsSiteMode => GoLiveTo == Destination.Site;
    public bool IsTwitch => GoLiveTo == Destination.Twitch;
    public bool IsYouTube => GoLiveTo == Destination.YouTube;
    public bool IsCustomTarget => GoLiveTo == Destination.Custom;
    public bool IsTalkieTarget => GoLiveTo == Destination.Talkie;

    /// <summary>What goes out: resolution, FPS, kb/s, codec, encoder.</summary>
    public string PresetText
    {
        get
        {
            // Twitch Enhanced Broadcasting: Twitch's own ladder, HEVC, NVENC.
            if (GoLiveTo == Destination.Twitch && _svc.Profile.TwitchEnhanced)
            {
                var top = $"{EnhancedTop.Height}p{EnhancedTop.Fps}";
                // Integer division: 12000 shows as "12 Mb/s". A cap of 0 means no cap and shows as
                // "auto".
                var cap = _svc.Profile.TwitchEnhancedMaxKbps > 0
                    ? $"{_svc.Profile.TwitchEnhancedMaxKbps / 1000} Mb/s" : "auto";
                var tracks = _svc.Profile.TwitchEnhancedMaxTracks;
                // 0 tracks means Twitch decides, so it is shown as its maximum of 5.
                var want = tracks > 0 ? $"up to {tracks} qualities" : "up to 5 qualities";
                return $"Twitch · Enhanced Broadcasting · up to {top} HEVC ({want}, max {cap}) · NVENC";
            }
            var o = _svc.Profile.OutputFor(GoLiveTo);
            var enc = EncoderFor(GoLiveTo);
            // When FFmpeg has not been found, AV1 and HEVC count as unavailable.
            var codec = PlatformRules.Codec(GoLiveTo, enc,
                _svc.Ffmpeg?.Av1 == true, _svc.Ffmpeg?.Hevc == true);
            var size = $"{o.Width}×{o.Height}";
            if (UsesStudio) // The studio canvas decides the frame
            {
                var canvas = _s.Studio.Collection.Canvas;
                var (w, h) = StreamSizes.Frame(canvas.Width, canvas.Height, o.Width, o.Height,
                    codec == StreamCodec.H264);
                // The frame size is shown only when it differs from the saved output size.
                if (w != o.Width || h != o.Height) size = $"{w}×{h}";
            }
            return $"{Name(GoLiveTo)} · {size} · {o.Fps} fps · {o.VideoKbps} kb/s {(o.RateControl == RateControl.Vbr ? "VBR" : "CBR")} · "
                 + $"{PlatformRules.CodecName(codec)} · {EncoderName(enc)}";
        }
    }

    static string EncoderName(StreamEncoder e) => e switch
    {
        StreamEncoder.Nvenc => "NVENC",
        StreamEncoder.Amf => "AMD AMF",
        _ => "CPU x264",
    };

    static bool IsPlatform(Destination destination)
        => destination is Destination.Twitch or Destination.YouTube or Destination.Custom;

    /// <summary>The encoder the engine will use for this destination (what the chip draws from).</summary>
    StreamEncoder EncoderFor(Destination destination)
    {
        // With no encoder picked, CPU is used.
        var chosen = SelectedEncoder?.Value ?? StreamEncoder.X264;
        if (!IsPlatform(destination)) return chosen;
        var ff = _svc.Ffmpeg;
        // For Twitch, YouTube and custom, the pick is ignored whenever hardware exists. The order
        // is NVENC before AMF, and FFmpeg's detection before the encoder list. The pick is kept
        // only when neither is found.
        return chosen switch
        {
            _ when ff?.Nvenc == true => StreamEncoder.Nvenc,
            _ when ff?.Amf == true => StreamEncoder.Amf,
            _ when Encoders.Any(e => e.Value == StreamEncoder.Nvenc) => StreamEncoder.Nvenc,
            _ when Encoders.Any(e => e.Value == StreamEncoder.Amf) => StreamEncoder.Amf,
            _ => chosen,
        };
    }

    /// <summary>
    /// Ready to go live to the chosen destination.
    /// </summary>
    public bool ReadyToGoLive => GoLiveTo switch
    {
        Destination.Twitch => TwitchConnected,
        Destination.YouTube => HasYouTubeKey,
        Destination.Custom => HasCustomServer,
        _ => IsSignedIn,
    };

    public bool NeedsSetUp => !ReadyToGoLive;

    public string SetUpText => GoLiveTo switch
    {
        Destination.Twitch => "Connect Twitch first: stream settings.",
        Destination.YouTube => "Paste your YouTube stream key first: stream settings.",
        Destination.Custom => "Fill in your server and stream key first: stream settings.",
        _ => "Sign in to your MELVITRA HQ account first: stream settings.",
    };

    [RelayCommand]
    void SetUp()
    {
        // With no main window of this type, nothing happens.
        if (Application.Current?.MainWindow is MainWindow window)
            window.ViewModel.ShowStreamSettings(GoLiveTo);
    }

    [RelayCommand]
    void GoToStreamTab()
    {
        if (Application.Current?.MainWindow is MainWindow window)
            window.ViewModel.GoToStreamTab();
    }

    // Twitch: show the device code and wait for the sign-in
    CancellationTokenSource? _twitchConnect;

    [RelayCommand]
    async Task ConnectTwitch()
    {
        PlatformError = "";
        TwitchCode = "";
        IsConnectingTwitch = true;
        // CancelTwitch cancels this source, so it must exist before the wait starts.
        _twitchConnect = new CancellationTokenSource();
        try
        {
            // The code is set through the UI dispatcher because the callback may run off the UI
            // thread.
            await _svc.Twitch.ConnectAsync(code =>
                Application.Current?.Dispatcher.BeginInvoke(() => TwitchCode = code.UserCode), _twitchConnect.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            PlatformError = ex.Message;
        }
        finally
        {
            // This runs on success, failure or cancel: the code is hidden and the connection state
            // is read again.
            IsConnectingTwitch = false;
            TwitchCode = "";
            RefreshPlatforms();
        }
    }

    [RelayCommand]
    void CancelTwitch() => _twitchConnect?.Cancel();

    // Twitch Enhanced Broadcasting: the cap for the whole ladder and how many qualities make the list.
    /// <summary>Whether the sign-in the page already holds offers the switch (nothing to switch without one).</summary>
    public bool ShowTwitchEnhanced => TwitchConnected;
    public IReadOnlyList<Choice> EnhancedUploadChoices { get; } =
    [
        new("At most 12 Mb/s (Recommended)", 12000),
        new("At most 15 Mb/s", 15000),
        new("At most 20 Mb/s (High upload only)", 20000),
        new("At most 8 Mb/s", 8000),
        new("At most 6 Mb/s", 6000),
        new("As much as Twitch offers", 0),
    ];
    public IReadOnlyList<TopQuality> EnhancedTopChoices { get; } =
    [
        new("1440p · 60 fps (HEVC, Affiliates and Partners)", 2560, 1440, 60),
        new("1440p · 30 fps (HEVC, Affiliates and Partners)", 2560, 1440, 30),
        new("1080p · 60 fps", 1920, 1080, 60),
        new("1080p · 30 fps", 1920, 1080, 30),
        new("720p · 60 fps", 1280, 720, 60),
    ];
    public TopQuality EnhancedTop
    {
        // A saved combination that is not in the list shows as the first choice. The profile is
        // not changed by reading.
        get => EnhancedTopChoices.FirstOrDefault(c =>
                   c.Width == _svc.Profile.TwitchEnhancedWidth
                   && c.Height == _svc.Profile.TwitchEnhancedHeight
                   && c.Fps == _svc.Profile.TwitchEnhancedFps)
               ?? EnhancedTopChoices[0];
        set
        {
            // Bindings can push null while a list refreshes. That null is ignored so the profile
            // keeps its values.
            if (value is null) return;
            (_svc.Profile.TwitchEnhancedWidth, _svc.Profile.TwitchEnhancedHeight,
                _svc.Profile.TwitchEnhancedFps) = (value.Width, value.Height, value.Fps);
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(EnhancedTop));
            OnPropertyChanged(nameof(PresetText));
            // An earlier Twitch answer was for the old settings, so it is cleared.
            TwitchEnhancedCheck = "";
        }
    }
    public IReadOnlyList<Choice> EnhancedTrackChoices { get; } =
    [
        new("At most 3 (Recommended: Top + 720p + 360p)", 3),
        new("At most 4", 4),
        new("As many as Twitch offers (up to 5)", 0),
        new("At most 2", 2),
    ];
    public bool TwitchTest
    {
        get => _svc.Profile.TwitchTestStream;
        set
        {
            // Setting the same value does not save or refresh.
            if (_svc.Profile.TwitchTestStream == value) return;
            _svc.Profile.TwitchTestStream = value;
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(TwitchTest));
            OnPropertyChanged(nameof(IsTwitchTest));
            Refresh();
        }
    }

    public bool IsTwitchTest => IsTwitch && TwitchTest;

    [RelayCommand]
    void OpenInspector() =>
        Process.Start(new ProcessStartInfo("https://inspector.twitch.tv/") { UseShellExecute = true });
    public bool TwitchEnhanced
    {
        get => _svc.Profile.TwitchEnhanced;
        set
        {
            if (_svc.Profile.TwitchEnhanced == value) return;
            _svc.Profile.TwitchEnhanced = value;
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(TwitchEnhanced));
            // Enhanced Broadcasting decides the output, so editability and advice depend on this
            // switch.
            OnPropertyChanged(nameof(OutputEditable));
            OnPropertyChanged(nameof(EnhancedDecides));
            OnPropertyChanged(nameof(PresetText));
            UpdateAdvice();
        }
    }
    public Choice EnhancedUpload
    {
        // A cap of 0 matches "As much as Twitch offers". Any unlisted value shows as 12 Mb/s.
        get => EnhancedUploadChoices.FirstOrDefault(c => c.Value == _svc.Profile.TwitchEnhancedMaxKbps)
               ?? EnhancedUploadChoices[0];
        set
        {
            if (value is null) return;
            _svc.Profile.TwitchEnhancedMaxKbps = value.Value;
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(EnhancedUpload));
            OnPropertyChanged(nameof(PresetText));
            TwitchEnhancedCheck = "";
        }
    }

    public Choice EnhancedTracks
    {
        // Any unlisted value shows as "At most 3".
        get => EnhancedTrackChoices.FirstOrDefault(c => c.Value == _svc.Profile.TwitchEnhancedMaxTracks)
               ?? EnhancedTrackChoices[0];
        set
        {
            if (value is null) return;
            _svc.Profile.TwitchEnhancedMaxTracks = value.Value;
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(EnhancedTracks));
            OnPropertyChanged(nameof(PresetText));
            TwitchEnhancedCheck = "";
        }
    }

    [RelayCommand]
    async Task CheckTwitchEnhanced()
    {
        IsCheckingEnhanced = true;
        TwitchEnhancedCheck = "Asking Twitch…";
        try
        {
            var wish = _svc.EnhancedWish();
            var config = await _svc.Twitch.EnhancedConfigAsync(wish);
            TwitchEnhancedCheck = $"Twitch offers for {wish.Width} × {wish.Height} at {wish.Fps} fps: {config.Summary()}."
                + (config.Status == SynoNia.Core.Streaming.TwitchEnhanced.Result.PendingApproval && config.StatusText.Length > 0
                    ? " Twitch notes: " + config.StatusText : "");
        }
        catch (Exception ex)
        {
            TwitchEnhancedCheck = $"Twitch said no: {ex.Message}";
        }
        finally
        {
            IsCheckingEnhanced = false;
        }
    }

    [RelayCommand]
    async Task DisconnectTwitch()
    {
        if (!await AppDialog.AskAsync("Disconnect Twitch?",
                "MELVITRA HQ forgets your Twitch sign-in and tells Twitch to cancel it. You can connect again at any time.",
                "Disconnect", "Keep it"))
            return;
        await _svc.Twitch.DisconnectAsync();
        RefreshPlatforms();
    }

    // YouTube: paste the stream key
    [RelayCommand]
    void SaveYouTubeKey()
    {
        PlatformError = "";
        // The length check is made on the cleaned key, so spaces do not count towards the 8
        // characters.
        if (YouTubeKey.Clean(YouTubeKeyInput).Length < 8)
        {
            PlatformError = "That does not look like a YouTube stream key. Copy it from YouTube Studio › Go live › Stream.";
            return;
        }
        _svc.SaveYouTubeKey(YouTubeKeyInput);
        // The box is emptied after saving so the key does not stay on screen.
        YouTubeKeyInput = "";
        RefreshPlatforms();
    }

    [RelayCommand]
    void ChangeYouTubeKey()
    {
        // Saving an empty key drops the stored one, which brings back the paste form.
        _svc.SaveYouTubeKey("");
        RefreshPlatforms();
    }

    // Any server: an RTMP(S) address and a stream key
    public bool ShowCustomForm => !HasCustomServer || CustomFormOpen;
    public bool ShowCustomSaved => HasCustomServer && !CustomFormOpen;

    [RelayCommand]
    void SaveCustomServer()
    {
        PlatformError = "";
        if (CustomServer.CleanUrl(CustomUrlInput) is null)
        {
            PlatformError = "The server address starts with rtmp:// or rtmps:// (your platform shows it next to the stream key).";
            return;
        }
        // An empty key is accepted only when one is already stored. That lets the address or name
        // change without pasting the key again.
        if (CustomServer.CleanKey(CustomKeyInput).Length == 0 && _svc.Profile.CustomKeyEnc.Length == 0)
        {
            PlatformError = "Paste the stream key of that server too.";
            return;
        }
        _svc.SaveCustomServer(CustomUrlInput, CustomNameInput, CustomKeyInput);
        CustomKeyInput = "";
        CustomFormOpen = false;
        RefreshPlatforms();
    }

    [RelayCommand]
    void ChangeCustomServer()
    {
        // Change keeps what is saved (the key never comes back to a box): only the address and name are filled in
        PlatformError = "";
        CustomUrlInput = _svc.Profile.CustomUrl;
        CustomNameInput = _svc.Profile.CustomName;
        CustomKeyInput = "";
        CustomFormOpen = true;
    }

    [RelayCommand]
    void CancelCustomServer()
    {
        CustomFormOpen = false;
        CustomKeyInput = "";
        PlatformError = "";
    }

    [RelayCommand]
    async Task RemoveCustomServer()
    {
        if (!await AppDialog.AskAsync("Remove your own server?",
                "MELVITRA HQ forgets its address and stream key.",
                "Remove", "Keep it"))
            return;
        _svc.ForgetCustomServer();
        CustomFormOpen = false;
        CustomUrlInput = "";
        CustomNameInput = "";
        CustomKeyInput = "";
        RefreshPlatforms();
    }

    void RefreshPlatforms()
    {
        TwitchConnected = _svc.Twitch.Connected;
        TwitchName = _svc.Twitch.Name;
        OnPropertyChanged(nameof(ShowTwitchEnhanced));
        HasYouTubeKey = _svc.HasYouTubeKey;
        HasCustomServer = _svc.HasCustomServer;
        CustomServerName = _svc.CustomServerName;
        OnPropertyChanged(nameof(PresetText));
        OnPropertyChanged(nameof(ReadyToGoLive));
        OnPropertyChanged(nameof(NeedsSetUp));
    }

    /// <summary>Where a Talkie stream would go right now.</summary>
    public void RefreshTalkieTarget()
    {
        var voice = _s.Talkie.Voice;
        // A quick call: no room, just the people in it
        TalkieTarget = voice is { Connected: true, Quick: true }
            ? "Your quick call: only the people in it can watch. Nothing goes to the website."
            : voice is not { Connected: true }
            ? "You are not in a voice room. Join one in TALKIE first: a Talkie stream goes to the people you are talking with."
            : $"Voice room \"{voice.Room}\"{(voice.Server.Length > 0 ? " · " + voice.Server : "")}: only the people connected to it can watch. Nothing goes to the website.";
    }

    public StreamViewModel(AppServices s)
    {
        _s = s;
        _svc = s.Stream;
        var p = _svc.Profile;
        Username = p.Username;
        Title = p.Title;
        Audio = p.Audio;
        Cursor = p.Cursor;
        KeepVoiceOut = p.KeepVoiceOut;
        // Index 1 is private, index 0 is public.
        AudienceIndex = p.Private ? 1 : 0;
        SelectedPreset = p.X264Preset;

        Screens.Add(_gameChoice);
        foreach (var source in _svc.Screens())
            Screens.Add(new CaptureChoice(source) { Label = source.Label });
        // The order is the saved device, then the primary screen, then any screen, and the game
        // only when no screen exists.
        SelectedScreen = !p.CaptureGame
            ? Screens.FirstOrDefault(x => x.Screen?.DeviceName == p.ScreenDevice)
              ?? Screens.FirstOrDefault(x => x.Screen?.Primary == true)
              ?? Screens.FirstOrDefault(x => !x.IsGame) ?? _gameChoice
            : _gameChoice;
        UpdateGameChoice();

        // The CPU mask (which cores encoding may use): the saved mask, reduced to this PC;
        // without one, the default for encoding (the other die on a pinned engine, else the upper half)
        var mask = p.CpuMask & s.Topology.AllCpusMask;
        if (mask == 0) mask = CoreMask.DefaultForEncoding(s.Topology);
        // The mask is 64 bits wide, so CPUs past the 64th get no toggle.
        for (var i = 0; i < Math.Min(s.Topology.LogicalCpuCount, 64); i++)
            Cores.Add(new CoreToggle(i,
                s.Topology.VCacheCcd?.Contains(i) == true,
                OnCoresChanged) { IsOn = (mask & (1UL << i)) != 0 });

        SelectedDestination = Destinations[0];
        BuildEncoders(null);
        // A saved Talkie destination that cannot be offered now falls back to the site.
        GoLiveTo = p.Destination == Destination.Talkie && !ShowTalkieDestination
            ? Destination.Site
            : p.Destination;
        _editFor = GoLiveTo;
        LoadOutput();
        LoadCanvas();
        RefreshPlatforms();
        // Loading ends only after every value above is set, so the core and refresh calls below
        // are the first to run normally.
        _loading = false;
        OnCoresChanged();
        Refresh();

        // These handlers are attached only after the page is filled, so no event sees it half
        // loaded.
        _svc.Changed += OnServiceChanged;
        _svc.Twitch.Changed += OnServiceChanged;
        _svc.SettingsChanged += OnSettingsChanged;
        _svc.Engine.Stats += OnStats;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        // Not awaited. The encoder list starts without FFmpeg and is rebuilt when the search ends.
        _ = FindFfmpegAsync();
    }

    async Task FindFfmpegAsync()
    {
        // A result found earlier is reused instead of searching again.
        var ff = _svc.Ffmpeg ?? await _svc.FindFfmpegAsync();
        BuildEncoders(ff);
        UpdateAdvice();
        // This counts as missing both when nothing is found and when a found copy cannot stream.
        FfmpegMissing = ff is not { CanStream: true };
        FfmpegText = ff is null
            ? "FFmpeg is not installed yet. MELVITRA HQ downloads its own copy by itself (one time, about 80 MB); the button does it right now."
            : ff.Summary + " · " + ff.Path;
    }
}
