using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Services;
using CaptureSource = SynoNia.Core.Streaming.CaptureSource;
using Destination = SynoNia.Core.Streaming.Destination;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using Process = System.Diagnostics.Process;

namespace SynoNia.ViewModels;

/// <summary>
/// Where to send the captured screen or game and what it looks like on the way up:
/// size, frame rate, bitrate and codec, kept for every destination on its own.
/// </summary>
public partial class StreamViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;
    private readonly StreamService _svc;
    private readonly DispatcherTimer _timer;

    /// <summary>Set while the boxes are being filled from the saved output, so filling
    /// them does not save it back.</summary>
    private bool _loading = true;

    /// <summary>
    /// Baseline for the next CPU sample; -1 means no process has been sampled yet.
    /// </summary>
    private TimeSpan _lastCpu;
    private int _lastPid = -1;
    private DateTime _lastCpuAt = DateTime.UtcNow;

    [ObservableProperty] private string _username = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))] private bool _isSignedIn;
    [ObservableProperty] private string _signedInText = "Signed in";
    [ObservableProperty] private string _channelText = "";
    [ObservableProperty] private string? _signInError;
    [ObservableProperty] private bool _isBusy;

    // ---- Video ----

    [ObservableProperty] private string _game = "";
    [ObservableProperty] private bool _followGame;
    [ObservableProperty] private string _title = "";

    [ObservableProperty] private DestinationChoice _selectedDestination = null!;
    /// <summary>Sharing the video with another Valnovia HQ streamer at the same time.</summary>
    [ObservableProperty] private bool _isCoStream;
    [ObservableProperty] private string _linkHint = "";

    private DateTime _liveListAt;

    // ---- Capture ----

    [ObservableProperty] private CaptureChoice _selectedScreen = null!;

    public ObservableCollection<CaptureChoice> Screens { get; } = [];

    /// <summary>"game" for a game, the device name for a screen.</summary>
    public static string CaptureId(CaptureChoice c) => c.IsGame ? "game" : (c.Screen?.DeviceName ?? "");

    public void SelectCapture(string id)
    {
        // An empty id would match a screen choice with no device, because CaptureId gives "" for
        // that choice.
        if (id.Length == 0) return;
        var match = Screens.FirstOrDefault(c => CaptureId(c) == id);
        // An id that matches nothing leaves the current choice as it is.
        if (match is not null) SelectedScreen = match;
    }
    [ObservableProperty] private bool _isGameCapture;

    private readonly CaptureChoice _gameChoice = new(null);
    private bool _bypassStudio;

    /// <summary>Stream straight from the machine, not through the studio.</summary>
    public bool BypassStudio
    {
        get => _bypassStudio;
        // Both of these depend on the bypass, so the view is told to redraw them.
        set { _bypassStudio = value; OnPropertyChanged(nameof(UsesStudio)); OnPropertyChanged(nameof(ShowGameCaptureNote)); }
    }

    public CaptureSource? DirectSource { get; set; }

    /// <summary>
    /// Whether the stream goes through the studio: it is not bypassed and the studio has a source.
    /// </summary>
    public bool UsesStudio => !BypassStudio && _svc.StudioSource != null;

    /// <summary>The talkie room's go live controls, when there is one.</summary>
    public TalkieGoLive? VoiceGoLive { get; init; }

    /// <summary>True on the settings page, false on the go live panel.</summary>
    public bool IsSettingsPage { get; init; }

    /// <summary>Not on the settings page.</summary>
    public bool IsGoLivePanel => !IsSettingsPage;

    /// <summary>The public intro, shown on the go live panel when going live to the site.</summary>
    public bool ShowPublicIntro => IsGoLivePanel && IsSiteMode;

    /// <summary>The note about game capture, shown when a game is captured without the studio.</summary>
    public bool ShowGameCaptureNote => IsGameCapture && !UsesStudio;

    /// <summary>Whether the talkie destination is shown; the settings can hide it.</summary>
    public bool ShowTalkieDestination => !_s.Settings.HideTalkie;

    /// <summary>
    /// Redraws whether the talkie destination shows; when it is hidden and nothing is live,
    /// anything pointing at it goes back to the site.
    /// </summary>
    public void AppsSwitched()
    {
        OnPropertyChanged(nameof(ShowTalkieDestination));
        // Nothing is moved while live, so the running destination keeps its settings.
        if (!ShowTalkieDestination && !IsLive)
        {
            // Both the live destination and the one being edited move to the site, so neither
            // stays on a hidden destination.
            if (GoLiveTo == Destination.Talkie) GoLiveTo = Destination.Site;
            if (EditFor == Destination.Talkie) EditFor = Destination.Site;
        }
    }

    // ---- Destinations ----

    public ObservableCollection<DestinationChoice> Destinations { get; } = [new()];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditingName), nameof(IsEditingTwitch),
        nameof(IsEditingYouTube), nameof(IsEditingCustom), nameof(IsEditingSiteOrTalkie))]
    private Destination _editFor = Destination.Site;

    public string EditingName => Name(EditFor);
    public bool IsEditingTwitch => EditFor == Destination.Twitch;
    public bool IsEditingYouTube => EditFor == Destination.YouTube;
    public bool IsEditingCustom => EditFor == Destination.Custom;
    public bool IsEditingSiteOrTalkie => EditFor is Destination.Site or Destination.Talkie;
    /// <summary>
    /// With Enhanced Broadcasting, Twitch decides the output, so the size, frame rate and bitrate
    /// boxes are locked.
    /// </summary>
    public bool EnhancedDecides => EditFor == Destination.Twitch && _svc.Profile.TwitchEnhanced;
    public bool OutputEditable => !EnhancedDecides;

    // ---- Size, frame rate, bitrate ----

    public IReadOnlyList<SizeChoice> Sizes { get; } = [.. StreamSizes.Presets.Select(x => new SizeChoice(x)), new(null)];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCustomSize))]
    private SizeChoice _selectedSize = null!;

    [ObservableProperty] private string _customWidth = "";
    [ObservableProperty] private string _customHeight = "";
    [ObservableProperty] private int _selectedFps;

    /// <summary>
    /// Null-safe because the picker starts out unset until the first load fills it.
    /// </summary>
    public bool IsCustomSize => SelectedSize?.IsCustom == true;

    public IReadOnlyList<int> FrameRates => StreamRates.FrameRates;

    public IReadOnlyList<BitrateChoice> BitrateChoices { get; } = [.. StreamRates.Choices.Select(k => new BitrateChoice(k)), new(0)];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCustomBitrate))]
    private BitrateChoice _selectedBitrate = null!;
    [ObservableProperty] private string _customKbps = "";

    /// <summary>
    /// Null-safe for the same reason as IsCustomSize.
    /// </summary>
    public bool IsCustomBitrate => SelectedBitrate?.IsCustom == true;

    /// <summary>Variable bitrate instead of constant bitrate.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCbr))]
    private bool _isVbr;

    /// <summary>The opposite of <see cref="IsVbr"/>, for its own radio button.</summary>
    public bool IsCbr { get => !IsVbr; set { if (value) IsVbr = false; } }

    /// <summary>
    /// Any destination not listed here is shown as the custom server.
    /// </summary>
    private static string Name(Destination d) => d switch
    {
        Destination.Site => "hq.valnovia.com",
        Destination.Talkie => "Talkie room",
        Destination.Twitch => "Twitch",
        Destination.YouTube => "YouTube",
        _ => "Custom server",
    };

    /// <summary>Fills the boxes from the saved output of the destination being edited.</summary>
    private void LoadOutput()
    {
        var output = _svc.Profile.OutputFor(EditFor);
        // Keep the earlier flag and put it back after, so a fill that runs inside another fill
        // does not end that outer fill's guard early.
        var wasLoading = _loading;
        // Set before any box changes, so SaveOutput returns early and a half-filled set of boxes
        // is never written back.
        _loading = true;
        // When no listed size matches the saved width and height, the picker falls back to the
        // last entry in the list.
        SelectedSize = Sizes.FirstOrDefault(x => x.Size?.Is(output.Width, output.Height) == true) ?? Sizes[^1];
        // The typed boxes always get the saved numbers, even when a listed size matched, so
        // choosing the custom entry starts from the current size.
        CustomWidth = output.Width.ToString();
        CustomHeight = output.Height.ToString();
        SelectedFps = output.Fps;
        // Same fallback as the size: a saved bitrate that no listed choice has selects the last
        // entry.
        SelectedBitrate = BitrateChoices.FirstOrDefault(b => b.Kbps == output.VideoKbps) ?? BitrateChoices[^1];
        CustomKbps = output.VideoKbps.ToString();
        IsVbr = output.RateControl == RateControl.Vbr;
        _loading = wasLoading;
        // Runs once, after the guard is lifted and every box holds the loaded values.
        UpdateAdvice();
    }

    /// <summary>Writes the boxes into the saved output of the destination being edited, cleaned.</summary>
    private void SaveOutput()
    {
        // While boxes are being filled, the saved output is the source and must not be
        // overwritten.
        if (_loading) return;
        var output = _svc.Profile.OutputFor(EditFor);
        // A listed size wins over the typed boxes. Typed numbers count only when both parse and
        // are above zero; otherwise the saved size stays as it was.
        if (SelectedSize?.Size is { } size)
            (output.Width, output.Height) = (size.Width, size.Height);
        else if (int.TryParse(CustomWidth, out var w) && int.TryParse(CustomHeight, out var h) && w > 0 && h > 0)
            (output.Width, output.Height) = StreamSizes.Clean(w, h);
        output.Fps = StreamRates.CleanFps(SelectedFps);
        // A listed bitrate wins. A typed one counts only when it parses and is above zero;
        // otherwise the saved bitrate is kept.
        if (SelectedBitrate is { IsCustom: false } bitrate)
            output.VideoKbps = bitrate.Kbps;
        else if (int.TryParse(CustomKbps, out var kbps) && kbps > 0)
            output.VideoKbps = StreamRates.Clean(kbps);
        output.RateControl = IsVbr ? RateControl.Vbr : RateControl.Cbr;
        // Saved on every change, after all fields of the output are written.
        _svc.SettingsSaved(this);
        UpdateAdvice();
    }

    /// <summary>Puts the saved, cleaned numbers back into the typed boxes.</summary>
    [RelayCommand]
    private void CleanTyped()
    {
        var output = _svc.Profile.OutputFor(EditFor);
        var wasLoading = _loading;
        // Rewriting the boxes would otherwise go through SaveOutput and clean the numbers a second
        // time.
        _loading = true;
        // Only the boxes that are showing are rewritten; on a listed size the typed boxes keep
        // their text.
        if (IsCustomSize)
        {
            CustomWidth = output.Width.ToString();
            CustomHeight = output.Height.ToString();
        }
        if (IsCustomBitrate) CustomKbps = output.VideoKbps.ToString();
        _loading = wasLoading;
    }

    // ---- The codec and the output's advice ----

    [ObservableProperty] private string _outputAdvice = "";
    [ObservableProperty] private string _codecText = "";

    private void UpdateAdvice()
    {
        var output = _svc.Profile.OutputFor(EditFor);
        var encoder = EncoderFor(EditFor);
        // With no ffmpeg loaded, AV1 and HEVC both count as not available.
        var codec = PlatformRules.Codec(EditFor, encoder, _svc.Ffmpeg?.Av1 == true, _svc.Ffmpeg?.Hevc == true);
        // Without the studio there is no canvas, so the advice gets a width and height of 0.
        StudioCanvas? canvas = UsesStudio ? _s.Studio.Collection.Canvas : null;
        // With Enhanced Broadcasting on Twitch, Twitch chooses the output, so no advice is shown.
        OutputAdvice = EnhancedDecides
            ? ""
            : PlatformRules.Advice(EditFor, output, codec == StreamCodec.H264, canvas?.Width ?? 0, canvas?.Height ?? 0);
        // Checked in order: YouTube on a graphics card encoder, then Twitch with Enhanced
        // Broadcasting, then H.264 for everything else.
        CodecText = EditFor == Destination.YouTube && encoder != StreamEncoder.X264
            ? "Codec: " + PlatformRules.CodecName(codec) + " (YouTube takes AV1 and HEVC; the best one your graphics card makes is used)"
            : EditFor == Destination.Twitch && _svc.Profile.TwitchEnhanced
                ? "Codec: Enhanced Broadcasting: Twitch picks them (HEVC for 1440p, H.264 for the other qualities)"
                : "Codec: H.264" + (EditFor == Destination.Twitch ? " (the only one Twitch takes without Enhanced Broadcasting)" : "");
        // The encoder part is added after every codec line above.
        CodecText += " · encoder: " + EncoderName(encoder) +
            (IsPlatform(EditFor) && encoder != StreamEncoder.X264
                ? " (Twitch, YouTube and your own server always use the graphics card when it has an encoder)"
                : "");
        // The preset line depends on the encoder, which this refresh may have changed.
        OnPropertyChanged(nameof(PresetText));
    }

    // ---- The canvas ----

    /// <summary>The same size list the output uses.</summary>
    public IReadOnlyList<SizeChoice> CanvasSizes => Sizes;

    /// <summary>The canvas card shows on the settings page when the studio is in use.</summary>
    public bool ShowCanvasCard => UsesStudio && IsSettingsPage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCustomCanvas), nameof(CanvasChanged))]
    private SizeChoice _selectedCanvas = null!;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private string _canvasWidth = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private string _canvasHeight = "";
    [ObservableProperty] private string _canvasText = "";

    /// <summary>Whether the canvas picker is on its custom entry.</summary>
    public bool IsCustomCanvas => SelectedCanvas?.IsCustom == true;

    /// <summary>Whether the typed canvas differs from the studio's current canvas.</summary>
    public bool CanvasChanged
    {
        get
        {
            // Empty or unreadable typed numbers never count as a change.
            if (WantedCanvas() is not (var w, var h)) return false;
            // Without the studio there is no canvas to compare against.
            if (!UsesStudio) return false;
            var current = _s.Studio.Collection.Canvas;
            return w != current.Width || h != current.Height;
        }
    }

    // ---- Encoder, audio, destinations' accounts and going live ----

    [ObservableProperty] private EncoderOption _selectedEncoder = null!;
    [ObservableProperty] private bool _isCpuMode;
    [ObservableProperty] private string _selectedPreset;
    [ObservableProperty] private string _coreSummary;
    [ObservableProperty] private bool _audio;
    [ObservableProperty] private bool _cursor;
    [ObservableProperty] private bool _keepVoiceOut;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSiteMode))]
    private bool _talkieMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSiteMode), nameof(ShowPublicIntro), nameof(IsTwitch), nameof(IsTwitchTest),
        nameof(IsYouTube), nameof(IsCustomTarget), nameof(IsTalkieTarget), nameof(PresetText),
        nameof(ReadyToGoLive), nameof(NeedsSetUp), nameof(SetUpText))]
    private Destination _goLiveTo;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    private bool _twitchConnected;
    [ObservableProperty] private string _twitchName;
    [ObservableProperty] private string _twitchCode;
    [ObservableProperty] private bool _isConnectingTwitch;
    [ObservableProperty] private string _platformError;
    [ObservableProperty] private string _twitchEnhancedCheck;
    [ObservableProperty] private bool _isCheckingEnhanced;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    private bool _hasYouTubeKey;
    [ObservableProperty] private string _youTubeKeyInput;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp), nameof(ShowCustomForm), nameof(ShowCustomSaved))]
    private bool _hasCustomServer;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCustomForm), nameof(ShowCustomSaved))]
    private bool _customFormOpen;
    [ObservableProperty] private string _customServerName;
    [ObservableProperty] private string _customUrlInput;
    [ObservableProperty] private string _customNameInput;
    [ObservableProperty] private string _customKeyInput;
    [ObservableProperty] private string _talkieTarget;
    [ObservableProperty] private int _audienceIndex;

    [ObservableProperty] private bool _isLive;
    [ObservableProperty] private bool _canEdit;
    [ObservableProperty] private string _goLiveLabel;
    [ObservableProperty] private string _statusText;
    [ObservableProperty] private string _errorText;
    [ObservableProperty] private string _bitrateText;
    [ObservableProperty] private string _fpsText;
    [ObservableProperty] private string _dropText;
    [ObservableProperty] private string _uptimeText;
    [ObservableProperty] private string _encoderLoadText;
    [ObservableProperty] private string _liveSummary;
    [ObservableProperty] private bool _showTwitchPlayer;
    internal bool PretendTwitchLive;
    [ObservableProperty] private bool _liveIsTest;

    [ObservableProperty] private string _healthLevel;
    [ObservableProperty] private string _healthHeadline;
    [ObservableProperty] private string _healthDetail;
    [ObservableProperty] private string _healthNumbers;
    [ObservableProperty] private string _lastReport;

    [ObservableProperty] private string _ffmpegText;
    [ObservableProperty] private bool _ffmpegMissing;
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private double _downloadProgress;

    [ObservableProperty] private bool _isPrivateCoStream;
    [ObservableProperty] private string _coStreamWaitText;
    private CancellationTokenSource _coStreamWait;
    [ObservableProperty] private bool _hasCoStreamRequests;
    private IReadOnlyList<CoStreamRequest> _pretendRequests;

    private StreamSettings _liveSettings;
    private string _liveSize;
}
