using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Games;
using SynoNia.Core.Streaming;
using SynoNia.Services;
using SynoNia.Views;

namespace SynoNia.ViewModels;

/// <summary>
/// Drives the main window: page navigation, side panels and columns, and the top-bar status.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    protected readonly AppServices _s;

    public GamesViewModel Games { get; }

    [ObservableProperty] private object? currentPage;
    [ObservableProperty] private string statusLine = "";
    [ObservableProperty] private bool canGoBack;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGamesPage))] private string activePage = "games";
    [ObservableProperty] private bool isTalkie;
    [ObservableProperty] private bool isDiscord;
    [ObservableProperty] private string bannerText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScanButtonText))] private string scanLabel = "Scan";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RailWidth), nameof(ScanButtonText), nameof(RailToggleTip))]
    private bool railExpanded = true;

    public MainViewModel(AppServices s)
    {
        _s = s;
        // These three, and the two lines after them, write backing fields, not properties. A
        // property setter would run its On…Changed hook, then RefreshTalkieColumn and
        // RefreshStage, which read Games before it exists on the next lines.
        railExpanded = !s.Settings.RailCollapsed;
        talkieColumnOpen = !s.Settings.TalkieColumnHidden;
        chatColumnOpen = s.Settings.StreamChatColumnOpen;
        sideColumnsSwapped = s.Settings.SideColumnsSwapped;
        // Only a saved width from 240 to 650 inclusive is kept. Anything else, an unset 0
        // included, falls back to 320.
        chatColumnWidth = s.Settings.StreamChatWidth is >= 240 and <= 650 ? s.Settings.StreamChatWidth : 320;
        Games = new GamesViewModel(s);
        Games.OpenRequested += ShowGame;
        // Service events may be raised off the UI thread. BeginInvoke queues the update on the
        // dispatcher without waiting.
        s.ScanCompleted += r => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            ScanLabel = r.NeedsChoice.Count > 0 ? $"Scan ({r.NeedsChoice.Count})" : "Scan"));
        s.Ticked += _ => Application.Current.Dispatcher.BeginInvoke(new Action(UpdateStatus));
        s.Stream.Changed += () => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateStatus();
            RefreshTalkieColumn();
        }));
        s.Stream.SettingsChanged += _ => Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshTalkieColumn));
        // The Stream Chat column's lines, from the Twitch event client; the newest 200 are kept.
        s.Stream.Twitch.Event += e =>
        {
            if (e is ChatEvent c) Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                ChatLines.Add(c);
                if (ChatLines.Count > 200) ChatLines.RemoveAt(0);
            }));
            // As in the Studio's chat layer, a deleted message, a cleared chat and a cleared user's lines go.
            Func<ChatEvent, bool>? gone = e switch
            {
                ChatDeleteEvent d => l => l.Id == d.MessageId,
                ChatClearEvent => _ => true,
                ChatClearUserEvent u => l => string.Equals(l.Name, u.UserName, StringComparison.OrdinalIgnoreCase),
                _ => null,
            };
            if (gone is not null) Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var l in ChatLines.Where(gone).ToList()) ChatLines.Remove(l);
            }));
        };
        s.Checkup.Changed += () => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            CheckupDot = s.Checkup.ShowDot;
            CheckupDotBrush = ArtLoader.Brush(s.Checkup.DotIsUrgent ? "MelvitraDanger" : "MelvitraWarn");
        }));
        s.Talkie.VoiceChanged += () => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateStatus();
            GoLiveOverlay?.RefreshTalkieTarget();
            (CurrentPage as StudioViewModel)?.Live.RefreshTalkieTarget();
            RefreshTalkieColumn();
        }));
        s.Talkie.UnreadChanged += () => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            TalkieDot = s.Talkie.Unread && ShowTalkieButton));
        s.Discord.Changed += () => Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshTalkieColumn));
        s.Discord.UnreadChanged += () => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            DiscordDot = s.Discord.Unread && ShowDiscordButton;
            // The mentions badge is forced to 0 while the Discord button is hidden.
            DiscordCount = ShowDiscordButton ? s.Discord.Mentions : 0;
        }));
        ShowHome();
        UpdateStatus();
        App.Updates.StagedChanged += () => Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshUpdateButton));
        RefreshUpdateButton();
        // Created stopped; it only runs while the window is on screen (see
        // OnWindowOnScreenChanged). The tick discards the task, and RefreshSensorLineAsync catches
        // and logs its own errors.
        _sensorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _sensorTimer.Tick += (_, _) => _ = RefreshSensorLineAsync();
    }

    public bool IsGamesPage => ActivePage == "games";

    /// <summary>The Games rail's width: wide when the buttons show their names.</summary>
    public System.Windows.GridLength RailWidth => new(RailExpanded ? 168 : 72);

    /// <summary>Wide shows the full label; collapsed, the text goes away (the icon stays).</summary>
    public string? ScanButtonText => RailExpanded ? ScanLabel : null;

    public string RailToggleTip => RailExpanded ? "Smaller sidebar: icons only" : "Wider sidebar: show the names";

    [RelayCommand]
    public void ToggleRail()
    {
        RailExpanded = !RailExpanded;
        // The setting stores the opposite sense: collapsed, not expanded.
        _s.Settings.RailCollapsed = !RailExpanded;
        _s.SettingsStore.Save(_s.Settings);
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGoLiveOpen), nameof(ShowTalkieView))]
    private StreamViewModel? goLiveOverlay;
    public bool IsGoLiveOpen => GoLiveOverlay is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPanel), nameof(HasOwnClose), nameof(PanelCompact),
        nameof(PanelSeeThrough), nameof(ShowTalkieView))]
    private object? overlayPanel;

    public bool ShowTalkieView => IsTalkie && GoLiveOverlay is null && OverlayPanel is null;

    // The Discord tab needs its host back while a panel is open over it (even CPU info and
    // settings), not only in the column: the embedded browser is a native window that draws over
    // anything, so the panel has to COLLAPSE it. The host only needs to be in the visual tree
    // while the Discord tab is the page underneath, hidden behind the column or the panel.
    public bool ShowDiscordView => IsDiscord && GoLiveOverlay is null && OverlayPanel is null;

    public bool ShowDiscordHost => ShowDiscordView || ShowDiscordColumn;

    // Whether the side column and the stream chat column are open, and which side each sits on.
    [ObservableProperty] private bool talkieColumnOpen = true;
    [ObservableProperty] private bool chatColumnOpen = true;
    [ObservableProperty] private bool sideColumnsSwapped;

    /// <summary>The user parks the Stream Chat column here with its grip (default 320).</summary>
    [ObservableProperty] private double chatColumnWidth = 320;

    /// <summary>The stream's chat, oldest first, for the Stream Chat column.</summary>
    public System.Collections.ObjectModel.ObservableCollection<ChatEvent> ChatLines { get; } = [];

    [ObservableProperty] private bool windowOnScreen;
    public const double TalkieColumnWidth = 264;
    // Discord needs the room its message column is laid out for.
    public const double DiscordColumnWidth = 380;
    public const double TalkieColumnGap = 26;
    public const double ColumnSwitchHeight = 38;

    /// <summary>
    /// The side columns only show on Studio, with no panel or Go Live card over it.
    /// </summary>
    private bool OnStudio => CurrentPage is StudioViewModel && OverlayPanel is null && GoLiveOverlay is null;

    private bool TalkieWantsColumn => !_s.Settings.HideTalkie;

    /// <summary>
    /// Discord wants the column while a call is up even when the picker says Talkie. When Talkie
    /// also wants it, though, the picker decides, so the call only matters with Talkie switched
    /// off.
    /// </summary>
    private bool DiscordWantsColumn => !_s.Settings.HideDiscord && _s.Discord.Started &&
        (_s.Discord.InCall || _s.Settings.SideColumnChoice == "discord");

    /// <summary>Which one of the two the column shows: Talkie by default, or whichever the
    /// picker last pinned. With one of them switched off under Your apps, the other, or none.</summary>
    public SideColumnKind SideColumn => !OnStudio ? SideColumnKind.None
        : !TalkieWantsColumn ? (DiscordWantsColumn ? SideColumnKind.Discord : SideColumnKind.None)
        : !DiscordWantsColumn ? SideColumnKind.Talkie
        : _s.Settings.SideColumnChoice == "discord" ? SideColumnKind.Discord : SideColumnKind.Talkie;

    public bool HasTalkieColumn => SideColumn == SideColumnKind.Talkie;
    public bool HasDiscordColumn => SideColumn == SideColumnKind.Discord;
    public bool HasSideColumn => SideColumn != SideColumnKind.None;
    public bool ShowTalkieColumn => HasTalkieColumn && TalkieColumnOpen;
    /// <summary>
    /// Both kinds share the one TalkieColumnOpen flag, so hiding the column hides whichever of the
    /// two it holds.
    /// </summary>
    public bool ShowDiscordColumn => HasDiscordColumn && TalkieColumnOpen;

    /// <summary>
    /// The stream's own chat. Shown only on a page with a stream (Studio) and only while the
    /// destination is Twitch; it sits beside the Talkie column and changes nothing about it.
    /// Hiding it gives the chat the space back: the stream page grows to cover the screen.
    /// </summary>
    public bool HasChatColumn => OnStudio && _s.Stream.Profile.Destination
        == SynoNia.Core.Streaming.Destination.Twitch;
    public bool ShowChatColumn => HasChatColumn && ChatColumnOpen;

    /// <summary>A switch between Talkie and Discord, shown on Studio when both could fill the
    /// column.</summary>
    public bool ShowColumnSwitch => OnStudio && TalkieWantsColumn
        && !_s.Settings.HideDiscord && _s.Discord.Started && TalkieColumnOpen;

    public double ColumnWidth => HasDiscordColumn ? DiscordColumnWidth : TalkieColumnWidth;

    /// <summary>The column host stays alive while any surface could want it (not just when the
    /// tab is current), so the Talkie call survives jumping to another page and back.</summary>
    public bool ShowTalkieHost => ShowTalkieView || ShowTalkieColumn;

    /// <summary>Where each column sits: the swap toggle puts the voice column and the chat
    /// column on opposite sides of the page.</summary>
    public System.Windows.HorizontalAlignment VoiceHorizontalAlignment =>
        SideColumnsSwapped ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;

    public Thickness VoiceColumnMargin => SideColumnsSwapped
        ? new Thickness(0, ShowColumnSwitch ? ColumnSwitchHeight : 0, 20, 8)
        : new Thickness(20, ShowColumnSwitch ? ColumnSwitchHeight : 0, 0, 8);

    public System.Windows.HorizontalAlignment ChatHorizontalAlignment =>
        SideColumnsSwapped ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right;

    public Thickness ChatColumnMargin => SideColumnsSwapped
        ? new Thickness(20, 0, 0, 8)
        : new Thickness(0, 0, 20, 8);

    /// <summary>
    /// Reserves room beside the page for each open column, plus a 26 gap. For example, unswapped
    /// with Talkie (264) and chat at 320: left = 20 + 26 + 264 = 310, right = 20 + 26 + 320 = 366.
    /// </summary>
    public Thickness PageMargin
    {
        get
        {
            const double margin = 20, columnMargin = TalkieColumnGap;
            double left = margin, right = margin;
            if (!SideColumnsSwapped)
            {
                if (ShowTalkieColumn || ShowDiscordColumn) left += columnMargin + ColumnWidth;
                if (ShowChatColumn) right += columnMargin + ChatColumnWidth;
            }
            else
            {
                if (ShowChatColumn) left += columnMargin + ChatColumnWidth;
                if (ShowTalkieColumn || ShowDiscordColumn) right += columnMargin + ColumnWidth;
            }
            return new Thickness(left, 0, right, 0);
        }
    }

    public System.Windows.HorizontalAlignment TalkieArrowHorizontalAlignment =>
        SideColumnsSwapped ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;

    /// <summary>
    /// With the column open the arrow sits just past it, e.g. 20 + 264 + 3 = 287 from the edge for
    /// Talkie, or 403 for Discord's 380.
    /// </summary>
    public Thickness TalkieArrowMargin => SideColumnsSwapped
        ? new Thickness(0, 0, 20 + (HasSideColumn && TalkieColumnOpen ? ColumnWidth + 3 : 0), 0)
        : new Thickness(20 + (HasSideColumn && TalkieColumnOpen ? ColumnWidth + 3 : 0), 0, 0, 0);

    public System.Windows.HorizontalAlignment ChatArrowHorizontalAlignment =>
        SideColumnsSwapped ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right;

    public Thickness ChatArrowMargin => SideColumnsSwapped
        ? new Thickness(20 + (HasChatColumn && ChatColumnOpen ? ChatColumnWidth + 3 : 0), 0, 0, 0)
        : new Thickness(0, 0, 20 + (HasChatColumn && ChatColumnOpen ? ChatColumnWidth + 3 : 0), 0);

    public System.Windows.HorizontalAlignment ChatGripHorizontalAlignment =>
        SideColumnsSwapped ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right;

    /// <summary>
    /// Measured from the chat column's outer edge: at width 320 the grip sits 20 + 320 - 11 = 329
    /// in, so it overlaps the column's inner edge by 11.
    /// </summary>
    public Thickness ChatGripMargin => SideColumnsSwapped
        ? new Thickness(20 + ChatColumnWidth - 11, 0, 0, 0)
        : new Thickness(0, 0, 20 + ChatColumnWidth - 11, 0);

    public System.Windows.HorizontalAlignment VoiceSwitchHorizontalAlignment =>
        SideColumnsSwapped ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;

    public Thickness VoiceSwitchMargin => SideColumnsSwapped
        ? new Thickness(0, 0, 20, 0)
        : new Thickness(20, 0, 0, 0);

    /// <summary>Collapse arrow: left while that column sits on the left edge, right while on
    /// the right edge; Show arrow = inverted, one both-ways arrow pair (U+E76B / U+E76C).</summary>
    public string TalkieArrowText => TalkieColumnOpen
        ? SideColumnsSwapped ? "\uE76C" : "\uE76B"
        : SideColumnsSwapped ? "\uE76B" : "\uE76C";

    public string TalkieArrowTip => TalkieColumnOpen
        ? $"Hide the {ColumnName} column"
        : $"Show {ColumnName} next to the stream";

    /// <summary>
    /// Mirrored from the Talkie arrow, because the chat column always sits on the opposite side.
    /// </summary>
    public string ChatArrowText => ChatColumnOpen
        ? SideColumnsSwapped ? "\uE76B" : "\uE76C"
        : SideColumnsSwapped ? "\uE76C" : "\uE76B";

    public string ChatArrowTip => ChatColumnOpen
        ? "Hide the Stream Chat column"
        : "Show Stream Chat next to the stream";

    private string ColumnName => HasDiscordColumn ? "Discord" : "Talkie";

    [RelayCommand]
    public void ResetChatWidth()
    {
        // The generated setter raises nothing when the width is already 320, so the refresh below
        // is called explicitly.
        ChatColumnWidth = 320;
        _s.Settings.StreamChatWidth = 320;
        _s.SettingsStore.Save(_s.Settings);
        RefreshTalkieColumn();
    }

    /// <summary>The grip dragged by <paramref name="change"/>: toward the page widens the column, from 240 to 650.</summary>
    public void DragChatGrip(double change) =>
        ChatColumnWidth = Math.Clamp(ChatColumnWidth + (SideColumnsSwapped ? change : -change), 240, 650);

    /// <summary>The width the grip is let go at is the one the next start opens with.</summary>
    public void KeepChatWidth()
    {
        _s.Settings.StreamChatWidth = ChatColumnWidth;
        _s.SettingsStore.Save(_s.Settings);
    }

    /// <summary>
    /// Tells the services whether the window is on screen, the Games page whether it shows,
    /// and Studio whether its stage is visible.
    /// </summary>
    private void RefreshStage()
    {
        _s.WindowOnScreen = WindowOnScreen;
        // True only while Games is the current page and the window is on screen.
        Games.OnScreen = CurrentPage == (object)Games && WindowOnScreen;
        // A Studio failure here is swallowed so that a layout refresh can never throw.
        try { _s.Studio.SetStageShown(CurrentPage is StudioViewModel && WindowOnScreen); } catch { }
    }

    /// <summary>
    /// The computed layout properties raise nothing by themselves. Any new one that reads the
    /// column state, the page or the panel must be added to this list, or its binding goes stale.
    /// </summary>
    private void RefreshTalkieColumn()
    {
        RefreshStage(); // the column is the thing that changes what Studio may draw
        // Every binding that depends on the column layout.
        foreach (var p in new[] { nameof(SideColumn), nameof(HasTalkieColumn), nameof(HasDiscordColumn), nameof(HasSideColumn), nameof(ShowTalkieColumn),
            nameof(ShowDiscordColumn), nameof(HasChatColumn), nameof(ShowChatColumn), nameof(ShowColumnSwitch),
            nameof(ColumnWidth), nameof(ChatColumnWidth), nameof(ShowTalkieHost), nameof(PageMargin),
            nameof(VoiceHorizontalAlignment), nameof(VoiceColumnMargin),
            nameof(ChatHorizontalAlignment), nameof(ChatColumnMargin),
            nameof(TalkieArrowHorizontalAlignment), nameof(TalkieArrowMargin),
            nameof(ChatArrowHorizontalAlignment), nameof(ChatArrowMargin),
            nameof(ChatGripHorizontalAlignment), nameof(ChatGripMargin),
            nameof(VoiceSwitchHorizontalAlignment), nameof(VoiceSwitchMargin), nameof(TalkieArrowText), nameof(TalkieArrowTip),
            nameof(ChatArrowText), nameof(ChatArrowTip), nameof(ShowDiscordView), nameof(ShowDiscordHost) })
            OnPropertyChanged(p);
    }

    [RelayCommand]
    private void ToggleTalkieColumn()
    {
        TalkieColumnOpen = !TalkieColumnOpen;
        _s.Settings.TalkieColumnHidden = !TalkieColumnOpen;
        _s.SettingsStore.Save(_s.Settings);
    }

    [RelayCommand]
    private void ToggleStreamChat()
    {
        ChatColumnOpen = !ChatColumnOpen;
        _s.Settings.StreamChatColumnOpen = ChatColumnOpen;
        _s.SettingsStore.Save(_s.Settings);
        RefreshTalkieColumn();
    }

    [RelayCommand]
    private void ToggleDockSwap()
    {
        SideColumnsSwapped = !SideColumnsSwapped;
        _s.Settings.SideColumnsSwapped = SideColumnsSwapped;
        _s.SettingsStore.Save(_s.Settings);
        RefreshTalkieColumn();
    }

    /// <summary>The two-button switch at the column's outer edge.</summary>
    [RelayCommand]
    private void ChooseColumn(string which)
    {
        // Any value other than "discord" is stored as "talkie".
        _s.Settings.SideColumnChoice = which == "discord" ? "discord" : "talkie";
        _s.SettingsStore.Save(_s.Settings);
        RefreshTalkieColumn();
    }

    /// <summary>
    /// For Discord, the side column counts as looking too, not just the full page.
    /// </summary>
    public bool IsLookingAt(SynoNia.Core.Notifications.NoticeSource source) => source == SynoNia.Core.Notifications.NoticeSource.Talkie
        ? ShowTalkieView
        : ShowDiscordView || ShowDiscordColumn;

    /// <summary>Opens Go Live: the Talkie card over the Talkie page, otherwise the Stream page
    /// (for a co-stream when a slug is given).</summary>
    public void OpenGoLive(string? coStreamSlug = null, string? capture = null)
    {
        if (!IsTalkie)
        {
            switch (coStreamSlug)
            {
                case null: ShowStream(); break;
                default: ShowStreamForCoStream(coStreamSlug); break;
            }
        }
        else
        {
            // The earlier card is disposed before a new one replaces it.
            GoLiveOverlay?.Dispose();
            // With a co-stream slug the card is not in Talkie mode.
            var page = new StreamViewModel(_s) { TalkieMode = coStreamSlug is null };
            page.RefreshTalkieTarget();
            // A screen or window the caller already chose wins over the page's own Screen option.
            if (!string.IsNullOrEmpty(capture)) ApplyCapture(page, capture);
            // Assigned only after the capture is applied, so the card first appears with that
            // choice. A window that has gone leaves its error text on the card.
            GoLiveOverlay = page;
            // Not awaited; the card shows while the co-stream is picked.
            if (coStreamSlug is not null) _ = page.PreselectCoStreamAsync(coStreamSlug);
        }
    }

    /// <summary>Options for every place whose picker matches Go Live: the game when one runs,
    /// every screen, the open windows, and the studio when this PC can run OBS.</summary>
    public string GoLiveOptions()
    {
        var stream = _s.Stream;
        string? game = stream.RunningGameName();
        // "game" is always the first option, even with no game running; its label then says so.
        var options = new List<SynoNia.Core.Talkie.CaptureOption>
        {
            new("game", game is null ? "No game from your list is running" : game, "game"),
        };
        foreach (var screen in stream.Screens()) options.Add(new(screen.DeviceName, screen.Label, "screen"));
        foreach (var w in WindowChoices()) options.Add(w);
        if (_s.Studio.Available) options.Add(new("studio", "The studio · "
            + (_s.Studio.Collection.ProgramScene?.Name ?? "Gameplay") + " (your Stream tab scene)", "studio"));
        string pick = SynoNia.Core.Talkie.GoLivePick.Default(options,
            stream.Profile.TalkieCapture, game is not null);
        bool unavailable = stream.IsLive || stream.Engine.IsBusy;
        // Sign-in is checked first. An empty value means nothing blocks going live.
        string note = !_s.Talkie.SignedIn ? "Sign in on the Stream page first."
            : game is null && pick == "game" ? "No game from your list is running: pick a screen." : "";
        return SynoNia.Core.Talkie.TalkieMessages.GoLiveOptions(options, pick, unavailable,
            note.Length == 0, note, game is not null, _s.Talkie.SignedIn, stream.Profile.GoLiveSettings());
    }

    /// <summary>
    /// Saves edits from the little card's Advanced section. They land where the Stream page looks
    /// (one profile), so what Advanced and the Stream page show always agree.
    /// </summary>
    public void SaveGoLiveSettings(SynoNia.Core.Streaming.TalkieGoLive settings)
    {
        _s.Stream.Profile.VoiceGoLive = settings.Clean();
        _s.Stream.Save();
    }

    private static IEnumerable<SynoNia.Core.Talkie.CaptureOption> WindowChoices()
    {
        IReadOnlyList<SynoNia.Win32.WindowedProcess> open;
        // This is an iterator, so the listing only runs when enumerated, again on every
        // enumeration. A failure to list yields no windows rather than throwing.
        try { open = SynoNia.Win32.ProcessLister.ListWindowed(); }
        catch { yield break; }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in open)
        {
            // Certain shell host processes and names with this prefix are never offered.
            if (p.ProcessName.StartsWith("SPKRHQ", StringComparison.OrdinalIgnoreCase) || p.ProcessName is "ApplicationFrameHost" or
                "TextInputHost" or "ShellExperienceHost") continue;
            // One entry per process name, compared without case; later windows of the same process
            // are skipped.
            if (!seen.Add(p.ProcessName)) continue;
            yield return new("window:" + p.ProcessName, p.Title + " · " + p.ProcessName, "window");
            // Stops after 25 distinct processes.
            if (seen.Count >= 25) yield break;
        }
    }

    /// <summary>The confirm question when the hotkey or the tray asks before going live, naming the
    /// exact capture and (when the call is already going) the room.</summary>
    public string GoLiveQuestion(string capture)
    {
        string what;
        try
        {
            // Any capture that is not "game", "studio" or a window id is looked up as a screen
            // device name. An empty capture gets "your screen". Any exception also falls back to
            // "your screen".
            what = capture switch
            {
                "game" => _s.Stream.RunningGameName() is { } g ? $"the game {g}" : "your game",
                "studio" => "the studio (your Stream tab scene)",
                _ when capture.StartsWith("window:", StringComparison.Ordinal) =>
                    WindowChoices().FirstOrDefault(w => w.Id == capture)?.Label is { } window ? $"the window {window}" : "a window",
                _ => _s.Stream.Screens().FirstOrDefault(s => s.DeviceName == capture)?.Label is { } screen ? $"the screen {screen}" : "your screen",
            };
        }
        catch { what = "your screen"; }
        // The quick-call pattern must come first: a quick call also matches the plain Connected
        // pattern.
        string where = _s.Talkie.Voice is { Connected: true, Quick: true } ? "your quick call"
            : _s.Talkie.Voice is { Connected: true } v ? $"the voice room \"{v.Room}\"" : "TALKIE";
        return $"Go live with {what} into {where}?";
    }

    /// <summary>Builds the selector page with an explicit capture: a monitor from the list, the
    /// game, or a window the user picked. "studio" and "" keep the page's own choice.</summary>
    private static bool ApplyCapture(StreamViewModel page, string capture)
    {
        switch (capture)
        {
            // Returns false only when a picked window cannot be found.
            case "": case "studio": return true;
            // The studio is bypassed even when the window is missing; the page then carries the
            // error text.
            case var c when c.StartsWith("window:", StringComparison.Ordinal):
                page.BypassStudio = true;
                page.DirectSource = SynoNia.Streaming.GameWindows.Find(c["window:".Length..]);
                if (page.DirectSource is null) page.ErrorText = "That window is gone: pick it again.";
                return page.DirectSource is not null;
            default:
                page.BypassStudio = true;
                page.SelectCapture(capture); // game or a screen's device name
                return true;
        }
    }

    /// <summary>
    /// Goes live on the current page without the selector: what the Go Live hotkey and the
    /// System menu entry do. It still needs the user's own page to be signed in.
    ///
    /// When the caller passes a <paramref name="reportError"/> (the dot menu), a failure is
    /// handed BACK instead of being parked on a hidden page: the user must find out why
    /// nothing happened, and the page is thrown away rather than left as a second "overlay"
    /// in front of Studio's preview. Without the callback (the hotkey and the tray) the card
    /// keeps the error text, exactly like the card's own button.
    /// </summary>
    public async Task QuickGoLiveAsync(string? capture, Action<string>? reportError = null)
    {
        var page = new StreamViewModel(_s) { TalkieMode = true, VoiceGoLive = _s.Stream.Profile.GoLiveSettings() };
        page.RefreshTalkieTarget();
        _s.Stream.Profile.TalkieCapture = capture ?? ""; // the page's last pick, not a surprise next time
        _s.Stream.Save();
        // The capture is saved before it is applied, so even a failed attempt is remembered; null
        // is stored as "".
        if (!ApplyCapture(page, capture ?? ""))
        {
            Fail(page, reportError);
            return;
        }
        try
        {
            // A failure shows up as ErrorText rather than an exception. A thrown exception is only
            // logged, and the page is then disposed below without reaching Fail.
            await page.ToggleLiveCommand.ExecuteAsync(null);
            if (page.ErrorText.Length > 0) { Fail(page, reportError); return; }
        }
        catch (Exception ex) { _s.Log.Log("go live from the menu failed: " + ex.Message); }
        page.Dispose(); // it ran without ever being shown: keeping it would leave a hidden card behind
    }

    /// <summary>Delivers a quick Go Live's failure to the caller, or parks it on the hidden
    /// page when there is none.</summary>
    private void Fail(StreamViewModel page, Action<string>? reportError)
    {
        if (reportError is not null)
        {
            reportError(page.ErrorText.Length > 0 ? page.ErrorText : "Going live did not work.");
            page.Dispose();
            return;
        }
        // Without a callback, the failed page becomes the visible card so its error can be read,
        // replacing and disposing any card already open.
        GoLiveOverlay?.Dispose();
        GoLiveOverlay = page;
    }

    /// <summary>Stops the stream from a hotkey or the tray without opening anything.</summary>
    public async Task StopStreamAsync()
    {
        try { await _s.Stream.StopAsync(); }
        catch (Exception ex) { _s.Log.Log("stopping the stream failed: " + ex.Message); }
    }

    public bool HasPanel => OverlayPanel is not null;

    /// <summary>
    /// These panels draw their own close button.
    /// </summary>
    public bool HasOwnClose => OverlayPanel is AddGameViewModel or ScanViewModel or CpuInfoViewModel or OverlaySettingsViewModel;

    public bool PanelCompact => OverlayPanel is CpuInfoViewModel or OverlaySettingsViewModel;

    public bool PanelSeeThrough => OverlayPanel is OverlaySettingsViewModel;

    public event Action? PanelOpening;

    private string _pageBehind = "";

    public void OpenPanel(object panel, string name)
    {
        if (OverlayPanel is null)
        {
            // The page behind is remembered only when no panel is open yet. Opening one panel over
            // another therefore still closes back to the first page.
            _pageBehind = ActivePage;
            PanelOpening?.Invoke();
        }
        (OverlayPanel as IDisposable)?.Dispose();
        OverlayPanel = panel;
        // ShowAddGame and ShowScan pass the current ActivePage, so the highlighted page stays the
        // same.
        ActivePage = name;
    }

    [RelayCommand]
    public void ClosePanel()
    {
        if (OverlayPanel is null) return;
        (OverlayPanel as IDisposable)?.Dispose();
        OverlayPanel = null;
        ActivePage = _pageBehind;
    }

    public void ShowAddGame(Action<GameEntry>? added = null)
    {
        var page = new AddGameViewModel(_s);
        page.Finished = entry =>
        {
            // Closes first, then a null entry means the add was cancelled.
            ClosePanel();
            if (entry is null) return;
            var game = _s.AddGame(entry);
            // Not awaited; the game is added and reported without waiting for its art.
            _s.FetchArtAsync(game, false);
            added?.Invoke(game);
        };
        OpenPanel(page, ActivePage);
    }

    public void ShowScan(Action? done = null)
    {
        var page = new ScanViewModel(_s);
        page.Finished = () =>
        {
            ClosePanel();
            done?.Invoke();
        };
        OpenPanel(page, ActivePage);
    }

    [RelayCommand]
    public void CloseGoLive()
    {
        GoLiveOverlay?.Dispose();
        GoLiveOverlay = null;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTalkieDotOnly))] private bool talkieDot;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDiscordDotOnly))] private bool discordDot;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TalkieBadgeText), nameof(ShowTalkieBadge), nameof(ShowTalkieDotOnly))]
    private int talkieCount;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DiscordBadgeText), nameof(ShowDiscordBadge), nameof(ShowDiscordDotOnly))]
    private int discordCount;

    /// <summary>
    /// The Talkie badge caps at "9+" and the Discord badge at "99+", e.g. 12 shows "9+" and 150
    /// shows "99+".
    /// </summary>
    public string TalkieBadgeText => TalkieCount > 9 ? "9+" : TalkieCount.ToString();
    public string DiscordBadgeText => DiscordCount > 99 ? "99+" : DiscordCount.ToString();
    public bool ShowTalkieBadge => TalkieCount > 0;
    public bool ShowDiscordBadge => DiscordCount > 0;
    /// <summary>
    /// The plain dot only shows while there is no number to show.
    /// </summary>
    public bool ShowTalkieDotOnly => TalkieDot && TalkieCount == 0;
    public bool ShowDiscordDotOnly => DiscordDot && DiscordCount == 0;

    public void CountTalkieNotice()
    {
        // Notices are not counted while the Talkie button is switched off.
        if (ShowTalkieButton) TalkieCount++;
    }

    public void WindowActivated()
    {
        // Clears the count only when the Talkie page is actually visible, with no card or panel
        // over it.
        if (ShowTalkieView) TalkieCount = 0;
    }

    public event Action<string>? TalkieJoinRequested;

    public string? PendingTalkieJoin { get; set; }

    public void ShowTalkieJoin(string code)
    {
        // Stored before navigating, and the event fires after it, so a listener existing before or
        // after the navigation can see the code.
        PendingTalkieJoin = code;
        ShowTalkie();
        TalkieJoinRequested?.Invoke(code);
    }

    [RelayCommand]
    public void ShowGames()
    {
        CloseGoLive();
        (CurrentPage as IDisposable)?.Dispose();
        // Games is the one instance made in the constructor, reused on every visit.
        CurrentPage = Games;
        CanGoBack = false;
        IsTalkie = false;
        IsDiscord = false;
        ActivePage = "games";
        Games.Refresh();
    }

    [RelayCommand]
    public void GoBack() => ShowGames();

    public void Navigate(object page)
    {
        CloseGoLive();
        (CurrentPage as IDisposable)?.Dispose();
        CurrentPage = page;
        // Only a game's detail page offers Back, and Back always goes to Games.
        CanGoBack = page is GameDetailViewModel;
        IsTalkie = page is TalkieViewModel;
        IsDiscord = page is DiscordViewModel;
        // Page types not listed here get an empty page name.
        ActivePage = page switch
        {
            StreamViewModel or StudioViewModel => "stream",
            TalkieViewModel => "talkie",
            DiscordViewModel => "discord",
            CpuInfoViewModel => "cpu",
            SettingsViewModel => "settings",
            CheckupViewModel or CleanGuideViewModel => "checkup",
            GameDetailViewModel => "games",
            _ => "",
        };
    }

    public void ShowGame(GameEntry g) => Navigate(new GameDetailViewModel(_s, g));

    [RelayCommand]
    public void ShowTalkie()
    {
        if (_s.Settings.HideTalkie)
        {
            // With Talkie switched off this does nothing, except on first start with no page yet,
            // where it falls back to Games.
            if (CurrentPage is null) ShowGames();
            return;
        }
        Navigate(new TalkieViewModel());
    }

    [RelayCommand]
    public void ShowDiscord()
    {
        if (_s.Settings.HideDiscord)
        {
            // ShowHome goes to Talkie when that is on, else to Games.
            if (CurrentPage is null) ShowHome();
            return;
        }
        Navigate(new DiscordViewModel());
    }

    public void ShowDiscordServer(string guildId)
    {
        _s.Discord.Open(SynoNia.Core.Discord.DiscordLinks.ChannelsUrl(guildId));
        ShowDiscord();
    }

    [RelayCommand]
    public void ShowCpuInfo() => OpenPanel(new CpuInfoViewModel(_s), "cpu");

    [RelayCommand]
    public void ShowOverlay()
    {
        var page = new OverlaySettingsViewModel(_s);
        OpenPanel(page, "overlay");
        // No live preview in snapshot mode.
        if (!App.IsSnapshot) page.Preview = true;
    }

    [RelayCommand]
    public void GoToPage(string? page)
    {
        // The panel is closed even when the page name is unknown and nothing else happens.
        ClosePanel();
        switch (page)
        {
            case "talkie": ShowTalkie(); break;
            case "discord": ShowDiscord(); break;
            case "stream": ShowStream(); break;
            case "games": ShowGames(); break;
        }
    }

    [RelayCommand]
    public void ShowHotkeys() => OpenPanel(new SettingsViewModel(_s) { Section = "hotkeys" }, "settings");

    private PopupWindow? _popup;

    public void OpenPopup(object page, string title, string note = "")
    {
        // In snapshot mode, or before the main window has loaded, the page opens in the main
        // window instead. WPF rejects an owner window that has not yet been shown.
        if (App.IsSnapshot) { Navigate(page); return; }
        var owner = Application.Current?.MainWindow;
        if (owner is null || !owner.IsLoaded) { Navigate(page); return; }
        // A single popup is reused: a second request swaps its page and brings it forward.
        if (_popup is { IsLoaded: true })
        {
            _popup.Page = page;
            _popup.Title = title;
            _popup.Note = note;
            _popup.Activate();
            return;
        }
        var w = new PopupWindow { Owner = owner, Title = title, Page = page, Note = note };
        _popup = w;
        w.Closed += (_, _) =>
        {
            (w.Page as IDisposable)?.Dispose();
            // Cleared only if this is still the current popup, so a closing old window cannot drop
            // a newer one.
            if (_popup == w) _popup = null;
        };
        w.Show();
    }

    [RelayCommand]
    public void ShowSettings() => OpenPanel(new SettingsViewModel(_s), "settings");

    [RelayCommand]
    public void ShowStream()
    {
        if (_s.Studio.Available)
        {
            Navigate(new StudioViewModel(_s));
            return;
        }
        // Without a studio, the Stream page opens as a panel.
        OpenPanel(new StreamViewModel(_s), "stream");
    }

    public void ShowStreamSettings() => ShowStreamSettings(null);

    public void ShowStreamSettings(Destination? on)
    {
        if (!_s.Studio.Available)
        {
            // Without a studio, the Stream panel already holds the settings.
            ShowStream();
            return;
        }
        var page = new StreamViewModel(_s) { IsSettingsPage = true };
        if (on is { } destination) page.EditFor = destination;
        OpenPanel(page, "stream");
    }

    public void GoToStreamTab()
    {
        // Read before ClosePanel, which changes the active page.
        bool onStudio = CurrentPage is StudioViewModel;
        ClosePanel();
        if (!onStudio)
        {
            ShowStream();
            return;
        }
        ActivePage = "stream";
    }

    public bool ShowTalkieButton => !_s.Settings.HideTalkie;

    public event Action? TalkieSwitchedOff;

    public bool ShowDiscordButton => !_s.Settings.HideDiscord;

    public void ShowHome()
    {
        if (ShowTalkieButton) ShowTalkie();
        else ShowGames();
    }

    public void AppsSwitched()
    {
        // Raised first because the settings behind these buttons notify nothing.
        OnPropertyChanged(nameof(ShowTalkieButton));
        OnPropertyChanged(nameof(ShowDiscordButton));
        if (!ShowTalkieButton)
        {
            TalkieCount = 0;
            TalkieDot = false;
            // The Go Live card is closed before any page change, since it belongs to Talkie.
            CloseGoLive();
            if (IsTalkie) ShowHome();
            TalkieSwitchedOff?.Invoke();
        }
        if (!ShowDiscordButton)
        {
            DiscordCount = 0;
            DiscordDot = false;
            if (IsDiscord) ShowHome();
        }
        // The column choice reads the same settings, so the layout is refreshed whichever app
        // changed.
        RefreshTalkieColumn();
        (CurrentPage as StudioViewModel)?.Live.AppsSwitched();
        (OverlayPanel as StreamViewModel)?.AppsSwitched();
    }

    public void ShowStreamForCoStream(string slug)
    {
        var page = new StreamViewModel(_s);
        OpenPanel(page, "stream");
        _ = page.PreselectCoStreamAsync(slug);
    }

    [RelayCommand]
    public void ShowCheckup()
    {
        var page = new CheckupViewModel(_s);
        page.GuideRequested += ShowCleanGuide;
        OpenPanel(page, "checkup");
    }

    public void ShowCleanGuide() => OpenPanel(new CleanGuideViewModel(_s, ShowCheckup), "checkup");

    [RelayCommand]
    private async Task StopStream()
    {
        try { await _s.Stream.StopAsync(); }
        catch (Exception ex) { _s.Log.Log("stopping the stream from the bar failed: " + ex.Message); }
        UpdateStatus();
    }

    [RelayCommand]
    public void AddGame() => ShowAddGame(_ => ShowGames());

    [RelayCommand]
    public void Scan() => ShowScan(() =>
    {
        ScanLabel = _s.PendingChoices.Count > 0 ? $"Scan ({_s.PendingChoices.Count})" : "Scan";
        ShowGames();
    });

    public async Task CheckLegacyTakeoverAsync()
    {
        // The flag is set only when the task is not running or was disabled. Answering "Leave it"
        // asks again on the next run.
        if (_s.Settings.LegacyTaskHandled) return;
        if (!await Task.Run(() => LegacyTask.IsActive()))
        {
            _s.Settings.LegacyTaskHandled = true;
            _s.SettingsStore.Save(_s.Settings);
            return;
        }
        if (!await AppDialog.AskAsync("The old watcher is still running",
            "The scheduled task \"Pin games to X3D CCD\" would re-pin games you switch OFF here. Stop and disable it now? Windows asks for admin once; the script file itself is not touched.",
            "Stop it", "Leave it"))
            return;
        // Runs off the UI thread, since it waits for an elevation prompt.
        bool stopped = await Task.Run(() => LegacyTask.TryDisableElevated());
        _s.Log.Log(stopped ? "legacy task stopped and disabled (first run)" : "legacy task takeover refused or failed (first run)");
        if (stopped)
        {
            _s.Settings.LegacyTaskHandled = true;
            _s.SettingsStore.Save(_s.Settings);
        }
    }

    /// <summary>
    /// For example, 1 h 2 min 5 s gives "1:02:05", 2 min 5 s gives "2:05", and 25 h gives
    /// "25:00:00".
    /// </summary>
    private static string Elapsed(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
        : $"{t.Minutes}:{t.Seconds:00}";

    private readonly DispatcherTimer _sensorTimer;
    private bool _sampling;

    private async Task RefreshSensorLineAsync()
    {
        // Skips a tick while a sample is still running, so samples slower than the 2 s interval
        // never overlap. The flag is only touched on the UI thread.
        if (_sampling) return;
        _sampling = true;
        try
        {
            // Sampling and the game lookup run off the UI thread; the result comes back on it.
            var (snap, game) = await Task.Run(() => (_s.Sampler.Sample((GameEntry?)null), _s.Stream.RunningGameName()));
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(game)) parts.Add("🎮 " + game);
            var cpu = new List<string>();
            var sensors = snap.CpuSensors;
            // The CPU temperature is only shown when the sensor reading is fresh; otherwise just
            // the load.
            if (sensors is not null && sensors.IsFresh(DateTimeOffset.Now) && sensors.PackageTempC is { } temp)
            {
                cpu.Add($"CPU {temp:F0} °C");
                cpu.Add($"{snap.CpuTotal:F0} %");
            }
            else cpu.Add($"CPU {snap.CpuTotal:F0} %");
            parts.Add(string.Join(" · ", cpu));
            if (snap.Gpu is { } gpu)
            {
                var gpuParts = new List<string>();
                if (gpu.TemperatureC is { } gpuTemp) gpuParts.Add($"GPU {gpuTemp} °C");
                // The "GPU " prefix goes on the load only when no temperature came first, e.g.
                // "GPU 70 °C · 45 %" or "GPU 45 %".
                if (gpu.LoadPercent is { } load) gpuParts.Add((gpu.TemperatureC is null ? "GPU " : "") + load + " %");
                if (gpuParts.Count > 0) parts.Add(string.Join(" · ", gpuParts));
            }
            // For example: "🎮 name   ·   CPU 65 °C · 12 %   ·   GPU 70 °C · 45 %".
            SensorLine = string.Join("   ·   ", parts);
        }
        catch (Exception ex) { _s.Log.Log("top bar sensors: " + ex.Message); }
        finally { _sampling = false; }
    }

    private void RefreshUpdateButton()
    {
        HasUpdate = App.Updates.HasStaged;
        UpdateButtonText = HasUpdate ? "Install update " + App.Updates.StagedVersion : "";
    }

    /// <summary>
    /// Installs the downloaded version and comes back on this page. Refused while streaming;
    /// asks first during a voice call.
    /// </summary>
    [RelayCommand]
    public async Task InstallUpdate()
    {
        if (!App.Updates.HasStaged) return;
        // While streaming it only tells the user and installs nothing. In a call it installs only
        // if they agree, and "Later" returns. Talkie and Discord pass their own name because
        // ActivePage holds a panel's name while one is open over them.
        if (_s.Stream.IsLive || _s.Stream.Engine.IsBusy)
            await AppDialog.TellAsync("You are streaming", "Stop the stream first: installing closes the app for a few seconds.", "OK");
        else if (_s.InACall && !await AppDialog.AskAsync("Install " + App.Updates.StagedVersion + " now?",
            "You are in a voice call (Talkie or Discord). The app closes for a few seconds and comes back on this page; you have to join the call again.",
            "Install now", "Later"))
            return;
        else await App.Updates.InstallStagedAsync(IsTalkie ? "talkie" : IsDiscord ? "discord" : ActivePage);
    }

    private void UpdateStatus()
    {
        var topo = _s.Topology;
        // Bytes >> 20 gives MiB, e.g. 100663296 >> 20 = 96. Ccds[0] is only read when every core
        // has the cache.
        StatusLine = !topo.CanPin
            ? topo.AllCoresHaveVCache
                ? $"One die · every core has {topo.Ccds[0].L3Bytes >> 20} MB 3D V-Cache · nothing to pin"
                : "Pinning unavailable: " + topo.WhyCannotPin
            : _s.PinningLeftToNormalApp ? "Pinning is left to MELVITRA HQ while it runs (beta)"
            : _s.Engine.Paused ? "Pinning PAUSED"
            : $"Pinning to CCD{topo.VCacheCcd.Index} · CPUs {topo.VCacheCcd.FirstCpu}-{topo.VCacheCcd.LastCpu} · {topo.VCacheCcd.L3Bytes >> 20} MB L3 · {_s.GamesNow().Count(g => g.Enabled)} game(s) ON";

        // The pill also shows while the engine is busy or retrying, before the stream is live.
        IsStreaming = _s.Stream.IsLive || _s.Stream.Engine.IsBusy || _s.Stream.IsRetrying;
        if (IsStreaming)
        {
            string? room = _s.Stream.TalkieRoom;
            // The room name is upper-cased in the pill but not in the banner.
            string where = !string.IsNullOrEmpty(room) ? "LIVE in " + room.ToUpperInvariant()
                : _s.Stream.LiveOn == Destination.Twitch ? "LIVE ON TWITCH"
                : _s.Stream.LiveOn == Destination.YouTube ? "LIVE ON YOUTUBE"
                : _s.Stream.IsPrivateLive ? "LIVE (PRIVATE)" : "LIVE ON THE SITE";
            // "starting…" until the engine reports a start time.
            StreamPill = where + (_s.Stream.Engine.LiveSince is { } since
                ? " · " + Elapsed(DateTimeOffset.Now - since)
                : " · starting…");
        }
        else StreamPill = "";

        string live = _s.Stream.IsLive && _s.Stream.Engine.LiveSince is { } started
            ? "● LIVE"
              + (_s.Stream.TalkieRoom is { } liveRoom ? " in " + liveRoom : _s.Stream.IsPrivateLive ? " (private)" : "")
              + " · " + Elapsed(DateTimeOffset.Now - started)
              + (_s.Stream.CoStreamingWith is { } partner ? " · co-streaming with " + partner : "")
            : _s.Stream.IsLive ? "● LIVE · connecting…" : "";
        var voice = _s.Talkie.Voice;
        string call = voice is not null
            ? SynoNia.Core.Talkie.TalkieMessages.Banner(voice) + (voice.Deaf ? " · deafened" : voice.Muted ? " · muted" : "")
            : "";
        // The separator appears only when both parts are present.
        BannerText = live.Length > 0 && call.Length > 0 ? live + "   /   " + call : live + call;
    }

    partial void OnCurrentPageChanged(object? value) => RefreshTalkieColumn();

    partial void OnIsTalkieChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowTalkieView));
        RefreshTalkieColumn();
        // Entering the Talkie page clears its badge.
        if (value) TalkieCount = 0;
    }

    partial void OnIsDiscordChanged(bool value) => RefreshTalkieColumn();

    partial void OnGoLiveOverlayChanged(StreamViewModel? value) => RefreshTalkieColumn();

    partial void OnTalkieColumnOpenChanged(bool value) => RefreshTalkieColumn();

    partial void OnChatColumnOpenChanged(bool value) => RefreshTalkieColumn();

    partial void OnSideColumnsSwappedChanged(bool value) => RefreshTalkieColumn();

    partial void OnChatColumnWidthChanged(double value) => RefreshTalkieColumn();

    partial void OnWindowOnScreenChanged(bool value)
    {
        RefreshStage();
        if (value)
        {
            _sensorTimer?.Start();
            // Samples at once instead of leaving the line stale for the first 2 s.
            _ = RefreshSensorLineAsync();
            return;
        }
        _sensorTimer?.Stop();
    }

    partial void OnOverlayPanelChanged(object? value) => RefreshTalkieColumn();

    [ObservableProperty] private bool hasUpdate;
    [ObservableProperty] private string updateButtonText = "";

    [ObservableProperty] private string streamPill = "";
    [ObservableProperty] private bool isStreaming;
    [ObservableProperty] private bool checkupDot;
    /// <summary>
    /// Starts on the urgent brush; the Checkup handler sets the real one.
    /// </summary>
    [ObservableProperty] private System.Windows.Media.Brush checkupDotBrush = ArtLoader.Brush("MelvitraDanger");
    [ObservableProperty] private string sensorLine = "";
}
