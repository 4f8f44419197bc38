using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Studio;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>
/// One camera control: name, sliding bar, value, a per-camera Auto switch.
/// Every change is saved and pushed to the camera.
/// </summary>
public partial class CameraControlRow : ObservableObject
{
    private readonly Action<string, string> _set;

    public CameraControlInfo Info { get; }
    public string Name => Info.Name;
    public double Min => Info.Min;
    public double Max => Info.Max;
    public double Step => Info.Step;
    public bool CanAuto => Info.CanAuto;

    [ObservableProperty] public partial double Value { get; set; }
    [ObservableProperty] public partial bool Auto { get; set; }

    public bool Manual => !Auto;

    /// <summary>Set while the row is being filled from the camera or from a preset, so a fill does not write back.</summary>
    private bool _filling = true;

    public CameraControlRow(CameraControlInfo info, string? saved, Action<string, string> set)
    {
        Info = info;
        _set = set;
        // With no saved value, the camera's own Auto state is used.
        Auto = saved == "auto" || (saved is null && info.Auto);
        // "auto" or a non-integer such as "12.5" fails the parse and keeps the camera's current
        // value.
        Value = int.TryParse(saved, out var v) ? v : info.Value;
        _filling = false;
    }

    public void Reset()
    {
        // The guard stops Value and Auto from each sending a write. One "default" is sent instead.
        _filling = true;
        Value = Info.Default;
        Auto = Info.CanAuto;
        _filling = false;
        _set(Info.Id, "default");
    }

    partial void OnValueChanged(double value)
    {
        // Moves made while Auto is on are not sent. The value is rounded, so 12.6 is sent as "13".
        if (!_filling && !Auto) _set(Info.Id, ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture));
    }

    partial void OnAutoChanged(bool value)
    {
        OnPropertyChanged(nameof(Manual));
        // Turning Auto off sends the current rounded value, so the camera gets the value the
        // slider shows.
        if (!_filling) _set(Info.Id, value ? "auto" : ((int)Math.Round(Value)).ToString(CultureInfo.InvariantCulture));
    }
}
