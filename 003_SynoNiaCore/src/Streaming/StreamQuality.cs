namespace SynoNia.Core.Streaming;

/// <summary>
/// A stream's picture size and frame rate together, which is how people think and speak about it:
/// "1080p at 60". Each named combination carries the video bitrate it is streamed at.
/// </summary>
public sealed record StreamQuality(string Id, string Label, int Height, int Fps, int VideoKbps)
{
    /// <summary>Best first: 1440p 60fps, 1080p 60fps, 1080p 30fps, 720p 60fps.</summary>
    public static readonly IReadOnlyList<StreamQuality> All =
    [
        new StreamQuality("1440p60", "1440p · 60 fps", 1440, 60, 8000),
        new StreamQuality("1080p60", "1080p · 60 fps", 1080, 60, 6000),
        new StreamQuality("1080p30", "1080p · 30 fps", 1080, 30, 4500),
        new StreamQuality("720p60", "720p · 60 fps", 720, 60, 3500)
    ];

    /// <summary>The first (best) quality; also used when an id is unknown.</summary>
    public static StreamQuality Default => All[0];

    /// <summary>
    /// A null, empty or unrecognised id falls back to the best quality rather than failing, so
    /// stored settings from any source still resolve.
    /// </summary>
    public static StreamQuality ById(string? id) =>
        All.FirstOrDefault(q => q.Id == id) ?? Default;

    /// <summary>
    /// The label is what lists and pickers show.
    /// </summary>
    public override string ToString() => Label;
}
