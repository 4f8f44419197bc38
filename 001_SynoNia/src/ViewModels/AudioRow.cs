/*
 * Holds one audio input's display and mixer state as bindable properties. Label and VolumeText are
 * computed from Kind, SourceName and VolumeDb, so changes to those fields also raise notifications
 * for the computed texts.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using SynoNia.Core.Studio;

namespace SynoNia.ViewModels;

/// <summary>
/// One audio input tile.
/// </summary>
public partial class AudioRow : ObservableObject
{
    public string Id { get; }
    public AudioKind Kind { get; }
    /// <summary>
    /// Mic shows "Microphone" while SourceName is empty. Any kind not listed, including
    /// out-of-range enum values, falls through to "Talkie voice".
    /// </summary>
    public string Label => Kind switch
    {
        AudioKind.GamePc => "Game / PC",
        AudioKind.Mic => SourceName.Length > 0 ? "Camera mic · " + SourceName : "Microphone",
        AudioKind.Source => "Video · " + SourceName,
        AudioKind.Overlay => "Overlay sound",
        AudioKind.Discord => "Discord voice",
        _ => "Talkie voice",
    };
    public bool IsGamePc => Kind == AudioKind.GamePc;
    public bool IsMic => Kind == AudioKind.Mic;
    /// <summary>
    /// Also raises Label, which shows this name for Mic and Source.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Label))] private string sourceName;

    /// <summary>
    /// VolumeText has no backing field, so without this hook bindings would keep showing the old
    /// volume text.
    /// </summary>
    partial void OnVolumeDbChanged(double value) => OnPropertyChanged(nameof(VolumeText));
    /// <summary>
    /// "+0;-0" rounds to whole dB and forces a sign: 3.4 gives "+3 dB", -2.6 gives "-3 dB", and 0.3
    /// gives "+0 dB".
    /// </summary>
    public string VolumeText => VolumeDb == 0 ? "0 dB" : $"{VolumeDb:+0;-0} dB";
    [ObservableProperty] private double volumeDb;
    [ObservableProperty] private bool muted;
    [ObservableProperty] private bool gameOnly;
    [ObservableProperty] private double level;
    [ObservableProperty] private double inLevel;
    [ObservableProperty] private double reductionDb;
    [ObservableProperty] private bool hasEffects;
    [ObservableProperty] private string state;

    public AudioRow(string id, AudioKind kind)
    {
        Id = id;
        Kind = kind;
        // Empty rather than null, so Label's Length check never sees null.
        sourceName = "";
        state = "";
    }
}
