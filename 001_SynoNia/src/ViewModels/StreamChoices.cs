using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Streaming;

namespace SynoNia.ViewModels;

/// <summary>
/// One entry of the capture picker: a screen, or the game's window when there is no screen.
/// </summary>
public partial class CaptureChoice(CaptureSource? screen) : ObservableObject
{
    public CaptureSource? Screen { get; } = screen;
    public bool IsGame => Screen is null;
    /// <summary>Observable, because the game entry is renamed for the game running now.</summary>
    [ObservableProperty] private string _label = "";
    public override string ToString() => Label;
}

/// <summary>
/// One entry of the destination picker: your own channel (no channel), or a live channel to co-stream with.
/// </summary>
public sealed record DestinationChoice(LiveChannel? Channel = null)
{
    public string Label => Channel is not { } c ? "Your own channel"
        : $"Co-stream with {(c.Owner.Length > 0 ? c.Owner : c.Slug)}{(c.IsFull ? " · full" : c.IsPrivate ? " · private" : "")}";
    public override string ToString() => Label;
}

/// <summary>One size of the size pickers; the custom entry has no size and uses the typed numbers.</summary>
public sealed record SizeChoice(StreamSize? Size)
{
    public bool IsCustom => Size is null;
    public string Label => Size?.Label ?? "Custom size";
    public override string ToString() => Label;
}

/// <summary>One bitrate of the bitrate picker; the custom entry (0) uses the typed number.</summary>
public sealed record BitrateChoice(int Kbps)
{
    public bool IsCustom => Kbps == 0;
    public string Label => IsCustom ? "Custom bitrate" : $"{Kbps} kb/s";
    public override string ToString() => Label;
}

/// <summary>One encoder the machine offers.</summary>
public sealed record EncoderOption(StreamEncoder Value, string Label)
{
    public override string ToString() => Label;
}
