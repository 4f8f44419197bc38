using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Games;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>
/// The Games page: one tile per game or app in the list. While the page is on screen the tiles
/// follow every pinning tick.
/// </summary>
public partial class GamesViewModel : ObservableObject
{
    private readonly AppServices _s;

    /// <summary>What the tiles were built from: each game's id and art, in list order.</summary>
    private string _builtFrom = "";

    [ObservableProperty] private IReadOnlyList<GameTileViewModel> tiles = Array.Empty<GameTileViewModel>();
    [ObservableProperty] private bool isEmpty = true;

    /// <summary>Set by the main window: true only while this page shows and the window is on screen.</summary>
    public bool OnScreen { get; set; }

    /// <summary>A tile asked for its game's own page.</summary>
    public event Action<GameEntry>? OpenRequested;

    public GamesViewModel(AppServices s)
    {
        _s = s;
        // Ticks may come from another thread; nothing is queued while the app shuts down.
        s.Ticked += _ => Application.Current?.Dispatcher.BeginInvoke(new Action(OnTicked));
    }

    public void RequestOpen(GameEntry entry) => OpenRequested?.Invoke(entry);

    /// <summary>Builds the tiles afresh from the list as it is now.</summary>
    public void Refresh()
    {
        var games = _s.GamesNow();
        _builtFrom = Signature(games);
        Tiles = games.Select(g => new GameTileViewModel(_s, g, this)).ToList();
        IsEmpty = Tiles.Count == 0;
    }

    private void OnTicked()
    {
        if (!OnScreen) return;
        // A game added or removed, or new art, rebuilds the tiles; otherwise only their status
        // lines are read again.
        if (Signature(_s.GamesNow()) != _builtFrom) { Refresh(); return; }
        foreach (var t in Tiles) t.RefreshStatus();
    }

    private static string Signature(IReadOnlyList<GameEntry> games) =>
        string.Join("|", games.Select(g => g.Id + "*" + g.ArtPath));
}
