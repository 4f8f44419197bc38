using SynoNia.Core.Topology;

namespace SynoNia.Core.Streaming;

/// <summary>What a preset turns into: every setting the encoder launch reads.
/// <see cref="With(StreamOutput)"/> layers one destination's picture over a
/// snapshot of what the user chose, so a preset reads as resolution,
/// framerate, bitrate, encoder and codec instead of a list of flags. Value
/// equality is what tells two snapshots apart.</summary>
public sealed record StreamSettings
{
    public int Width { get; init; } = 2560;
    public int Height { get; init; } = 1440;
    public int Fps { get; init; } = 60;
    public int VideoKbps { get; init; } = 8000;
    /// <summary>CBR is what platforms ingest cleanly; VBR lets quiet scenes
    /// go under the average.</summary>
    public RateControl RateControl { get; init; } = RateControl.Cbr;
    public bool KeepAppSoundOut { get; init; } = true;
    /// <summary>The voice plan's parts when one is set; otherwise the PC's sound, with this app's
    /// own left out as <see cref="KeepAppSoundOut"/> says.</summary>
    public IReadOnlyList<SoundPart> Sound { get => _sound ?? SoundParts.ForIntent(true, !KeepAppSoundOut); init => _sound = value; }
    private readonly IReadOnlyList<SoundPart>? _sound;
    public StreamEncoder Encoder { get; init; } = StreamEncoder.X264;
    public StreamCodec Codec { get; init; } = StreamCodec.H264;
    public int OutputIndex { get; init; }
    public ulong CpuMask { get; init; }
    /// <summary>Speed/quality trade-off the software encoder is built at. GPU
    /// encoders ignore it.</summary>
    public string X264Preset { get; init; } = "veryfast";
    public bool CaptureCursor { get; init; } = true;
    public bool Audio { get; init; } = true;
    public int AudioKbps { get; init; } = 160;
    public int WhipBufferBytes { get; init; } = 4 * 1024 * 1024;
    public string LogLevel { get; init; } = "warning";

    /// <summary>This snapshot with a destination's normalised picture laid
    /// over it — the one place a preset meets the rest of the settings.</summary>
    public StreamSettings With(StreamOutput o)
    {
        // The destination's numbers are normalised before they land here, so a hand-edited or old
        // settings file can never put an odd size or an out-of-range rate into the launch.
        var n = o.Normalized();
        // Only the picture fields and rate control are replaced; encoder, codec, sound, CPU mask
        // and the rest stay as the user chose them.
        return this with { Width = n.Width, Height = n.Height, Fps = n.Fps, VideoKbps = n.VideoKbps, RateControl = n.RateControl };
    }

    /// <summary>One line naming what goes out, for the console and the log.</summary>
    public string Describe => $"{Width}x{Height} {Fps} fps {StreamRates.Clean(VideoKbps)} kb/s {RateControl.ToString().ToUpperInvariant()} {Encoder} {PlatformRules.CodecName(Codec)}";
}
