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
        // A PICKED SIZE ALWAYS WINS OVER THE BOXES. THE TYPED TEXT COUNTS ONLY WHEN THE PICK IS
        // MISSING OR HAS NO SIZE.
        var size = SelectedCanvas?.Size;
        if (size != null) return (size.Width, size.Height);
        if (int.TryParse(CanvasWidth, out var w) && int.TryParse(CanvasHeight, out var h)
            && w > 0 && h > 0)
            return (Math.Clamp(w, 640, 5120) & ~1, Math.Clamp(h, 360, 2160) & ~1);
        return null;
    }

    // THE STUDIO OWNS THE SIZE.
    void LoadCanvas()
    {
        if (!UsesStudio) return;
        var canvas = _s.Studio.Collection.Canvas;
        // THE FLAG IS RESTORED, NOT CLEARED, BECAUSE THE CONSTRUCTOR CALLS THIS WHILE STILL
        // LOADING AND CLEARS THE FLAG ITSELF AT THE END.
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
        // THE SIZE NEVER CHANGES WHILE LIVE. A NULL WANTED SIZE MEANS THE INPUT IS UNUSABLE, SO
        // NOTHING IS DONE.
        if (IsLive || WantedCanvas() is not { } size) return;
        _s.Studio.ChangeCanvas(size.width, size.height);
        // THE CANVAS IS READ BACK FROM THE STUDIO AFTER THE CHANGE, SO THE SCREEN SHOWS WHAT THE
        // STUDIO HOLDS.
        LoadCanvas();
        UpdateAdvice();
        _svc.SettingsSaved(this);
    }

    // ENCODER: NVIDIA, AMD OR CPU. FILLED AFTER FFMPEG HAS BEEN LOOKED FOR.
    public ObservableCollection<EncoderOption> Encoders { get; } = new();
    public IReadOnlyList<string> X264Presets => FfmpegCommand.X264Presets;
    public ObservableCollection<CoreToggle> Cores { get; } = new();

    /// <summary>WHAT PICK CORES FOLLOWS: "Other die" ON A PINNED ENGINE (AND NEVER THE GAMES' DIE).</summary>
    public string DefaultCoresLabel => _s.Topology.CanPin ? "Other die only" : "Upper half";

    public string CoresHint => !_s.Topology.CanPin
        ? "CPUs the encoder may use (the game runs on all of them: the fewer you tick, the less the encoder gets in its way)"
        : "CPUs the encoder may use (green border = the die your games are pinned to)";

    public bool IsSiteMode => GoLiveTo == Destination.Site;
    public bool IsTwitch => GoLiveTo == Destination.Twitch;
    public bool IsYouTube => GoLiveTo == Destination.YouTube;
    public bool IsCustomTarget => GoLiveTo == Destination.Custom;
    public bool IsTalkieTarget => GoLiveTo == Destination.Talkie;

    /// <summary>WHAT GOES OUT: RESOLUTION, FPS, KB/S, CODEC, ENCODER.</summary>
    public string PresetText
    {
        get
        {
            // TWITCH ENHANCED BROADCASTING: TWITCH'S OWN LADDER, HEVC, NVENC.
            if (GoLiveTo == Destination.Twitch && _svc.Profile.TwitchEnhanced)
            {
                var top = $"{EnhancedTop.Height}p{EnhancedTop.Fps}";
                // INTEGER DIVISION: 12000 SHOWS AS "12 Mb/s". A CAP OF 0 MEANS NO CAP AND SHOWS AS
                // "auto".
                var cap = _svc.Profile.TwitchEnhancedMaxKbps > 0
                    ? $"{_svc.Profile.TwitchEnhancedMaxKbps / 1000} Mb/s" : "auto";
                var tracks = _svc.Profile.TwitchEnhancedMaxTracks;
                // 0 TRACKS MEANS TWITCH DECIDES, SO IT IS SHOWN AS ITS MAXIMUM OF 5.
                var want = tracks > 0 ? $"up to {tracks} qualities" : "up to 5 qualities";
                return $"Twitch · Enhanced Broadcasting · up to {top} HEVC ({want}, max {cap}) · NVENC";
            }
            var o = _svc.Profile.OutputFor(GoLiveTo);
            var enc = EncoderFor(GoLiveTo);
            // WHEN FFMPEG HAS NOT BEEN FOUND, AV1 AND HEVC COUNT AS UNAVAILABLE.
            var codec = PlatformRules.Codec(GoLiveTo, enc,
                _svc.Ffmpeg?.Av1 == true, _svc.Ffmpeg?.Hevc == true);
            var size = $"{o.Width}×{o.Height}";
            if (UsesStudio) // THE STUDIO CANVAS DECIDES THE FRAME
            {
                var canvas = _s.Studio.Collection.Canvas;
                var (w, h) = StreamSizes.Frame(canvas.Width, canvas.Height, o.Width, o.Height,
                    codec == StreamCodec.H264);
                // THE FRAME SIZE IS SHOWN ONLY WHEN IT DIFFERS FROM THE SAVED OUTPUT SIZE.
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

    /// <summary>THE ENCODER THE ENGINE WILL USE FOR THIS DESTINATION (WHAT THE CHIP DRAWS FROM).</summary>
    StreamEncoder EncoderFor(Destination destination)
    {
        // WITH NO ENCODER PICKED, CPU IS USED.
        var chosen = SelectedEncoder?.Value ?? StreamEncoder.X264;
        if (!IsPlatform(destination)) return chosen;
        var ff = _svc.Ffmpeg;
        // FOR TWITCH, YOUTUBE AND CUSTOM, THE PICK IS IGNORED WHENEVER HARDWARE EXISTS. THE ORDER
        // IS NVENC BEFORE AMF, AND FFMPEG'S DETECTION BEFORE THE ENCODER LIST. THE PICK IS KEPT
        // ONLY WHEN NEITHER IS FOUND.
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
    /// READY TO GO LIVE TO THE CHOSEN DESTINATION.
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
        // WITH NO MAIN WINDOW OF THIS TYPE, NOTHING HAPPENS.
        if (Application.Current?.MainWindow is MainWindow window)
            window.ViewModel.ShowStreamSettings(GoLiveTo);
    }

    [RelayCommand]
    void GoToStreamTab()
    {
        if (Application.Current?.MainWindow is MainWindow window)
            window.ViewModel.GoToStreamTab();
    }

    // TWITCH: SHOW THE DEVICE CODE AND WAIT FOR THE SIGN-IN
    CancellationTokenSource? _twitchConnect;

    [RelayCommand]
    async Task ConnectTwitch()
    {
        PlatformError = "";
        TwitchCode = "";
        IsConnectingTwitch = true;
        // CANCELTWITCH CANCELS THIS SOURCE, SO IT MUST EXIST BEFORE THE WAIT STARTS.
        _twitchConnect = new CancellationTokenSource();
        try
        {
            // THE CODE IS SET THROUGH THE UI DISPATCHER BECAUSE THE CALLBACK MAY RUN OFF THE UI
            // THREAD.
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
            // THIS RUNS ON SUCCESS, FAILURE OR CANCEL: THE CODE IS HIDDEN AND THE CONNECTION STATE
            // IS READ AGAIN.
            IsConnectingTwitch = false;
            TwitchCode = "";
            RefreshPlatforms();
        }
    }

    [RelayCommand]
    void CancelTwitch() => _twitchConnect?.Cancel();

    // TWITCH ENHANCED BROADCASTING: THE CAP FOR THE WHOLE LADDER AND HOW MANY QUALITIES MAKE THE LIST.
    /// <summary>WHETHER THE SIGN-IN THE PAGE ALREADY HOLDS OFFERS THE SWITCH (NOTHING TO SWITCH WITHOUT ONE).</summary>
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
        // A SAVED COMBINATION THAT IS NOT IN THE LIST SHOWS AS THE FIRST CHOICE. THE PROFILE IS
        // NOT CHANGED BY READING.
        get => EnhancedTopChoices.FirstOrDefault(c =>
                   c.Width == _svc.Profile.TwitchEnhancedWidth
                   && c.Height == _svc.Profile.TwitchEnhancedHeight
                   && c.Fps == _svc.Profile.TwitchEnhancedFps)
               ?? EnhancedTopChoices[0];
        set
        {
            // BINDINGS CAN PUSH NULL WHILE A LIST REFRESHES. THAT NULL IS IGNORED SO THE PROFILE
            // KEEPS ITS VALUES.
            if (value is null) return;
            (_svc.Profile.TwitchEnhancedWidth, _svc.Profile.TwitchEnhancedHeight,
                _svc.Profile.TwitchEnhancedFps) = (value.Width, value.Height, value.Fps);
            _svc.SettingsSaved(this);
            OnPropertyChanged(nameof(EnhancedTop));
            OnPropertyChanged(nameof(PresetText));
            // AN EARLIER TWITCH ANSWER WAS FOR THE OLD SETTINGS, SO IT IS CLEARED.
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
            // SETTING THE SAME VALUE DOES NOT SAVE OR REFRESH.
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
            // ENHANCED BROADCASTING DECIDES THE OUTPUT, SO EDITABILITY AND ADVICE DEPEND ON THIS
            // SWITCH.
            OnPropertyChanged(nameof(OutputEditable));
            OnPropertyChanged(nameof(EnhancedDecides));
            OnPropertyChanged(nameof(PresetText));
            UpdateAdvice();
        }
    }
    public Choice EnhancedUpload
    {
        // A CAP OF 0 MATCHES "AS MUCH AS TWITCH OFFERS". ANY UNLISTED VALUE SHOWS AS 12 Mb/s.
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
        // ANY UNLISTED VALUE SHOWS AS "AT MOST 3".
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

    // YOUTUBE: PASTE THE STREAM KEY
    [RelayCommand]
    void SaveYouTubeKey()
    {
        PlatformError = "";
        // THE LENGTH CHECK IS MADE ON THE CLEANED KEY, SO SPACES DO NOT COUNT TOWARDS THE 8
        // CHARACTERS.
        if (YouTubeKey.Clean(YouTubeKeyInput).Length < 8)
        {
            PlatformError = "That does not look like a YouTube stream key. Copy it from YouTube Studio › Go live › Stream.";
            return;
        }
        _svc.SaveYouTubeKey(YouTubeKeyInput);
        // THE BOX IS EMPTIED AFTER SAVING SO THE KEY DOES NOT STAY ON SCREEN.
        YouTubeKeyInput = "";
        RefreshPlatforms();
    }

    [RelayCommand]
    void ChangeYouTubeKey()
    {
        // SAVING AN EMPTY KEY DROPS THE STORED ONE, WHICH BRINGS BACK THE PASTE FORM.
        _svc.SaveYouTubeKey("");
        RefreshPlatforms();
    }

    // ANY SERVER: AN RTMP(S) ADDRESS AND A STREAM KEY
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
        // AN EMPTY KEY IS ACCEPTED ONLY WHEN ONE IS ALREADY STORED. THAT LETS THE ADDRESS OR NAME
        // CHANGE WITHOUT PASTING THE KEY AGAIN.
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
        // CHANGE KEEPS WHAT IS SAVED (THE KEY NEVER COMES BACK TO A BOX): ONLY THE ADDRESS AND NAME ARE FILLED IN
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

    /// <summary>WHERE A TALKIE STREAM WOULD GO RIGHT NOW.</summary>
    public void RefreshTalkieTarget()
    {
        var voice = _s.Talkie.Voice;
        // A QUICK CALL: NO ROOM, JUST THE PEOPLE IN IT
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
        // INDEX 1 IS PRIVATE, INDEX 0 IS PUBLIC.
        AudienceIndex = p.Private ? 1 : 0;
        SelectedPreset = p.X264Preset;

        Screens.Add(_gameChoice);
        foreach (var source in _svc.Screens())
            Screens.Add(new CaptureChoice(source) { Label = source.Label });
        // THE ORDER IS THE SAVED DEVICE, THEN THE PRIMARY SCREEN, THEN ANY SCREEN, AND THE GAME
        // ONLY WHEN NO SCREEN EXISTS.
        SelectedScreen = !p.CaptureGame
            ? Screens.FirstOrDefault(x => x.Screen?.DeviceName == p.ScreenDevice)
              ?? Screens.FirstOrDefault(x => x.Screen?.Primary == true)
              ?? Screens.FirstOrDefault(x => !x.IsGame) ?? _gameChoice
            : _gameChoice;
        UpdateGameChoice();

        // THE CPU MASK (WHICH CORES ENCODING MAY USE): THE SAVED MASK, REDUCED TO THIS PC;
        // WITHOUT ONE, THE DEFAULT FOR ENCODING (THE OTHER DIE ON A PINNED ENGINE, ELSE THE UPPER HALF)
        var mask = p.CpuMask & s.Topology.AllCpusMask;
        if (mask == 0) mask = CoreMask.DefaultForEncoding(s.Topology);
        // THE MASK IS 64 BITS WIDE, SO CPUS PAST THE 64TH GET NO TOGGLE.
        for (var i = 0; i < Math.Min(s.Topology.LogicalCpuCount, 64); i++)
            Cores.Add(new CoreToggle(i,
                s.Topology.VCacheCcd?.Contains(i) == true,
                OnCoresChanged) { IsOn = (mask & (1UL << i)) != 0 });

        SelectedDestination = Destinations[0];
        BuildEncoders(null);
        // A SAVED TALKIE DESTINATION THAT CANNOT BE OFFERED NOW FALLS BACK TO THE SITE.
        GoLiveTo = p.Destination == Destination.Talkie && !ShowTalkieDestination
            ? Destination.Site
            : p.Destination;
        _editFor = GoLiveTo;
        LoadOutput();
        LoadCanvas();
        RefreshPlatforms();
        // LOADING ENDS ONLY AFTER EVERY VALUE ABOVE IS SET, SO THE CORE AND REFRESH CALLS BELOW
        // ARE THE FIRST TO RUN NORMALLY.
        _loading = false;
        OnCoresChanged();
        Refresh();

        // THESE HANDLERS ARE ATTACHED ONLY AFTER THE PAGE IS FILLED, SO NO EVENT SEES IT HALF
        // LOADED.
        _svc.Changed += OnServiceChanged;
        _svc.Twitch.Changed += OnServiceChanged;
        _svc.SettingsChanged += OnSettingsChanged;
        _svc.Engine.Stats += OnStats;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        // NOT AWAITED. THE ENCODER LIST STARTS WITHOUT FFMPEG AND IS REBUILT WHEN THE SEARCH ENDS.
        _ = FindFfmpegAsync();
    }

    async Task FindFfmpegAsync()
    {
        // A RESULT FOUND EARLIER IS REUSED INSTEAD OF SEARCHING AGAIN.
        var ff = _svc.Ffmpeg ?? await _svc.FindFfmpegAsync();
        BuildEncoders(ff);
        UpdateAdvice();
        // THIS COUNTS AS MISSING BOTH WHEN NOTHING IS FOUND AND WHEN A FOUND COPY CANNOT STREAM.
        FfmpegMissing = ff is not { CanStream: true };
        FfmpegText = ff is null
            ? "FFmpeg is not installed yet. MELVITRA HQ downloads its own copy by itself (one time, about 80 MB); the button does it right now."
            : ff.Summary + " · " + ff.Path;
    }
}
