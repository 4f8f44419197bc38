using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Games;
using SynoNia.Core.Games.Scanning;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>
/// Scan for installed games: the scan adds what it is sure of, and this panel lists the games
/// whose program has to be picked by hand. Finished is called when the panel is done.
/// </summary>
public sealed partial class ScanViewModel : ObservableObject
{
    private readonly AppServices _s;

    public ScanViewModel(AppServices s)
    {
        _s = s;
        _ = Scan();
    }

    /// <summary>Set by whoever opened the panel.</summary>
    public Action Finished { get; set; } = () => { };

    [ObservableProperty] private bool busy;
    [ObservableProperty] private string summary = "";
    [ObservableProperty] private IReadOnlyList<ScanChoiceRow> choices = Array.Empty<ScanChoiceRow>();

    [RelayCommand]
    private async Task Scan()
    {
        Busy = true;
        Summary = "Looking for installed games…";
        try
        {
            var r = await _s.ScanAsync();
            // For example "3 new games added · 12 already in your list · 2 need their program picked".
            var parts = new List<string> { $"{r.New.Count} new game{(r.New.Count == 1 ? "" : "s")} added", $"{r.AlreadyAdded.Count} already in your list" };
            if (r.NeedsChoice.Count > 0) parts.Add($"{r.NeedsChoice.Count} need their program picked");
            parts.AddRange(r.SourceErrors.Select(e => "could not read " + e));
            Summary = string.Join(" · ", parts);
        }
        catch (Exception ex) { Summary = "The scan failed: " + ex.Message; }
        finally { Busy = false; }
        ShowChoices();
    }

    private void ShowChoices() =>
        Choices = _s.PendingChoices.Select(g => new ScanChoiceRow(g, Pick)).ToList();

    /// <summary>Adds a game with the program picked for it, and takes it off the list to pick.</summary>
    private void Pick(DiscoveredGame game, ExeCandidate exe)
    {
        var entry = new GameEntry
        {
            Name = game.Name,
            ExePath = exe.Path,
            ProcessName = ExeResolver.ProcessNameOf(exe.Path),
            SteamAppId = game.SteamAppId,
        };
        (entry.Launcher, _, entry.Category) = LauncherDetector.Detect(entry);
        _s.AddGame(entry);
        _s.PendingChoices.Remove(game);
        ShowChoices();
    }

    [RelayCommand]
    private void Done() => Finished();
}

/// <summary>One scanned game whose program is not clear, with the programs it could be.</summary>
public sealed partial class ScanChoiceRow : ObservableObject
{
    private readonly Action<DiscoveredGame, ExeCandidate> _pick;

    public ScanChoiceRow(DiscoveredGame game, Action<DiscoveredGame, ExeCandidate> pick)
    {
        Game = game;
        _pick = pick;
        // The best-ranked program is offered first.
        selected = game.Candidates.FirstOrDefault();
    }

    public DiscoveredGame Game { get; }
    public string Name => Game.Name;
    public string Where => Game.Source + " · " + Game.InstallDir;
    public IReadOnlyList<ExeCandidate> Candidates => Game.Candidates;

    [ObservableProperty] private ExeCandidate? selected;

    [RelayCommand]
    private void Add()
    {
        if (Selected is { } exe) _pick(Game, exe);
    }
}
