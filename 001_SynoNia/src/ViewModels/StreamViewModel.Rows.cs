using System.IO;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core;
using SynoNia.Core.Streaming;
using SynoNia.Streaming;

namespace SynoNia.ViewModels;

/// <summary>
/// Drives the Stream tab: capture source, encoder / size / bitrate knobs,
/// co-stream requests, core selection and a Live/Stop toggle.
/// </summary>
public partial class StreamViewModel
{
    /// <summary>One item in a picker list: a display label and its value.</summary>
    public sealed record Choice(string Label, int Value);

    /// <summary>A top-quality preset: label, dimensions and frame rate.</summary>
    public sealed record TopQuality(string Label, int Width, int Height, int Fps);

    /// <summary>Timer tick handler.</summary>
    private void OnTimerTick(object sender, EventArgs e) => Tick();
}

/// <summary>
/// One row in the Scenes sidebar. <see cref="Name"/> is observable so a
/// rename in place updates the row without recreating it.
/// </summary>
public partial class SceneRow : ObservableObject
{
    /// <summary>
    /// Each field generates a public property that raises PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty] private string dropHint = "";
    [ObservableProperty] private string name;
    [ObservableProperty] private bool isLive;
    [ObservableProperty] private bool isRenaming;

    public SceneRow(string id, string name)
    {
        Id = id;
        // Sets the backing field directly, so no PropertyChanged is raised while the row is still
        // being built.
        this.name = name;
    }
    /// <summary>
    /// Get-only, so the Id stays fixed while Name changes through a rename.
    /// </summary>
    public string Id { get; }
}
