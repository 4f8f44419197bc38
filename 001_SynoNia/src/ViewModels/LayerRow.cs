/*
 * Represents one layer-tree entry as a flat row, with nesting shown by Depth rather than child
 * collections. ItemId and SourceId are fixed at construction, while the name, state and UI flags
 * stay bindable.
 */
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;

namespace SynoNia.ViewModels;

/// <summary>
/// One flat row of the studio layer tree.
/// </summary>
public partial class LayerRow : ObservableObject
{
    public string ItemId { get; }
    public string SourceId { get; }

    [ObservableProperty] private string name;
    [ObservableProperty] private string icon;
    [ObservableProperty] private bool visible;
    [ObservableProperty] private bool locked;
    [ObservableProperty] private string state;
    [ObservableProperty] private bool hasProblem;
    [ObservableProperty] private bool isRenaming;
    [ObservableProperty] private bool isFolder;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Indent))] private int depth;
    /// <summary>
    /// Each depth level indents 18 units on the left, so depth 2 gives a 36-unit margin. Depth
    /// changes also raise Indent.
    /// </summary>
    public Thickness Indent => new(Depth * 18, 0, 0, 0);
    [ObservableProperty] private bool collapsed;
    [ObservableProperty] private string dropHint;

    public LayerRow(string itemId, string sourceId)
    {
        ItemId = itemId;
        SourceId = sourceId;
        name = "";
        icon = "";
        state = "";
        dropHint = "";
    }
}
