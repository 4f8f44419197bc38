/*
 * Pairs a background preset's fixed key, name and description with a bindable IsSelected flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SynoNia.ViewModels;

/// <summary>One background preset + its selected state.</summary>
public partial class BackgroundChoice(string key, string name, string description) : ObservableObject
{
    public string Key { get; } = key;
    public string Name { get; } = name;
    public string Description { get; } = description;
    /// <summary>
    /// An empty key gives no preview; otherwise it is a WPF pack URI to the PNG named after the
    /// key.
    /// </summary>
    public string? Preview { get; } = key.Length == 0 ? null : $"pack://application:,,,/Assets/Backgrounds/{key}.png";
    [ObservableProperty] private bool isSelected;
}
