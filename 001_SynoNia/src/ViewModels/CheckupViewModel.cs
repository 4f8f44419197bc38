using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Checkup;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>
/// The Check-up page: what the checks found on this PC, group by group, each with its fix,
/// undo, ignore or clear. The rows are built afresh whenever the service judges again.
/// </summary>
public sealed partial class CheckupViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;

    [ObservableProperty] private IReadOnlyList<CheckGroupViewModel> groups = Array.Empty<CheckGroupViewModel>();
    [ObservableProperty] private string checkedText = "";
    [ObservableProperty] private bool busy;
    [ObservableProperty] private bool showDot;
    [ObservableProperty] private bool driverNotices;

    /// <summary>A row asked for the step-by-step clean install guide.</summary>
    public event Action? GuideRequested;

    public CheckupViewModel(AppServices s)
    {
        _s = s;
        // The fields, so reading the journal writes nothing back.
        showDot = s.Checkup.Journal.ShowDot;
        driverNotices = s.Checkup.Journal.DriverNotices;
        s.Checkup.Changed += OnChanged;
        Build();
        _ = Refresh();
    }

    internal CheckupService Checkup => _s.Checkup;

    internal void AskForGuide() => GuideRequested?.Invoke();

    /// <summary>Checks again; the page follows through the service's Changed.</summary>
    [RelayCommand]
    private async Task Refresh()
    {
        Busy = true;
        try { await _s.Checkup.RefreshAsync(); }
        finally { Busy = false; Build(); }
    }

    private void OnChanged() => Application.Current?.Dispatcher.BeginInvoke(new Action(Build));

    private void Build()
    {
        var results = _s.Checkup.Results;
        // Groups keep the order their first check has.
        Groups = results.GroupBy(r => r.Group)
            .Select(g => new CheckGroupViewModel(GroupTitle(g.Key), g.Select(r => new CheckItemViewModel(this, r)).ToList()))
            .ToList();
        CheckedText = _s.Checkup.CheckedAt is { } at ? "Checked at " + at.ToString("t") : Busy ? "Checking…" : "Not checked yet.";
    }

    private static string GroupTitle(string id) => id switch
    {
        "gbSystem" => "System",
        "gbGraphics" => "Graphics",
        "gbMemory" => "Memory",
        "gbDrivers" => "Drivers",
        _ => id,
    };

    partial void OnShowDotChanged(bool value) => _s.Checkup.SetShowDot(value);

    partial void OnDriverNoticesChanged(bool value) => _ = _s.Checkup.SetDriverNoticesAsync(value);

    public void Dispose() => _s.Checkup.Changed -= OnChanged;
}

/// <summary>One group box of the Check-up page.</summary>
public sealed class CheckGroupViewModel(string title, IReadOnlyList<CheckItemViewModel> items)
{
    public string Title { get; } = title;
    public IReadOnlyList<CheckItemViewModel> Items { get; } = items;
}

/// <summary>One check: its finding, and the buttons its result allows.</summary>
public sealed partial class CheckItemViewModel : ObservableObject
{
    private readonly CheckupViewModel _page;

    public CheckItemViewModel(CheckupViewModel page, CheckResult item)
    {
        _page = page;
        Item = item;
    }

    public CheckResult Item { get; }
    public bool HasAction => Item.Action != CheckAction.None && Item.ActionLabel.Length > 0;
    public bool HasTool => !string.IsNullOrEmpty(Item.ToolLink);

    /// <summary>The Why and the extra lines, folded away until asked for.</summary>
    [ObservableProperty] private bool showDetails;

    /// <summary>What the last button press reported (empty when it went well).</summary>
    [ObservableProperty] private string error = "";

    [RelayCommand]
    private void ToggleDetails() => ShowDetails = !ShowDetails;

    [RelayCommand]
    private async Task Run() => Error = await _page.Checkup.RunActionAsync(Item) ?? "";

    [RelayCommand]
    private async Task Undo() => Error = await _page.Checkup.UndoAsync(Item.Id) ?? "";

    [RelayCommand]
    private void Ignore() => _page.Checkup.SetIgnored(Item.Id, !Item.Ignored);

    /// <summary>Accepts the crash list as it is: earlier crashes stop counting.</summary>
    [RelayCommand]
    private void Clear() => _page.Checkup.ClearCrashes(true);

    [RelayCommand]
    private void Unclear() => _page.Checkup.ClearCrashes(false);

    [RelayCommand]
    private void OpenTool() => Error = _page.Checkup.OpenTool(Item.ToolLink) ?? "";

    [RelayCommand]
    private void Guide() => _page.AskForGuide();
}
