using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core;
using SynoNia.Core.Appearance;
using SynoNia.Core.Discord;
using SynoNia.Core.Hotkeys;
using SynoNia.Core.Legal;
using SynoNia.Core.Notifications;
using SynoNia.Core.Pinning;
using SynoNia.Core.Storage;
using SynoNia.Core.Streaming;
using SynoNia.Core.Talkie;
using SynoNia.Services;
using SynoNia.Views;
using SynoNia.Win32;
using SynoNia.Streaming;

namespace SynoNia.ViewModels;

/// <summary>
/// SETTINGS: one page with a menu down the side (TALKIE, DISCORD, X3DGAMES,
/// STREAM, HOTKEYS, OVERLAY, HQ, feedback and legal).
/// </summary>
public partial class SettingsViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;

    /// <summary>
    /// Which page the SETTINGS view shows: the settings page is one page with
    /// a menu down the side.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTalkieSection), nameof(IsDiscordSection), nameof(IsGamesSection),
        nameof(IsStreamSection), nameof(IsHqSection), nameof(IsHotkeysSection), nameof(IsOverlaySection),
        nameof(IsFeedbackSection), nameof(IsLegalSection), nameof(SectionTitle))]
    private string section = _lastSection;

    /// <summary>The section shown last, so the page opens where it was left.</summary>
    private static string _lastSection = "talkie";

    /// <summary>Which apps are in use: TALKIE and DISCORD can each be switched off.</summary>
    [ObservableProperty] private bool useTalkie;
    [ObservableProperty] private bool useDiscord;

    /// <summary>Is this window fully set up? Only then do the toggles take effect.</summary>
    private bool _ready;

    /// <summary>The groups of rows the HOTKEYS page shows (rebuilt when opened, and after a change).</summary>
    [ObservableProperty] private List<HotkeyGroupRow> hotkeyGroups = new();

    /// <summary>Whether the hotkeys play their sounds.</summary>
    [ObservableProperty] private bool hotkeySounds;

    /// <summary>Signed in here (TALKIE and the HQ stream): one sign-in serves both.</summary>
    [ObservableProperty] private bool talkieSignedIn;
    [ObservableProperty] private string talkieAccountText = "";

    /// <summary>The choices of the kind of feedback, in the order the website shows them.</summary>
    public IReadOnlyList<FeedbackKindChoice> FeedbackKinds { get; } =
        Feedback.Kinds.Select(k => new FeedbackKindChoice(k.Kind, k.Name)).ToList();

    /// <summary>The kind picked in the feedback page.</summary>
    [ObservableProperty] private FeedbackKindChoice feedbackKind;

    /// <summary>The message; its length against the 4 000 character limit is said next to it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FeedbackCount))]
    private string feedbackMessage = "";
    /// <summary>
    /// Counts the trimmed message: "  hi  " shows "2 / 4000".
    /// </summary>
    public string FeedbackCount => $"{FeedbackMessage.Trim().Length} / {Feedback.MaxLength}";

    /// <summary>The address to answer by, when there is no account to take it from.</summary>
    [ObservableProperty] private string feedbackEmail = "";

    /// <summary>Signed out: the sending needs an address to be answered by.</summary>
    [ObservableProperty] private bool feedbackNeedsEmail;

    /// <summary>Signed in: whose the answer goes to.</summary>
    [ObservableProperty] private string feedbackFrom = "";

    /// <summary>How the sending went.</summary>
    [ObservableProperty] private string feedbackStatus = "";
    [ObservableProperty] private bool feedbackSent;
    [ObservableProperty] private bool feedbackBusy;

    /// <summary>The MELVITRA HQ Discord colours you may pick.</summary>
    public IReadOnlyList<DiscordSkin> DiscordSkinChoices => DiscordSkins.All;

    /// <summary>The colour picked here.</summary>
    [ObservableProperty] private DiscordSkin discordSkin;

    // Discord's own server list, on your computer only.
    [ObservableProperty] private string discordServersButton = "";
    [ObservableProperty] private string discordServersNote = "";
    [ObservableProperty] private bool canConnectDiscordServers;
    [ObservableProperty] private bool hasDiscordServers;

    /// <summary>What the recording (or re-recording) says.</summary>
    [ObservableProperty] private string hotkeyNote = "";

    /// <summary>Whether the talk panel's desktop messages are shown.</summary>
    [ObservableProperty] private bool talkiePopups;

    /// <summary>The choices of MELVITRA HQ's cores.</summary>
    [ObservableProperty] private Choice melvitraCores;

    /// <summary>The CPUs typed in (checked against this PC's CPUs).</summary>
    [ObservableProperty] private string melvitraCpus = "";

    /// <summary>The warning under that box, when there is one.</summary>
    [ObservableProperty] private string melvitraCpusProblem = "";

    /// <summary>How many background cores are picked (1 to 3).</summary>
    [ObservableProperty] private int backgroundCores;

    /// <summary>GAME MODE: the cores given back to the game when it starts.</summary>
    [ObservableProperty] private bool gameMode;
    /// <summary>GAME MODE's quieter Efficiency mode.</summary>
    [ObservableProperty] private bool gameModeEfficiency;

    /// <summary>Programs GAME MODE never moves (a free text box, comma or line separated).</summary>
    [ObservableProperty] private string gameModeLeaveAlone = "";

    /// <summary>The one-line readout: how this CPU is split.</summary>
    [ObservableProperty] private string cpuPlanText = "";

    /// <summary>GAME MODE's live line (Waiting for a game to start / On now).</summary>
    [ObservableProperty] private string gameModeStatus = "";

    /// <summary>The sound a kept notice plays.</summary>
    [ObservableProperty] private NoticeSound noticeSound = NoticeSounds.ById(null);

    /// <summary>A volume of 0 to 100, shared by the sounds that play (notices and the talk panel's mention).</summary>
    [ObservableProperty] private int noticeVolume;

    /// <summary>The sound the talk panel plays when your name is said.</summary>
    [ObservableProperty] private NoticeSound mentionSound = NoticeSounds.ById("mention");

    /// <summary>Start with Windows.</summary>
    [ObservableProperty] private bool startWithWindows;

    /// <summary>Whether closing the window folds it into the tray.</summary>
    [ObservableProperty] private bool closeToTray;

    /// <summary>Whether an instant message may be shown over a full screen game.</summary>
    [ObservableProperty] private bool screenPopupsOverGames;

    /// <summary>Whether Discord's messages are shown.</summary>
    [ObservableProperty] private bool discordPopups;

    /// <summary>Open this app's window in front at startup.</summary>
    [ObservableProperty] private bool openWindowAtStartup;

    /// <summary>Paused: pinning stops moving games.</summary>
    [ObservableProperty] private bool paused;

    /// <summary>Scan installed games once at startup.</summary>
    [ObservableProperty] private bool scanOnStartup;

    /// <summary>The old app's task, and its on/off switch (refused until taken over).</summary>
    [ObservableProperty] private string legacyStatus = "Checking old watcher task…";
    [ObservableProperty] private bool legacyActive;

    /// <summary>Update automatically.</summary>
    [ObservableProperty] private bool autoUpdate;
    /// <summary>The updater's one-line reply (up to date / new version / could not say).</summary>
    [ObservableProperty] private string updateStatus = "";

    /// <summary>The CPU sensor (the beta borrows MELVITRA HQ's helper for it).</summary>
    [ObservableProperty] private string sensorStatus = "";
    [ObservableProperty] private bool sensorInstalled;

    private bool _sensorOldTask;
    private bool _sensorOutdated;

    /// <summary>Start DISCORD in the background.</summary>
    [ObservableProperty] private bool discordInBackground;

    private const string SensorBetaTitle = "CPU temperature in the beta";
    private const string SensorBetaText = "The beta has no temperature helper of its own: it shows what MELVITRA HQ's helper measures. Switch the CPU temperature on, repair or off in MELVITRA HQ (the normal app), in Settings.";

    /// <summary>The FPS overlay's own options.</summary>
    public OverlaySettingsViewModel Overlay { get; }

    public SettingsViewModel(AppServices s)
    {
        _s = s;
        Overlay = new OverlaySettingsViewModel(s);
        startWithWindows = StartupRegistration.IsEnabled();
        closeToTray = s.Settings.CloseToTray;
        openWindowAtStartup = s.Settings.OpenWindowAtStartup;
        paused = s.Settings.Paused;
        scanOnStartup = s.Settings.ScanOnStartup;
        autoUpdate = s.Settings.AutoUpdate;
        talkiePopups = s.Settings.TalkiePopups;
        // MelvitraCoreChoices builds new items on every read. Choice is a record, so a picked item
        // equals a freshly built one with the same Id and Name. An unknown stored id falls back to
        // the first choice, "automatic".
        melvitraCores = MelvitraCoreChoices.FirstOrDefault(c => c.Id == s.Settings.MelvitraCores) ?? MelvitraCoreChoices[0];
        melvitraCpus = s.Settings.MelvitraCpus;
        // Kept within 1 to 3 so the value is always one of BackgroundCoreChoices.
        backgroundCores = Math.Clamp(s.Settings.BackgroundCores, 1, 3);
        gameMode = s.Settings.GameMode;
        gameModeEfficiency = s.Settings.GameModeEfficiency;
        // Joined with ", " for the text box. OnGameModeLeaveAloneChanged splits it back on commas,
        // semicolons and line breaks.
        gameModeLeaveAlone = string.Join(", ", s.Settings.GameModeLeaveAlone);
        RefreshCpuText();
        s.Ticked += OnTicked;
        noticeSound = NoticeSounds.ById(s.Settings.NoticeSound);
        noticeVolume = Math.Clamp(s.Settings.NoticeVolume, 0, 100);
        discordPopups = s.Settings.DiscordPopups;
        mentionSound = NoticeSounds.ById(s.Settings.MentionSound);
        screenPopupsOverGames = s.Settings.ScreenPopupsOverGames;
        hotkeySounds = s.Settings.HotkeySounds;
        discordInBackground = s.Settings.DiscordInBackground;
        feedbackKind = FeedbackKinds[0];
        foreach (var c in ThemeChoices) c.IsSelected = c.Id == AppThemes.ById(s.Settings.Theme).Id;
        RefreshAccount();
        s.Stream.Changed += OnStreamChanged;
        useTalkie = !s.Settings.HideTalkie;
        useDiscord = !s.Settings.HideDiscord;
        // The remembered section may belong to an app that has since been switched off, so it
        // falls back to MELVITRA HQ's section. The field is written directly, so OnSectionChanged
        // does not run and the hotkey rows are built on the next line instead.
        if (section == "talkie" && !useTalkie || section == "discord" && !useDiscord) section = "hq";
        if (section == "hotkeys") RefreshHotkeys();
        ShowDiscordServersState();
        s.DiscordServers.Changed += OnDiscordServersChanged;
        discordSkin = DiscordSkins.All.FirstOrDefault(k => k.Id == s.Settings.DiscordSkin) ?? DiscordSkins.All[0];
        updateStatus = App.Updates.Status;
        App.Updates.StatusChanged += OnUpdateStatusChanged;
        _ = RefreshSensorsAsync();
        _ = RefreshLegacyAsync();
        // Set last. The constructor writes backing fields directly, so none of the On…Changed
        // handlers run for them. Handlers that check _ready act only on changes made after this
        // point.
        _ready = true;
    }

    public void Dispose()
    {
        // Unsubscribes every handler added in the constructor. Without this, the services' events
        // would keep this page alive and keep refreshing it after it closes.
        Overlay.Dispose();
        _s.Ticked -= OnTicked;
        _s.Stream.Changed -= OnStreamChanged;
        _s.DiscordServers.Changed -= OnDiscordServersChanged;
        App.Updates.StatusChanged -= OnUpdateStatusChanged;
    }

    private void OnTicked(IReadOnlyList<PinAction> actions)
    {
        // Ticked may come from another thread, so the refresh is queued on the UI thread. While
        // the application is shutting down, Application.Current can be null and nothing is queued.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            RefreshGameModeStatus();
            RefreshSensorText();
        });
    }

    private void OnStreamChanged() => Application.Current?.Dispatcher.BeginInvoke(RefreshAccount);

    private void OnDiscordServersChanged() => Application.Current?.Dispatcher.BeginInvoke(ShowDiscordServersState);

    private void OnUpdateStatusChanged() => Application.Current?.Dispatcher.BeginInvoke(() => UpdateStatus = App.Updates.Status);

    /// <summary>True when the SETTINGS page shows the TALKIE settings section.</summary>
    public bool IsTalkieSection => Section == "talkie";
    /// <summary>True when the SETTINGS page shows the DISCORD SETTINGS section.</summary>
    public bool IsDiscordSection => Section == "discord";
    /// <summary>True when the SETTINGS page shows the X3DGAMES SETTINGS section.</summary>
    public bool IsGamesSection => Section == "games";
    /// <summary>True when the SETTINGS page shows the STREAM SETTINGS section.</summary>
    public bool IsStreamSection => Section == "stream";
    /// <summary>True when the SETTINGS page shows the hotkeys page.</summary>
    public bool IsHotkeysSection => Section == "hotkeys";

    /// <summary>True when the SETTINGS page shows the OVERLAY page.</summary>
    public bool IsOverlaySection => Section == "overlay";
    /// <summary>True when the SETTINGS page shows the HQ APP SETTINGS section.</summary>
    public bool IsHqSection => Section == "hq";
    /// <summary>True when the SETTINGS page shows the feedback page.</summary>
    public bool IsFeedbackSection => Section == "feedback";
    /// <summary>True when the SETTINGS page shows the legal page.</summary>
    public bool IsLegalSection => Section == "legal";

    /// <summary>The page's heading.</summary>
    public string SectionTitle => Section switch
    {
        "talkie" => "TALKIE SETTINGS",
        "discord" => "DISCORD SETTINGS",
        "games" => "X3DGAMES SETTINGS",
        "stream" => "STREAM SETTINGS",
        "hotkeys" => "HOTKEYS",
        "overlay" => "FPS OVERLAY",
        "feedback" => "FEEDBACK AND IDEAS",
        "legal" => "LEGAL",
        _ => "MELVITRA HQ SETTINGS",
    };

    [RelayCommand]
    private void ShowSection(string which)
    {
        // An app you switched off, or a name no section has, lands on
        // MELVITRA HQ instead of on an empty section.
        var ok = which switch
        {
            "talkie" => UseTalkie,
            "discord" => UseDiscord,
            "games" or "stream" or "hotkeys" or "overlay" or "feedback" or "legal" => true,
            _ => false,
        };
        Section = ok ? which : "hq";
    }

    partial void OnSectionChanged(string value)
    {
        // Static, so the section outlives this view model and the next one opens here. The hotkey
        // rows are rebuilt each time that page is opened.
        _lastSection = value;
        HotkeyNote = "";
        if (value == "hotkeys") RefreshHotkeys();
    }

    partial void OnUseTalkieChanged(bool value) => SwitchApps();

    partial void OnUseDiscordChanged(bool value) => SwitchApps();

    /// <summary>Apply the two switches: the settings are saved, and the views appear or go. Called when a checkbox changes.</summary>
    private void SwitchApps()
    {
        if (!_ready) return; // still setting up: do not save what has not been read yet
        // Read before the settings are overwritten, so Discord is stopped only when it goes from
        // shown to hidden, not when it was hidden already.
        var hideWas = _s.Settings.HideDiscord;
        _s.Settings.HideTalkie = !UseTalkie;
        _s.Settings.HideDiscord = !UseDiscord;
        _s.SettingsStore.Save(_s.Settings);
        _s.Log.Log($"settings: TALKIE {(UseTalkie ? "on" : "off")}, DISCORD {(UseDiscord ? "on" : "off")}");
        if (!UseDiscord && !hideWas) _s.DiscordView.Stop();
        // The hotkey catalog depends on which apps are in use (RefreshHotkeys passes UseTalkie and
        // UseDiscord), so the registered shortcuts are applied again after every switch.
        App.Hotkeys?.Apply();
        (Application.Current?.MainWindow as MainWindow)?.ViewModel.AppsSwitched();
        if (UseTalkie) (Application.Current?.MainWindow as MainWindow)?.StartTalkieInBackground();
        if (UseDiscord && _s.Settings.DiscordInBackground) _ = _s.DiscordView.StartAsync();
        _s.Attention.RefreshUnread();
        // Runs last, once everything else has been switched: a section whose app was just turned
        // off is left for MELVITRA HQ's own section.
        if (IsTalkieSection && !UseTalkie || IsDiscordSection && !UseDiscord) Section = "hq";
    }

    /// <summary>
    /// Not kept in the settings file: the registration itself is the state, read back by IsEnabled
    /// in the constructor. A failure is only logged, and the checkbox keeps the new value.
    /// </summary>
    partial void OnStartWithWindowsChanged(bool value)
    {
        try
        {
            if (value) StartupRegistration.Enable();
            else StartupRegistration.Disable();
        }
        catch (Exception ex)
        {
            _s.Log.Log("startup registration failed: " + ex.Message);
        }
    }

    partial void OnCloseToTrayChanged(bool value)
    {
        _s.Settings.CloseToTray = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnOpenWindowAtStartupChanged(bool value)
    {
        _s.Settings.OpenWindowAtStartup = value;
        _s.SettingsStore.Save(_s.Settings);
        try
        {
            // The registration is rewritten only while it is already on. Turning this option off
            // saves the setting and leaves the registration as it is.
            if (value && StartupRegistration.IsEnabled()) StartupRegistration.Enable();
        }
        catch (Exception ex)
        {
            _s.Log.Log("startup registration failed: " + ex.Message);
        }
    }

    partial void OnPausedChanged(bool value)
    {
        // Compared first, so SetPaused is not called again when the settings already hold this
        // value.
        if (value != _s.Settings.Paused) _s.SetPaused(value);
    }

    partial void OnScanOnStartupChanged(bool value)
    {
        _s.Settings.ScanOnStartup = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnAutoUpdateChanged(bool value)
    {
        _s.Settings.AutoUpdate = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnDiscordInBackgroundChanged(bool value)
    {
        _s.Settings.DiscordInBackground = value;
        _s.SettingsStore.Save(_s.Settings);
        // Starts Discord only after setup, and only when Discord is not switched off.
        if (value && _ready && !_s.Settings.HideDiscord) _ = _s.DiscordView.StartAsync();
    }

    partial void OnHotkeySoundsChanged(bool value)
    {
        _s.Settings.HotkeySounds = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnDiscordSkinChanged(DiscordSkin value)
    {
        // A null pick or the same colour again does not save or refresh the look.
        if (value == null || value.Id == _s.Settings.DiscordSkin) return;
        _s.Settings.DiscordSkin = value.Id;
        _s.SettingsStore.Save(_s.Settings);
        _s.DiscordView.RefreshLook();
    }

    /// <summary>
    /// The sound picker came back changed: play the chosen sound once.
    /// </summary>
    partial void OnNoticeSoundChanged(NoticeSound? value)
    {
        // Plays the new choice once at the saved volume, as a preview.
        if (value == null || !_ready) return; // still setting up: nothing read yet
        _s.Settings.NoticeSound = value.Id;
        _s.SettingsStore.Save(_s.Settings);
        _s.Attention.Sounds.Play(value.Id, _s.Settings.NoticeVolume);
    }

    partial void OnNoticeVolumeChanged(int value)
    {
        if (!_ready) return; // still setting up: not read yet, so the file must not be saved
        _s.Settings.NoticeVolume = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnMentionSoundChanged(NoticeSound? value)
    {
        if (value == null || !_ready) return;
        _s.Settings.MentionSound = value.Id;
        _s.SettingsStore.Save(_s.Settings);
        _s.Attention.Sounds.Play(value.Id, _s.Settings.NoticeVolume);
    }

    partial void OnScreenPopupsOverGamesChanged(bool value)
    {
        if (!_ready) return;
        _s.Settings.ScreenPopupsOverGames = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnDiscordPopupsChanged(bool value)
    {
        _s.Settings.DiscordPopups = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    /// <summary>Saved on every change.</summary>
    partial void OnTalkiePopupsChanged(bool value)
    {
        _s.Settings.TalkiePopups = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    /// <summary>Open the site's page to create an account.</summary>
    [RelayCommand]
    private void CreateAccount()
    {
        StrmSite.Open("#register");
    }

    /// <summary>Open the site's forgotten password page.</summary>
    [RelayCommand]
    private void ForgotPassword()
    {
        StrmSite.Open("#forgot");
    }

    /// <summary>
    /// Send the feedback; a form that is not complete says what is missing instead.
    /// </summary>
    [RelayCommand]
    private async Task SendFeedback()
    {
        FeedbackSent = false;
        var kind = FeedbackKind?.Id ?? "";
        // Problem returns null for a complete form, or else the words to show. The last argument
        // says the account can answer, in which case no address is needed.
        var problem = Feedback.Problem(kind, FeedbackMessage, FeedbackEmail, !FeedbackNeedsEmail);
        if (problem != null) { FeedbackStatus = problem; return; }
        FeedbackBusy = true;
        FeedbackStatus = "Sending…";
        try
        {
            await _s.Stream.SendFeedbackAsync(kind, FeedbackMessage,
                FeedbackNeedsEmail ? FeedbackEmail : null);
            FeedbackStatus = "Thank you! Your message is on its way to ValnoVia Software.";
            FeedbackSent = true;
            // Cleared only on success. After a failure the message stays so it can be sent again.
            FeedbackMessage = "";
        }
        catch (Exception ex)
        {
            FeedbackStatus = "Not sent: " + ex.Message;
        }
        finally { FeedbackBusy = false; }
    }

    /// <summary>
    /// The legal page: its sections, and the side menu takes you to each part.
    /// </summary>
    public IReadOnlyList<LegalSection> LegalSections => LegalText.Sections;
    public string LegalUpdated => "Last updated 11 October 2026";

    /// <summary>
    /// One of the rights notices: copy it out of the app, and open it with
    /// the program that opens text files.
    /// </summary>
    [RelayCommand]
    private void OpenLicence(string name)
    {
        // The resource name doubles as the file name. File.Create overwrites an earlier copy, so
        // the latest text is always the one opened. A missing resource does nothing.
        using var stream = typeof(SettingsViewModel).Assembly.GetManifestResourceStream(name);
        if (stream == null) return;
        var folder = new DataLayout(_s.DataDir).Licences;
        try
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            using (var file = File.Create(path)) stream.CopyTo(file);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            // Could not save or open it: nothing to say beyond the screen.
        }
    }

    /// <summary>The same page online.</summary>
    [RelayCommand]
    private void OpenLegalOnline()
    {
        try { Process.Start(new ProcessStartInfo("https://hq-legal.example/legal") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// The "Settings" button on this page: the Stream settings on top.
    /// </summary>
    [RelayCommand]
    private void OpenStreamSettings()
    {
        (Application.Current?.MainWindow as MainWindow)?.ViewModel.ShowStreamSettings();
    }

    /// <summary>The "SEE HQ STREAM" button.</summary>
    [RelayCommand]
    private void OpenStreamPage()
    {
        (Application.Current?.MainWindow as MainWindow)?.ViewModel.ShowStream();
    }

    /// <summary>
    /// This PC's Discord server list: the button's words and the note under it.
    /// </summary>
    private void ShowDiscordServersState()
    {
        var servers = _s.DiscordServers;
        CanConnectDiscordServers = DiscordServersService.CanConnect;
        // Checked in this order: the app registration first, then an existing connection, then a
        // server list kept from before.
        DiscordServersButton = !DiscordServersService.CanConnect
            ? "Waiting for MELVITRA HQ's Discord app registration"
            : servers.Connected
                ? "Update my servers"
                : servers.HasServers
                    ? "Connect again for new servers"
                    : "Show my servers in Talkie";
        HasDiscordServers = servers.Connected || servers.HasServers;
        DiscordServersNote = servers.Status.Length > 0
            ? servers.Status
            : "Discord's own permission page asks whether MELVITRA HQ may see the list of your servers (names and icons only).";
    }

    [RelayCommand]
    private async Task ConnectDiscordServersAsync()
    {
        var servers = _s.DiscordServers;
        var owner = Application.Current?.MainWindow;
        if (owner == null) return;
        // The button is disabled during the call. The finally block restores it from
        // DiscordServersService.CanConnect even when the call throws, and the exception still
        // reaches the command.
        CanConnectDiscordServers = false;
        try
        {
            if (servers.Connected) await servers.RefreshAsync();
            else await servers.ConnectAsync(owner);
        }
        finally
        {
            ShowDiscordServersState();
        }
    }

    [RelayCommand]
    private void ForgetDiscordServers()
    {
        _s.DiscordServers.Forget();
    }

    /// <summary>
    /// The choices in MELVITRA HQ's CPU box: the background CPUs, all cores, or
    /// the CPUs typed in.
    /// </summary>
    public IReadOnlyList<Choice> MelvitraCoreChoices => new Choice[]
    {
        new("automatic", "Automatic: the background CPUs " + CpuPlan.Cpus(
            _s.CpuPlan.BackgroundMask == 0 ? _s.Topology.AllCpusMask : _s.CpuPlan.BackgroundMask)),
        new("all", "All cores"),
        new("custom", "These CPUs:"),
    };

    public IReadOnlyList<int> BackgroundCoreChoices { get; } = new[] { 1, 2, 3 };

    /// <summary>
    /// True when the plan can split, and also on a PC that cannot pin or has fewer than two CCDs
    /// (the same test as IsOneDie).
    /// </summary>
    public bool CanSplitCpu => _s.CpuPlan.CanSplit || (!_s.Topology.CanPin || _s.Topology.Ccds.Count < 2);

    /// <summary>The single-die notice's flag.</summary>
    public bool IsOneDie => !_s.Topology.CanPin || _s.Topology.Ccds.Count < 2;

    /// <summary>True only while the custom (typed in) choice is picked: the box is shown then.</summary>
    public bool MelvitraCoresCustom => MelvitraCores?.Id == "custom";

    partial void OnMelvitraCoresChanged(Choice value)
    {
        // Raised before the _ready check, so the custom box shows or hides even while the window
        // is being set up.
        OnPropertyChanged(nameof(MelvitraCoresCustom));
        if (!_ready || value == null) return;
        _s.Settings.MelvitraCores = value.Id;
        CpuChanged();
    }

    partial void OnMelvitraCpusChanged(string value)
    {
        // Empty or blank text is not a problem. For a PC with 32 logical CPUs the hint reads "0 to
        // 31". Text that does not parse is not saved, so the settings keep the last valid CPUs.
        MelvitraCpusProblem = value.Trim().Length != 0 && !CpuPlan.ParseCpus(value, _s.Topology.LogicalCpuCount).HasValue
            ? $"Type CPUs this PC has, like 24-31 or 16, 18, 20 (0 to {_s.Topology.LogicalCpuCount - 1})"
            : "";
        if (!_ready || MelvitraCpusProblem.Length > 0) return;
        _s.Settings.MelvitraCpus = value.Trim();
        CpuChanged();
    }

    partial void OnBackgroundCoresChanged(int value)
    {
        if (!_ready) return;
        _s.Settings.BackgroundCores = value;
        CpuChanged();
    }

    partial void OnGameModeChanged(bool value)
    {
        if (!_ready) return;
        _s.Settings.GameMode = value;
        CpuChanged();
    }

    partial void OnGameModeEfficiencyChanged(bool value)
    {
        if (!_ready) return;
        _s.Settings.GameModeEfficiency = value;
        CpuChanged();
    }

    partial void OnGameModeLeaveAloneChanged(string value)
    {
        if (!_ready) return;
        // Entries are trimmed and empty ones dropped. For example, "a.exe, b.exe;\n\n c.exe ,,"
        // becomes [a.exe, b.exe, c.exe].
        _s.Settings.GameModeLeaveAlone = value
            .Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        CpuChanged();
    }

    private void CpuChanged()
    {
        // The settings are handed on first. The readout then reads _s.CpuPlan as it stands after
        // that call.
        _s.CpuSettingsChanged();
        RefreshCpuText();
    }

    /// <summary>Refresh the one-line CPU readout, and GAME MODE's line.</summary>
    private void RefreshCpuText()
    {
        var plan = _s.CpuPlan;
        // A MelvitraMask of 0 means no CPUs are set aside for MELVITRA HQ's parts, so the readout
        // says they may run on every core.
        CpuPlanText = plan.Explanation + (plan.MelvitraMask != 0 ? " " +
            $"MELVITRA HQ's parts (TALKIE, Discord, the stream) run on CPUs {CpuPlan.Cpus(plan.MelvitraMask)}." : " MELVITRA HQ's parts may run on every core.");
        RefreshGameModeStatus();
    }

    /// <summary>GAME MODE's live line.</summary>
    private void RefreshGameModeStatus()
    {
        var e = _s.GameMode;
        // Empty when this CPU cannot be split. Example of the count wording: 1 change gives "1
        // program", 3 give "3 programs".
        GameModeStatus = _s.CpuPlan.CanSplit
            ? (!_s.Settings.GameMode
                ? "Off."
                : !e.Active
                    ? "Waiting for one of your games to start."
                    : $"On now: {e.Changes.Count} program{(e.Changes.Count == 1 ? "" : "s")} moved, {e.Changes.Count(c => c.Quiet)} in Efficiency mode. All goes back when the game ends.")
            : "";
    }

    /// <summary>The choices the sound pickers offer.</summary>
    public IReadOnlyList<NoticeSound> NoticeSoundChoices => NoticeSounds.All;

    /// <summary>The "Hear" button: the current choice once, volume as kept.</summary>
    [RelayCommand]
    private void HearNoticeSound()
    {
        _s.Attention.Sounds.Play(_s.Settings.NoticeSound, _s.Settings.NoticeVolume);
    }

    /// <summary>The mention sound's "Hear" button (played once, like a notice).</summary>
    [RelayCommand]
    private void HearMentionSound()
    {
        _s.Attention.Sounds.Play(_s.Settings.MentionSound, _s.Settings.NoticeVolume);
    }

    public bool SensorHelperAvailable => SensorHelper.IsAvailable;
    public string VersionText { get; } =
        "MELVITRA HQ Beta " + Edition.DisplayVersion(typeof(SettingsViewModel).Assembly.GetName().Version ?? new Version(0, 0, 0));
    public string DataDir => _s.DataDir;
    public string ProgramDir =>
        Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory)
        ?? AppContext.BaseDirectory;

    /// <summary>Look for a new version now.</summary>
    [RelayCommand]
    public Task CheckNow() => App.Updates.CheckAsync();

    /// <summary>The CPU temperature line, as MELVITRA HQ's helper measures it.</summary>
    private void RefreshSensorText()
    {
        var layout = new DataLayout(_s.DataDir);
        var text = SensorText.CpuTemperature(new SensorsFileSource(layout.Sensors, layout.SensorsBefore).Read());
        // The link note is added only when the helper is installed.
        if (SensorInstalled)
        {
            var link = HelperOut.LinkNote(layout.FramesWant, layout.HelperOutDir);
            if (link != null) text = text + " · " + link;
        }
        SensorStatus = SensorInstalled
            ? text + " · from MELVITRA HQ's helper (the beta has none of its own)"
            : "The beta shows the CPU temperature that MELVITRA HQ (the normal app) measures: switch it on there, in Settings.";
    }

    public async Task RefreshSensorsAsync()
    {
        // Runs off the UI thread. After the await the fields are set on the calling context, which
        // is the UI thread when started from the constructor.
        var (installed, oldTask, outdated) = await Task.Run(() => (SensorHelper.IsInstalled(), false, false));
        SensorInstalled = installed;
        _sensorOldTask = oldTask;
        _sensorOutdated = outdated;
        RefreshSensorText();
    }

    /// <summary>The beta has no helper of its own: the buttons say where to switch it.</summary>
    [RelayCommand]
    public Task EnableSensors()
    {
        AppDialog.Tell(SensorBetaTitle, SensorBetaText);
        return Task.CompletedTask;
    }

    [RelayCommand]
    public Task RepairSensors()
    {
        AppDialog.Tell(SensorBetaTitle, SensorBetaText);
        return Task.CompletedTask;
    }

    [RelayCommand]
    public Task DisableSensors()
    {
        AppDialog.Tell(SensorBetaTitle, SensorBetaText);
        return Task.CompletedTask;
    }

    /// <summary>The AMD SDK licence text, saved beside the other notices and opened.</summary>
    [RelayCommand]
    public void OpenAmdLicense()
    {
        var text = SensorHelper.LicenseText();
        if (text == null) return;
        // Goes in the same Licences folder as the other notices, and is rewritten each time it is
        // opened.
        var path = Path.Combine(new DataLayout(_s.DataDir).Licences, "LICENSE-AMD-Ryzen-Master-Monitoring-SDK.txt");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rebuild the HOTKEYS page from the current settings: the groups and
    /// labels, each with the shortcut the settings hold.
    /// </summary>
    private void RefreshHotkeys()
    {
        var all = HotkeyCatalog.All(
            _s.Studio.Available ? _s.Studio.Collection : null, UseTalkie, UseDiscord);
        // GroupBy keeps the groups in the order their first action appears in the catalog. A
        // shortcut missing from the settings, or one that does not parse, shows as blank.
        HotkeyGroups = all.GroupBy(a => a.Group).Select(g => new HotkeyGroupRow(g.Key,
            g.Select(a => new HotkeyRow(a,
                ShortcutKey.Parse(
                    _s.Settings.Hotkeys.GetValueOrDefault(a.Id), a.Hold)?.Display ?? "")).ToList()))
            .ToList();
    }

    /// <summary>
    /// A key was pressed while one rebinding is being recorded. A safe key
    /// of the right kind is kept at once, in the settings file; anything
    /// else is said under the group.
    /// </summary>
    public void RecordHotkey(string id, HotkeyModifiers mods, int vk)
    {
        // An id not on the page is ignored.
        var row = HotkeyGroups.SelectMany(g => g.Rows).FirstOrDefault(r => r.Id == id);
        if (row == null) return;
        // FromInput returns null for a key that cannot be used. The note depends on whether the
        // action is held or pressed.
        var key = ShortcutKey.FromInput(mods, vk, row.Action.Hold);
        if (key == null)
        {
            HotkeyNote = row.Action.Hold
                ? "That key cannot be used here."
                : "A letter or a number needs Ctrl or Alt with it here (it would go off while typing). Mouse 3, 4, 5 and F13-F24 work alone.";
            return;
        }
        if (id == "discord:ptt" && key.IsMouse)
        {
            HotkeyNote = "Discord's push to talk needs a keyboard key (Discord's web version cannot take a mouse button).";
            return;
        }
        var text = key.ToString();
        // Duplicates are checked against the stored texts, ignoring case and skipping this same
        // id. The default KeyValuePair has a null Key, so a non-null Key means another shortcut
        // already holds this key.
        var taken = _s.Settings.Hotkeys.FirstOrDefault(p =>
            p.Key != id && string.Equals(p.Value, text, StringComparison.OrdinalIgnoreCase));
        if (taken.Key != null)
        {
            // The other shortcut may not be on this page, for instance when it belongs to an app
            // that is switched off, so a general name stands in for its label.
            var other = HotkeyGroups.SelectMany(g => g.Rows).FirstOrDefault(r => r.Id == taken.Key)?.Label
                ?? "another shortcut";
            HotkeyNote = key.Display + " is already: " + other + ".";
            return;
        }
        // Saved before Apply, so the registered shortcuts are built from the new map.
        _s.Settings.Hotkeys[id] = text;
        _s.SettingsStore.Save(_s.Settings);
        App.Hotkeys?.Apply();
        // The row is updated in place rather than the page being rebuilt.
        row.Key = key.Display;
        HotkeyNote = key.Display + " now: " + row.Label
            + (id == "discord:ptt"
                ? ". In DISCORD set Discord's own push to talk to the same key once (User Settings, Voice & Video)."
                : ". It works everywhere, also in a game, and the game still gets the key.");
    }

    /// <summary>Remove a shortcut, without asking.</summary>
    public void ClearHotkey(string id)
    {
        var row = HotkeyGroups.SelectMany(g => g.Rows).FirstOrDefault(r => r.Id == id);
        if (row == null) return;
        // Removing an id that is not stored does nothing, but the row is still blanked and the
        // file saved.
        _s.Settings.Hotkeys.Remove(id);
        _s.SettingsStore.Save(_s.Settings);
        App.Hotkeys?.Apply();
        row.Key = "";
        HotkeyNote = "Shortcut removed.";
    }

    /// <summary>The appearance colours you may pick.</summary>
    public IReadOnlyList<ThemeChoice> ThemeChoices { get; } =
        AppThemes.All.Select(t => new ThemeChoice(t)).ToList();

    /// <summary>One of MELVITRA HQ's colours chosen: saved and applied at once.</summary>
    [RelayCommand]
    private void ChooseTheme(string id)
    {
        // Stores the id that ById returns, the same lookup the constructor uses to mark the
        // selected theme.
        _s.Settings.Theme = AppThemes.ById(id).Id;
        _s.SettingsStore.Save(_s.Settings);
        ThemeService.Apply(_s.Settings.Theme);
        foreach (var c in ThemeChoices) c.IsSelected = c.Id == _s.Settings.Theme;
        _s.Log.Log("theme: " + _s.Settings.Theme);
    }

    /// <summary>Track the stream profile: sign-in state and whose the feedback goes to.</summary>
    private void RefreshAccount()
    {
        var p = _s.Stream.Profile;
        TalkieSignedIn = p.SignedIn;
        TalkieAccountText = p.SignedIn
            ? "Signed in as " + p.Username
            : "Not signed in. TALKIE shows its sign-in screen, with Create an account and Forgot your password.";
        // An address is asked for whenever the stream cannot send as the account, not only when
        // signed out.
        FeedbackNeedsEmail = !_s.Stream.CanSendAsAccount;
        FeedbackFrom = FeedbackNeedsEmail
            ? ""
            : "From your account: " + p.Username + " (the answer goes to the email address of your account).";
    }

    /// <summary>
    /// Sign out of your MELVITRA HQ account (TALKIE and the Stream tab), after
    /// an "Are you sure?".
    /// </summary>
    [RelayCommand]
    private async Task TalkieSignOut()
    {
        if (!await AppDialog.AskAsync("Sign out?", "You sign out of your MELVITRA HQ account: TALKIE (you leave a voice room) and the Stream tab. Sign in again at any time, also with another account.", "Sign out", "Stay signed in"))
        {
            return;
        }
        await _s.Stream.SignOutAsync();
        RefreshAccount();
    }

    /// <summary>Show TALKIE, where its sign-in screen waits.</summary>
    [RelayCommand]
    private void TalkieSignIn()
    {
        (Application.Current?.MainWindow as MainWindow)?.ViewModel.ShowTalkie();
    }

    /// <summary>Every running game gets all cores back.</summary>
    [RelayCommand]
    public void ReleaseAll()
    {
        foreach (var a in _s.Engine.ReleaseAll(_s.Doc.Games))
            _s.Log.Log("release: " + AppServices.Describe(a));
        AppDialog.Tell("All cores given back",
            "Every running game got all cores back. Pinning starts again on the next tick unless it is paused.");
    }

    /// <summary>
    /// Read the old task's state and show it on the switch, or say the task is gone.
    /// </summary>
    public async Task RefreshLegacyAsync()
    {
        var state = await Task.Run(LegacyTask.QueryStatus);
        // No state means the task was not found and the switch is off. Any state other than
        // "Disabled" (case ignored) counts as active.
        LegacyActive = state != null && !state.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
        LegacyStatus = state == null
            ? "Old watcher task \"Pin games to X3D CCD\" not found."
            : $"Old watcher task \"Pin games to X3D CCD\": {state}.";
    }

    /// <summary>
    /// The takeover: turn the task off with Windows (which asks once more) and
    /// record the answer, so the HQ app never offers it again.
    /// </summary>
    [RelayCommand]
    public async Task TakeOver()
    {
        // Run off the UI thread because Windows asks for permission first. LegacyTaskHandled is
        // saved only when the task was really disabled. The status line is refreshed either way.
        var done = await Task.Run(LegacyTask.TryDisableElevated);
        _s.Log.Log(done ? "legacy task stopped and disabled" : "legacy task takeover refused or failed");
        if (done)
        {
            _s.Settings.LegacyTaskHandled = true;
            _s.SettingsStore.Save(_s.Settings);
        }
        await RefreshLegacyAsync();
    }

    [RelayCommand]
    public void OpenLog()
    {
        // Opens the log only when the file exists.
        if (File.Exists(_s.Log.FilePath))
            Process.Start(new ProcessStartInfo(_s.Log.FilePath) { UseShellExecute = true });
    }

    /// <summary>Open the data folder in Explorer.</summary>
    [RelayCommand]
    public void OpenDataFolder() => Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { _s.DataDir } });

    /// <summary>One choice in a picker: its id and the words shown.</summary>
    public sealed record Choice(string Id, string Name)
    {
        /// <summary>
        /// The picker shows Name.
        /// </summary>
        public override string ToString() => Name;
    }
}
