namespace SynoNia.Core.Streaming;

/// <summary>
/// What a stream shows: one screen, one window, or the studio's canvas handed over on pipes.
/// </summary>
public sealed record CaptureSource
{
    /// <summary>The name the picker lists it under.</summary>
    public string Label { get; init; } = "";
    /// <summary>The screen's device name, which is what a saved choice keeps; empty for a window or the studio.</summary>
    public string DeviceName { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>The rate the source brings itself; 0 leaves it to the stream settings.</summary>
    public int Fps { get; init; }
    /// <summary>The screen's index for desktop duplication.</summary>
    public int OutputIndex { get; init; }
    /// <summary>The main screen, the one the desktop starts at.</summary>
    public bool Primary { get; init; }
    /// <summary>The captured window; 0 when the source is not a window.</summary>
    public long WindowHandle { get; init; }

    /// <summary>The pipe the studio writes its raw NV12 frames to; null when the source is not the studio.</summary>
    public string? StudioVideoPipe { get; init; }
    /// <summary>The studio's mixed sound.</summary>
    public AudioInput? StudioAudio { get; init; }
    /// <summary>The tracks the studio encodes itself, one pipe each; empty when it hands over raw frames.</summary>
    public IReadOnlyList<GpuEncodeTrack> StudioTracks { get; init; } = [];

    public bool IsStudio => StudioVideoPipe is not null;
    public bool IsWindow => WindowHandle != 0;
    /// <summary>The studio hands over encoded tracks, so there is nothing left to encode.</summary>
    public bool IsEncoded => IsStudio && StudioTracks.Count > 0;

    /// <summary>
    /// The studio's canvas: raw frames of this size on the video pipe, and its mix as
    /// 48 kHz stereo f32le on the audio pipe.
    /// </summary>
    public static CaptureSource FromStudio(int width, int height, string videoPipe, string audioPipe, int fps) => new()
    {
        Label = "Studio",
        Width = width,
        Height = height,
        Fps = fps,
        StudioVideoPipe = videoPipe,
        StudioAudio = new AudioInput(audioPipe, 48000, 2, "f32le"),
    };
}

/// <summary>Sound ffmpeg reads from a pipe: its path, rate, channels and sample format.</summary>
public sealed record AudioInput(string PipePath, int SampleRate, int Channels, string Format);
