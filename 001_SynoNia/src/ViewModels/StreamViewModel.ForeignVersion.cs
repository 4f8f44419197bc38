using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using H.NotifyIcon;
using Microsoft.Web.WebView2.Core;
using NAudio.CoreAudioApi;
using SynoNia.Core.Health;
using SynoNia.Core.Streaming;
using SynoNia.Core.Telemetry;
using SynoNia.Streaming;
using VellaVo.Services;
using Wpf.Ui.Controls;
using Clipboard = System.Windows.Clipboard;


namespace SynoNia.ViewModels;

public partial class StreamViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Get-only, so bindings keep the same instance. Change the contents, never the reference.
    /// </summary>
    public ObservableCollection<EncoderOption> Encoders { get; } = [];

    [ObservableProperty] private EncoderOption selectedEncoder;
    /// <summary>
    /// The handler reads value.Kind, so SelectedEncoder must never be set to null. Any change is
    /// saved straight to settings.
    /// </summary>
    partial void OnSelectedEncoderChanged(EncoderOption value) => App.Settings.SelectedEncoderKind = value.Kind;

    // ---- Preset: one-line readout + summary of the real encoder tuning ----
    [ObservableProperty] private bool isCpuMode;
    /// <summary>
    /// Starts on the supported Fast preset until the user picks otherwise.
    /// </summary>
    [ObservableProperty] private string selectedPreset = VideoEncoderSettings.FastPreset;
    [ObservableProperty] private string coreSummary = string.Empty;

    // Fast is the supported, fixed settings. Super fast needs a capable PC (we can't tell how capable
    // yet), so Advanced opens it up — and shows how hard each one actually drives the hardware.
    public static string[] PresetDescriptions { get; } =
    [
        VideoEncoderSettings.FastPreset + " — supported • cool & quiet",
        VideoEncoderSettings.SuperFastPreset + " — more demanding • fine on a capable PC",
    ];

    /// <summary>
    /// With the note shown, this reads as the preset name followed by the GPU warning, e.g.
    /// "&lt;preset&gt;  (works the graphics card hard — may get hot)".
    /// </summary>
    public string PresetText => SelectedPreset + (ShowGpuLoadNote ? GpuLoadNote : "");
    private const string GpuLoadNote = "  (works the graphics card hard — may get hot)";

    // The readout's fixed-width settings (Crisp0: N, P7) are shorter than the long preset names the
    // running stream actually uses — this is the setting NvidiaEncoder.CreateH264 really receives.
    // Accent-colored in the dashboard — but only once the stream is fully up, or the mismatch
    // flagging (e.g. Talkie's 2160p mode) shows the instant a stream is just connecting.
    public bool IsRunningPreset => IsConnected && !string.IsNullOrEmpty(CoreSummary) &&
        !VideoEncoderSettings.PresetMatchesCoreSummary(SelectedPreset, CoreSummary);

    // ---- Two-sided / audio ----
    [ObservableProperty] private bool audio;
    [ObservableProperty] private bool cursor;
    [ObservableProperty] private bool keepVoiceOut;
    partial void OnAudioChanged(bool value)
    {
        App.Settings.Audio = value;
        RestartStreamForAudio();
    }
    partial void OnCursorChanged(bool value)
    {
        App.Settings.CursorForPluto = value;
        RestartStreamForAudio(); // x11vnc cursor flag -> restart
    }
    partial void OnKeepVoiceOutChanged(bool value) // recreate the mic filter with new gating
    {
        App.Settings.MelvitraMicKeepVoiceOut = value;
        // During a settings restore the mic filter is not rebuilt for each restored value. The
        // restart is fire-and-forget, so this setter returns before it completes.
        if (!ApplyingSettings) _ = StartMicPassthroughAsync();
    }

    // ---- Go Live ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSiteMode))]
    private bool talkieMode;
    /// <summary>
    /// Every derived property that reads GoLiveTo must be listed here. The generated setter raises
    /// change events only for the names given, so a missing one leaves its binding stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSiteMode), nameof(ShowPublicIntro), nameof(IsTwitch), nameof(IsTwitchTest),
        nameof(IsYouTube), nameof(IsCustomTarget), nameof(IsTalkieTarget), nameof(PresetText),
        nameof(ReadyToGoLive), nameof(NeedsSetUp), nameof(SetUpText))]
    private Destination goLiveTo;
    partial void OnTalkieModeChanged(bool value)
    {
        // Assigning GoLiveTo runs OnGoLiveToChanged synchronously. Its publish, validation and
        // audience start or stop happen before the steps below.
        GoLiveTo = value ? Destination.Melvitra : Destination.Twitch;
        UpdateSceneMonitorStatus();
        NotifyIcon?.TrySetToolTipText("MELVITRA HQ — " + HeaderSubtitle);
        _ = PublishStateAsync();
        if (TalkieMode)
        {
            _ = ApplyAudienceSettingsAsync(); // enforce 1080p / 30 fps on Go Live
            // If connected but ControlClientId is still null, nothing is started here.
            if (IsConnected && ControlClientId is not null) _ = StartAudienceIfNeeded();
            else if (!IsConnected) _ = StartAsync();
        }
        else
        {
            // Stop the MELVITRA audience stream when switching back to ALL platforms
            _ = _audience?.StopAsync();
        }
    }
    partial void OnGoLiveToChanged(Destination value)
    {
        if (ApplyingSettings) return; // startup restore — don't stop a live stream or re-enforce defaults
        _ = PublishStateAsync();  // keep the remote "Go Live" control label in sync
        ValidateRequestedSourceAudio();

        if (value == Destination.Melvitra)
            _ = ApplyAudienceSettingsAsync();   // force 1080p / 30 on Go Live (15 Mbps pinner upload cap)
        else if (value == Destination.Twitch || value == Destination.TwitchTest)
            TwitchGate.SetAudio(Audio);          // highest-first 1080p60 / 720p60 / 720p30 safety ladder

        // The audience stream follows TalkieMode, not the chosen destination. Picking Melvitra
        // while TalkieMode is off still stops it.
        if (TalkieMode) _ = StartAudienceIfNeeded();
        else _ = _audience?.StopAsync();
    }

    // A second GoLive for the same logged-in Talkie account is refused by Gateway (CODE 1006), so a
    // "TwitchTest" choice when the account is already used for Twitch would be a guaranteed failure.
    public bool IsTwitchTest => GoLiveTo == Destination.TwitchTest;

    // ---- Setted-up gating (new user = phase 1, returning user = phase 2) ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    private bool twitchConnected;
    [ObservableProperty] private string twitchName = string.Empty;
    [ObservableProperty] private string twitchCode = string.Empty;
    [ObservableProperty] private bool isConnectingTwitch;
    [ObservableProperty] private string platformError = string.Empty;
    [ObservableProperty] private string twitchEnhancedCheck = "Check";
    [ObservableProperty] private bool isCheckingEnhanced;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp))]
    private bool hasYouTubeKey;
    [ObservableProperty] private string youTubeKeyInput = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive), nameof(NeedsSetUp), nameof(ShowCustomForm), nameof(ShowCustomSaved))]
    private bool hasCustomServer;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCustomForm), nameof(ShowCustomSaved))]
    private bool customFormOpen;
    [ObservableProperty] private string customServerName = "My Custom Server";
    [ObservableProperty] private string customUrlInput = string.Empty;
    [ObservableProperty] private string customNameInput = DefaultCustomStreamName;
    [ObservableProperty] private string customKeyInput = string.Empty;
    [ObservableProperty] private string talkieTarget = string.Empty;

    /// <summary>
    /// Both mirror TalkieMode and refresh only because talkieMode and goLiveTo list them in
    /// NotifyPropertyChangedFor.
    /// </summary>
    public bool IsSiteMode => TalkieMode;
    public bool ShowPublicIntro => TalkieMode;
    public bool IsTwitch => GoLiveTo == Destination.Twitch;
    public bool IsYouTube => GoLiveTo == Destination.YouTube;
    public bool IsCustomTarget => GoLiveTo == Destination.Custom;
    public bool IsTalkieTarget => GoLiveTo == Destination.Melvitra;

    // Ready only when the chosen destination actually has what it needs — otherwise offer set-up.
    // (Defaults at startup say "set up"; the restore + post-connect refresh fill Twitch/YouTube in,
    // so a valid saved token or stream key flips straight to the quick path — maybe just a tap.
    // YouTube keeps its key even when you switch off; Twitch just drops the name.)
    public bool ReadyToGoLive => GoLiveTo switch
    {
        Destination.Twitch => TwitchConnected,
        Destination.TwitchTest => TwitchConnected,
        Destination.YouTube => HasYouTubeKey,
        Destination.Custom => HasCustomServer,
        Destination.Melvitra => true,
        _ => false,
    };
    /// <summary>
    /// This is always the negation of ReadyToGoLive. Every field that notifies ReadyToGoLive also
    /// notifies NeedsSetUp, and any new dependency needs both.
    /// </summary>
    public bool NeedsSetUp => !ReadyToGoLive;
    /// <summary>
    /// TwitchTest shares Twitch's label because both are gated on the same TwitchConnected flag.
    /// </summary>
    public string SetUpText => GoLiveTo switch
    {
        Destination.Twitch => "Set Up Twitch",
        Destination.TwitchTest => "Set Up Twitch",
        Destination.YouTube => "Set Up YouTube",
        Destination.Custom => "Set Up My Custom Server",
        Destination.Melvitra => "Set Up Your Talkie Live",
        _ => "Set Up",
    };

    public string CustomServerInfo =>
        "You'll find these at your custom server's own legal streaming guide page.";

    // After a custom server is saved, the form drops away and an up-to-date summary takes its place,
    // so re-opening it always shows what you've actually saved (not stale inputs).
    public bool ShowCustomForm => !HasCustomServer || CustomFormOpen;
    /// <summary>
    /// Exactly one of the form or the summary is visible. No server shows the form; a saved server
    /// with the form closed shows the summary; a saved server with the form reopened shows the
    /// form.
    /// </summary>
    public bool ShowCustomSaved => HasCustomServer && !CustomFormOpen;
    [ObservableProperty] private int audienceIndex;
    /// <summary>
    /// The settings are reapplied on every index change, and the task is not awaited.
    /// </summary>
    partial void OnAudienceIndexChanged(int value) => _ = ApplyAudienceSettingsAsync();

    [ObservableProperty] private bool isLive;
    [ObservableProperty] private bool canEdit = true;
}
