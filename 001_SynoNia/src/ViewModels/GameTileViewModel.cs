/*
 * View model for one square tile on the Games page. It turns a game entry into the tile's display
 * text, glyph, colour and art sizing. Its commands launch the game, pick or fetch a picture,
 * remove the entry, or ask the owning Games view model to open it. A status line is built from the
 * running process, the CPU topology and the pinning engine, all reached through the shared
 * services object. The Enabled switch writes back through those services and rebuilds that status.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SynoNia.Core.Games;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>One square game or app tile on the Games page.</summary>
public partial class GameTileViewModel : ObservableObject
{
    private readonly AppServices _s;
    private readonly GamesViewModel _owner;

    public bool CanPin => _s.Topology.CanPin;
    public string PinLabel => _s.Topology.PreferredDieIsVCache ? "V-Cache die" : "One die only";

    public GameEntry Entry { get; }
    public string Name => Entry.Name;
    public string Launcher => string.IsNullOrWhiteSpace(Entry.Launcher) ? "Standalone" : Entry.Launcher;
    /// <summary>Hours played and, when known, how long ago it was last played.</summary>
    public string Playtime => Entry.TotalMinutes <= 0 ? ""
        : SteamPlaytime.Hours(Entry.TotalMinutes) + (Entry.LastPlayedAt is { } last ? " · " + Ago(last) : "");

    /// <summary>How long ago a moment was, in words.</summary>
    public static string Ago(DateTimeOffset when)
    {
        // Both sides are cut to local calendar dates, so the result is a whole number of days.
        // Examples: 3 days gives "3 days ago", 10 gives "1 week ago" and 20 gives "2 weeks ago". A
        // future date gives a negative count, which reads as "today".
        var days = (DateTimeOffset.Now.Date - when.LocalDateTime.Date).TotalDays;
        if (days <= 0) return "today";
        if (days < 2) return "yesterday";
        if (days < 7) return ((int)days) + " days ago";
        if (days < 30) return ((int)(days / 7)) + (days < 14 ? " week ago" : " weeks ago");
        // From 30 to 364 days ago only the month name is shown, formatted in the current culture.
        // Older dates also show the year.
        if (days < 365) return when.LocalDateTime.ToString("MMMM");
        return when.LocalDateTime.ToString("MMMM yyyy");
    }
    /// <summary>
    /// An empty category counts as "Game". The label, icon and colour checks test for "Application"
    /// before any launcher, so an app keeps its own look whatever launcher it has.
    /// </summary>
    public string Category => string.IsNullOrWhiteSpace(Entry.Category) ? "Game" : Entry.Category;

    /// <summary>The line under a tile's name: where it runs from, in words.</summary>
    public string LauncherLabel =>
        Category == "Application" ? "App" :
        Launcher.Equals("Steam", StringComparison.OrdinalIgnoreCase) ? "Steam" :
        Launcher.Equals("Epic Games", StringComparison.OrdinalIgnoreCase) ? "Epic" :
        Launcher.Equals("Xbox", StringComparison.OrdinalIgnoreCase) ? "Xbox" :
        LauncherDetector.GetDriveLabel(Entry.ExePath);

    /// <summary>The launcher's own glyph, so a tile is recognizable at a glance.</summary>
    public string LauncherIcon =>
        Category == "Application" ? "📦" :
        Launcher.Equals("Steam", StringComparison.OrdinalIgnoreCase) ? "♨" :
        Launcher.Equals("Epic Games", StringComparison.OrdinalIgnoreCase) ? "▲" :
        Launcher.Equals("Xbox", StringComparison.OrdinalIgnoreCase) ? "🎮" :
        "💾";

    /// <summary>
    /// The checks run in the same order as LauncherLabel and LauncherIcon, so a tile's text, glyph
    /// and colour always agree.
    /// </summary>
    public Brush LauncherForeground =>
        Category == "Application" ? Brushes.MediumPurple :
        Launcher.Equals("Steam", StringComparison.OrdinalIgnoreCase) ? Brushes.SkyBlue :
        Launcher.Equals("Epic Games", StringComparison.OrdinalIgnoreCase) ? Brushes.Goldenrod :
        Launcher.Equals("Xbox", StringComparison.OrdinalIgnoreCase) ? Brushes.LightGreen :
        Brushes.SlateGray;

    /// <summary>A fetched or own-picked image FILLS the whole tile.</summary>
    public Stretch ArtStretch => HasArt ? Stretch.UniformToFill : Stretch.Uniform;

    /// <summary>No limit when there is a picture, so it fills the card edge to edge;
    /// the monogram is capped small at its natural 72pt.</summary>
    public double ArtMaxSize => HasArt ? double.PositiveInfinity : 72;

    /// <summary>
    /// The file's existence is checked on every read. If a saved art file has been deleted, the
    /// tile falls back to the small, uniformly stretched monogram layout.
    /// </summary>
    private bool HasArt => Entry.ArtPath is not null && File.Exists(Entry.ArtPath);
    public bool HasArtPicture => HasArt;

    [ObservableProperty] public partial ImageSource? Art { get; set; }
    /// <summary>
    /// The constructor sets the backing field directly, so OnEnabledChanged does not run while the
    /// tile is built and nothing is written back.
    /// </summary>
    [ObservableProperty] private bool enabled;
    [ObservableProperty] public partial string Status { get; set; } = "";
    [ObservableProperty] public partial Brush StatusBrush { get; set; } = Brushes.Gray;

    public GameTileViewModel(AppServices s, GameEntry entry, GamesViewModel owner)
    {
        _s = s;
        Entry = entry;
        _owner = owner;
        enabled = entry.Enabled;
        // Art is loaded once, here. Later changes to the entry's picture are not reloaded by this
        // class.
        Art = ArtLoader.Load(entry);
        RefreshStatus();
    }

    [RelayCommand]
    private void Start()
    {
        // Launch may leave the message null, so a generic fallback text is shown.
        if (!GameLauncher.Launch(Entry, out var message)) AppDialog.Tell("MELVITRA HQ", message ?? "Could not launch game.");
    }

    [RelayCommand]
    private void Details() => _owner.RequestOpen(Entry);

    [RelayCommand]
    private void Open() => _owner.RequestOpen(Entry);

    [RelayCommand]
    private void ChooseArt()
    {
        var pick = new OpenFileDialog
        {
            Title = "Pick a picture for " + Name,
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files|*.*",
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool. Both cancel and a closed dialog give a value that is
        // not true.
        if (pick.ShowDialog() != true) return;
        try
        {
            // Any exception from storing the picked picture is caught and shown to the user with
            // its message.
            _s.SetOwnArt(Entry, pick.FileName);
        }
        catch (Exception ex)
        {
            AppDialog.Tell("MELVITRA HQ", "That picture could not be used: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task FindArt()
    {
        await _s.FetchArtAsync(Entry, true);
        // After the fetch, a still-null ArtPath is taken to mean no picture was found.
        if (Entry.ArtPath is null)
            await AppDialog.TellAsync("No picture found",
                "Nothing was found for " + Name + " on Steam or in the Epic store. " +
                "You can pick one yourself: right-click the game, Choose a picture.", "OK");
    }

    [RelayCommand]
    private async Task Remove()
    {
        if (await AppDialog.AskAsync("Remove " + Name + "?",
            "It disappears from this list. The game itself and its files are not touched.", "Remove", "Keep it"))
            _s.RemoveGame(Entry);
    }

    public void RefreshStatus()
    {
        // All processes with the entry's process name are returned, but only the first one is
        // examined below.
        var found = _s.Proc.FindByName(Entry.ProcessName);
        if (!_s.Topology.CanPin)
        {
            // One-CCD chip: pinning has no discriminator here, so never claim it is "pinned to" anything.
            // Only say whether every core has V-Cache.
            var cached = _s.Topology.AllCoresHaveVCache;
            // A process that is running on a chip where every core has V-Cache shows the accent
            // colour. Any other case shows the muted colour.
            Status = found.Count == 0 ? "Not running" : cached ? "Running · every core has V-Cache" : "Running";
            StatusBrush = ArtLoader.Brush(found.Count > 0 && cached ? "MelvitraAccent" : "MelvitraMuted");
            return;
        }
        // From here on pinning is possible, so the entry's Enabled flag decides what "Not running"
        // means.
        if (found.Count == 0)
        {
            Status = Entry.Enabled ? "Not running · will pin on launch" : "Not running · OFF";
            StatusBrush = ArtLoader.Brush("MelvitraMuted");
            return;
        }
        var p = found[0];
        if (p.Error is not null || _s.Engine.IsDenied(p.Pid))
        {
            Status = "Running · CAN'T PIN: " + (p.Error ?? "access denied");
            StatusBrush = ArtLoader.Brush("MelvitraDanger");
            return;
        }
        // The process counts as pinned only when its mask equals the V-Cache mask exactly. Any
        // other mask falls through to the warning state.
        if (_s.Topology.CanPin && p.Mask == _s.Topology.VCacheMask)
        {
            Status = "Running · pinned to " + _s.Topology.GameDieName;
            StatusBrush = ArtLoader.Brush("MelvitraAccent");
            return;
        }
        // If the entry is enabled and the engine is not paused, pinning is expected soon.
        // Otherwise the process is described as using all cores.
        Status = Entry.Enabled && !_s.Engine.Paused ? "Running · pinning…" : "Running · all cores";
        StatusBrush = ArtLoader.Brush("MelvitraWarn");
    }

    partial void OnEnabledChanged(bool value)
    {
        // The value is saved only when it differs from the entry. The status is rebuilt in either
        // case.
        if (value != Entry.Enabled) _s.SetEnabled(Entry, value);
        RefreshStatus();
    }
}
