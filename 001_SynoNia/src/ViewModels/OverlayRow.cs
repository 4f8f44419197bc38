using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Overlay;
using System.Windows.Media;

namespace SynoNia.ViewModels;

/// <summary>
/// One overlay pill (or board chip). A thin wrapper around an <see cref="OverlayItem"/> so rows
/// can be bound and their text swapped between sample values and live values.
/// <see cref="Brush"/> / <see cref="ChipBrush"/> are the preview-side brushes.
/// </summary>
public sealed partial class OverlayRow : ObservableObject
{
    public OverlayRow(OverlayItem item)
    {
        Item = item;
        Label = "";
        // Short must never be null, because HasShort reads Short.Length and would throw as soon as
        // a binding asked for it.
        Short = "";
        Value = "";
        Brush = Brushes.White;
        // Stays transparent until a chip colour is assigned, so an unassigned chip paints no fill.
        ChipBrush = Brushes.Transparent;
        Chip = "";
    }

    public OverlayItem Item { get; }

    [ObservableProperty] private string label;
    /// <summary>A short caption for the row. Empty for ordinary rows.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasShort))] private string @short;
    [ObservableProperty] private string value;
    [ObservableProperty] private Brush brush;

    /// <summary>A board chip rather than a stat pill; a chip row never shows the short
    /// caption.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasShort))] private bool isChip;
    [ObservableProperty] private Brush chipBrush;
    [ObservableProperty] private string chip;

    /// <summary>
    /// Starts at zero; the constructor never sets it.
    /// </summary>
    [ObservableProperty] private double slot;

    /// <summary>True when the row has a short caption to show; board chips never have one.</summary>
    public bool HasShort => Short.Length > 0 && !IsChip;
}
