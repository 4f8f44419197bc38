using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Appearance;
using SynoNia.Core.Hotkeys;

namespace SynoNia.ViewModels;

/// <summary>One group on the HOTKEYS page: its heading and its rows.</summary>
public sealed class HotkeyGroupRow(string group, List<HotkeyRow> rows)
{
    public string Group { get; } = group;
    public List<HotkeyRow> Rows { get; } = rows;
}

/// <summary>One action on the HOTKEYS page and the shortcut it has (blank for none).</summary>
public sealed partial class HotkeyRow(HotkeyAction action, string key) : ObservableObject
{
    public HotkeyAction Action { get; } = action;
    public string Id => Action.Id;
    public string Label => Action.Label;
    /// <summary>The shortcut as shown; changed in place when it is recorded or cleared.</summary>
    [ObservableProperty] private string key = key;
}

/// <summary>One kind of feedback: the id sent, and the words shown.</summary>
public sealed record FeedbackKindChoice(string Id, string Title)
{
    /// <summary>The picker shows Title.</summary>
    public override string ToString() => Title;
}

/// <summary>One of MELVITRA HQ's colours in the picker, and whether it is the one in use.</summary>
public sealed partial class ThemeChoice(AppTheme theme) : ObservableObject
{
    public AppTheme Theme { get; } = theme;
    public string Id => Theme.Id;
    public string Name => Theme.Name;
    public string Accent => Theme.Accent;
    [ObservableProperty] private bool isSelected;
}
