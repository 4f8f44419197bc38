using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SynoNia.Core.Games;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>
/// Add a game or app by hand: pick its .exe, check the name, add. Finished gets the new entry,
/// or null when the panel was closed without adding.
/// </summary>
public sealed partial class AddGameViewModel : ObservableObject
{
    private readonly AppServices _s;

    public AddGameViewModel(AppServices s) => _s = s;

    /// <summary>Set by whoever opened the panel.</summary>
    public Action<GameEntry?> Finished { get; set; } = _ => { };

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCommand))] private string exePath = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCommand))] private string name = "";
    [ObservableProperty] private string problem = "";

    [RelayCommand]
    private void Browse()
    {
        var pick = new OpenFileDialog
        {
            Title = "Pick the game's program",
            Filter = "Programs|*.exe",
            CheckFileExists = true,
        };
        if (pick.ShowDialog() != true) return;
        ExePath = pick.FileName;
        // The name starts as the program's own product name, else its file name.
        if (Name.Length == 0)
        {
            string? product = null;
            try { product = FileVersionInfo.GetVersionInfo(pick.FileName).ProductName; } catch { }
            Name = string.IsNullOrWhiteSpace(product) ? Path.GetFileNameWithoutExtension(pick.FileName) : product.Trim();
        }
    }

    private bool CanAdd() => ExePath.Length > 0 && Name.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private void Add()
    {
        if (!File.Exists(ExePath)) { Problem = "That program is not there."; return; }
        var process = ExeResolver.ProcessNameOf(ExePath);
        // The pinning watcher knows a game by its process name, so two entries cannot share one.
        if (_s.GamesNow().Any(g => g.ProcessName.Equals(process, StringComparison.OrdinalIgnoreCase)))
        {
            Problem = process + ".exe is already in your list.";
            return;
        }
        var entry = new GameEntry { Name = Name.Trim(), ExePath = ExePath, ProcessName = process };
        (entry.Launcher, _, entry.Category) = LauncherDetector.Detect(entry);
        Finished(entry);
    }

    [RelayCommand]
    private void Cancel() => Finished(null);
}
