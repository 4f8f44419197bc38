using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Overlay;

namespace SynoNia.ViewModels;

/// <summary>One entry of an overlay picker: the value kept, and the words shown.</summary>
public sealed class OverlayChoice<T>(T value, string label)
{
    public T Value { get; } = value;
    public string Label { get; } = label;

    /// <summary>The picker shows Label.</summary>
    public override string ToString() => Label;
}

/// <summary>One of the nine places on the screen the overlay may sit, and whether it is the one picked.</summary>
public sealed partial class OverlayAnchorChoice(OverlayAnchor anchor, string label) : ObservableObject
{
    public OverlayAnchor Anchor { get; } = anchor;
    public string Label { get; } = label;
    [ObservableProperty] private bool isSelected;
}

/// <summary>
/// One reading the overlay can show, with its switch. Flipping the switch calls back, so the
/// page can store the whole list.
/// </summary>
public sealed partial class OverlayItemToggle : ObservableObject
{
    private readonly Action _changed;

    public OverlayItemToggle(OverlayItem item, string label, bool on, Action changed)
    {
        Item = item;
        Label = label;
        // The field, not the property: the starting state is not a change.
        isOn = on;
        _changed = changed;
    }

    public OverlayItem Item { get; }
    public string Label { get; }
    [ObservableProperty] private bool isOn;

    partial void OnIsOnChanged(bool value) => _changed();
}
