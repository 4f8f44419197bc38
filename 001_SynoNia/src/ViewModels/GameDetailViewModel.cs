using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Games;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>One game's own page: its picture, where it runs from, its playtime and its pinning switch.</summary>
public sealed partial class GameDetailViewModel : ObservableObject
{
    private readonly AppServices _s;

    public GameDetailViewModel(AppServices s, GameEntry entry)
    {
        _s = s;
        Entry = entry;
        // The field, so opening the page does not write the setting back.
        enabled = entry.Enabled;
        Art = ArtLoader.Load(entry);
    }

    public GameEntry Entry { get; }
    public string Name => Entry.Name;
    public string ExePath => Entry.ExePath;
    public string ProcessName => Entry.ProcessName;
    public ImageSource? Art { get; }

    /// <summary>For example "12 h · from Steam"; empty when it was never played.</summary>
    public string PlaytimeText => Entry.TotalMinutes <= 0 ? "" : SteamPlaytime.Hours(Entry.TotalMinutes) + " · " + Entry.PlaytimeSource;

    /// <summary>Pin this game while it runs.</summary>
    [ObservableProperty] private bool enabled;

    [ObservableProperty] private string error = "";

    [RelayCommand]
    private void Start() => Error = GameLauncher.Launch(Entry, out var message) ? "" : message ?? "Could not launch game.";

    partial void OnEnabledChanged(bool value)
    {
        if (value != Entry.Enabled) _s.SetEnabled(Entry, value);
    }
}
