using System.Linq;
using System.Numerics;
using System.Text.Json.Serialization;

namespace SynoNia.Core.Streaming;

/// <summary><b>Which logical CPUs the encoder is allowed to run on.</b>
///
/// A mask of up to 64 logical CPUs, one bit each.</summary>
public static class CoreMask
{
    public static ulong FromIndices(IEnumerable<int> cpus)
    {
        ulong mask = 0;
        // Indices outside 0 to 63 are dropped silently, since a shift of 64 or more would not set
        // the intended bit.
        foreach (var c in cpus) if (c is >= 0 and < 64) mask |= 1UL << c;
        return mask;
    }

    public static IReadOnlyList<int> ToIndices(ulong mask)
    {
        var list = new List<int>();
        for (var i = 0; i < 64; i++) if ((mask & (1UL << i)) != 0) list.Add(i);
        return list;
    }

    public static int Count(ulong mask) => BitOperations.PopCount(mask);

    /// <summary>The default encode placement.
    ///
    /// It never deliberately places encode work on the V-Cache CCD when the
    /// topology has another option: the 3D cache is reserved for the cores
    /// that benefit from it.
    ///
    /// Preferred order: every CCD except the V-Cache one → the high-indexed
    /// half of the logical CPUs → everything (a single-CCD chip has no other
    /// answer).</summary>
    public static ulong DefaultForEncoding(Topology.Topology topo)
    {
        if (topo.VCacheCcd is not null)
        {
            ulong mask = 0;
            foreach (var ccd in topo.Ccds)
                if (ccd.Index != topo.VCacheCcd.Index) mask |= ccd.Mask;
            // An empty mask here means the V-Cache CCD was the only one, so it falls through to
            // the half split.
            if (mask != 0) return mask;
        }
        // Clamped to 1..64 so the loop never shifts past bit 63 and a zero count still yields a
        // bit.
        var high = Math.Clamp(topo.LogicalCpuCount, 1, 64);
        ulong half = 0;
        // With 16 logical CPUs this sets bits 8 to 15; with a single CPU, high/2 is 0 and bit 0 is
        // set.
        for (var i = high / 2; i < high; i++) half |= 1UL << i;
        // Masking with the full set keeps a bit for a CPU the machine does not have out of the
        // result.
        return (half != 0 ? half : topo.AllCpusMask) & topo.AllCpusMask;
    }
}

/// <summary>What goes out: one resolution/framerate/bitrate picture.
/// <see cref="StreamSettings"/> layers a destination's picture over a snapshot
/// of what the user actually chose. Mutable; <see cref="Copy"/> hands out a
/// private copy wherever a value has to outlive a later edit.</summary>
public sealed class StreamOutput
{
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int Fps { get; set; } = 60;
    public int VideoKbps { get; set; } = 6000;

    /// <summary>Carried with the numbers, so a destination's picture carries
    /// everything <see cref="StreamSettings"/> needs.</summary>
    public RateControl RateControl { get; set; }

    /// <summary>
    /// A shallow copy is enough because every field is a value type.
    /// </summary>
    public StreamOutput Copy() => (StreamOutput)MemberwiseClone();

    /// <summary>The same picture, clipped to what can go out: legal frame
    /// and rates the wire takes.</summary>
    public StreamOutput Normalized()
    {
        var (w, h) = StreamSizes.Clean(Width, Height);
        return new StreamOutput { Width = w, Height = h, Fps = StreamRates.CleanFps(Fps), VideoKbps = StreamRates.Clean(VideoKbps), RateControl = RateControl };
    }

    public string Summary => $"{Width}×{Height} · {Fps} fps · {VideoKbps} kb/s {(RateControl == RateControl.Vbr ? "VBR" : "CBR")}";
}

/// <summary>One frame size the stream can go out at, with an optional
/// name.</summary>
public sealed record StreamSize(int Width, int Height, string Name = "")
{
    public string Aspect => StreamSizes.AspectOf(Width, Height);

    public string Label => $"{Width} × {Height} · {Aspect}" + (Name.Length > 0 ? " · " + Name : "");

    public bool Is(int w, int h) => Width == w && Height == h;

    public override string ToString() => Label;
}

/// <summary>The sizes this app knows and the arithmetic around them. Static
/// and pure: the readout, the encoder args and the region calculation all
/// call the same functions, so what is shown is what is encoded.</summary>
public static class StreamSizes
{
    /// <summary>Floor and ceiling the encoder is asked for.</summary>
    public const int MinWidth = 640, MinHeight = 360, MaxWidth = 5120, MaxHeight = 2160;

    /// <summary>H.264 goes no further than 4096 wide: a picture that wide goes
    /// out <see cref="H264Width"/> wide, the same shape.</summary>
    public const int H264MaxWidth = 4096, H264Width = 3840;

    /// <summary>Everything someone picks from: the 16:9 rungs most platforms
    /// ask for, and the ultrawide and super-ultrawide frames a capture can
    /// be.</summary>
    public static readonly IReadOnlyList<StreamSize> Presets =
    [
        new(1280, 720, "720p"), new(1600, 900, "900p"), new(1920, 1080, "1080p"), new(2560, 1440, "1440p"), new(3840, 2160, "4K"),
        new(2560, 1080, "ultrawide 1080"), new(3440, 1440, "ultrawide 34\""), new(3840, 1080, "super ultrawide"), new(5120, 1440, "super ultrawide 49\""),
    ];

    public static StreamSize? Preset(int w, int h) => Presets.FirstOrDefault(p => p.Is(w, h));

    /// <summary>
    /// Rounds first, then clears bit 0, so 1079.6 becomes 1080 and 1081 becomes 1080.
    /// </summary>
    private static int Even(double v) => (int)Math.Round(v) & ~1;

    /// <summary>What the UI's fields pass through: even, and inside the bounds
    /// above.</summary>
    public static (int W, int H) Clean(int width, int height) =>
        (Math.Clamp(width, MinWidth, MaxWidth) & ~1, Math.Clamp(height, MinHeight, MaxHeight) & ~1);

    /// <summary>The readable name of a shape when there is one: 16:9, 16:10,
    /// 4:3, 21:9, 32:9 and 9:16, each within a small tolerance. Anything else
    /// is the plain ratio in lowest terms. Empty for a size that is not
    /// real.</summary>
    public static string AspectOf(int w, int h)
    {
        if (w <= 0 || h <= 0) return "";
        var r = (double)w / h;
        if (Math.Abs(r - 16.0 / 9) < 0.02) return "16:9";
        if (Math.Abs(r - 16.0 / 10) < 0.02) return "16:10";
        if (Math.Abs(r - 4.0 / 3) < 0.02) return "4:3";
        // 21:9 is a marketing name, so a range is used instead of a tolerance: 2560x1080 (2.37)
        // and 3440x1440 (2.39) both fall inside it.
        if (r > 2.300 && r < 2.450) return "21:9";
        if (Math.Abs(r - 32.0 / 9) < 0.03) return "32:9";
        if (Math.Abs(r - 9.0 / 16) < 0.01) return "9:16";
        var g = Gcd(w, h);
        return $"{w / g}:{h / g}";
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0) (a, b) = (b, a % b);
        // Max keeps the divisor at 1 or more even though the zero sizes are already turned away
        // above.
        return Math.Max(1, a);
    }

    /// <summary>Plane bounds for a picture: <paramref name="pictureWidth"/>×
    /// <paramref name="pictureHeight"/> centred inside a
    /// <paramref name="frameWidth"/>×<paramref name="frameHeight"/> frame.
    /// Returns the top-left offsets and the painted size. Offsets are even, and
    /// so is the size, so the NV12 planes lose no chroma rows. A picture with
    /// no size fills the whole frame.</summary>
    public static (int X, int Y, int Width, int Height) Letterbox(int pictureWidth, int pictureHeight, int frameWidth, int frameHeight)
    {
        if (pictureWidth <= 0 || pictureHeight <= 0) return (0, 0, frameWidth, frameHeight);
        // The smaller scale keeps the whole picture inside the frame; 3440x1440 in 1920x1080
        // scales by 0.558 to 1920x804.
        var s = Math.Min((double)frameWidth / pictureWidth, (double)frameHeight / pictureHeight);
        var w = Math.Min(frameWidth, Even(pictureWidth * s));
        var h = Math.Min(frameHeight, Even(pictureHeight * s));
        // Offsets are halved and then made even: (1080 - 804) / 2 = 138, which is already even, so
        // the picture starts at y 138.
        return ((frameWidth - w) / 2 & ~1, (frameHeight - h) / 2 & ~1, w, h);
    }

    /// <summary>The size an asked-for frame actually produces on a canvas.
    ///
    /// The picture is never made bigger than the canvas, and H.264 caps it at
    /// <see cref="H264MaxWidth"/>. A missing size asks for the canvas itself.
    /// (0, 0) when the canvas is unusable.</summary>
    public static (int W, int H) Frame(int canvasWidth, int canvasHeight, int wantWidth, int wantHeight, bool h264)
    {
        if (canvasWidth <= 0 || canvasHeight <= 0) return (0, 0);
        if (wantWidth <= 0 || wantHeight <= 0)
        {
            (wantWidth, wantHeight) = (canvasWidth, canvasHeight);
        }
        double w = wantWidth, h = wantHeight;
        // A shrink above 1 means the request is larger than the canvas in at least one direction,
        // and both sides are divided by it to keep the shape.
        var shrink = Math.Min(w / canvasWidth, h / canvasHeight);
        if (shrink > 1) { w /= shrink; h /= shrink; }
        if (h264 && w > H264MaxWidth)
        {
            // A 5120x1440 request becomes 3840x1080: height is scaled by the same factor width
            // was.
            h *= (double)H264Width / w;
            w = H264Width;
        }
        // Checked after the width cap, so a tall picture that the first step left alone is capped
        // at 4096 high.
        if (h264 && h > H264MaxWidth)
        {
            w *= (double)H264MaxWidth / h;
            h = H264MaxWidth;
        }
        // Clean can still raise a tiny result to the 640x360 floor, so the shape may change for
        // very small canvases.
        return Clean(Even(w), Even(h));
    }

    /// <summary>A source fitted into a box without ever being enlarged; an
    /// empty box means the source's own size. With H.264 the result also stays
    /// within <see cref="H264Width"/> wide and <see cref="H264MaxWidth"/>
    /// high.</summary>
    public static (int W, int H) Fit(int sourceWidth, int sourceHeight, int boxWidth, int boxHeight, bool h264)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0) return (0, 0);
        if (boxWidth <= 0 || boxHeight <= 0)
        {
            (boxWidth, boxHeight) = (sourceWidth, sourceHeight);
        }
        var k = Math.Min(1.0, Math.Min((double)boxWidth / sourceWidth, (double)boxHeight / sourceHeight));
        // The H.264 limit only ever lowers k, so a source within 3840x4096 keeps its own size.
        if (h264) k = Math.Min(k, Math.Min((double)H264Width / sourceWidth, (double)H264MaxWidth / sourceHeight));
        // At k of 1 or more only oddness is trimmed; otherwise each side is at least 2 so the
        // encoder never sees a zero plane.
        return k >= 1 ? (sourceWidth & ~1, sourceHeight & ~1) : (Math.Max(2, Even(sourceWidth * k)), Math.Max(2, Even(sourceHeight * k)));
    }
}

/// <summary>Bitrate rails and the few choices offered. Values are kb/s. Lives
/// with the sizes, not in the UI, because the encoder and a preset have to
/// agree on them too.</summary>
public static class StreamRates
{
    public const int MinKbps = 500, MaxKbps = 50000, Fallback = 6000;
    /// <summary>VBR lets quiet scenes fall under the average; the peak is this
    /// much above it.</summary>
    public const double VbrPeak = 1.5;

    /// <summary>What the UI offers, in one place rather than per page.</summary>
    public static readonly IReadOnlyList<int> Choices = [2500, 4500, 6000, 8000, 10000, 12000, 20000];

    /// <summary>The frame rates offered.</summary>
    public static readonly IReadOnlyList<int> FrameRates = [30, 60];

    /// <summary>30 or 60: 60 once the request is 45 or more.</summary>
    public static int CleanFps(int fps) => fps >= 45 ? 60 : 30;

    /// <summary>What gets clamped to: 500 to 50000 kb/s, 6000 standing in for
    /// empty or unusable input. A setting that cannot be turned into a rate
    /// still gets a rate.</summary>
    public static int Clean(int kbps) => kbps > 0 ? Math.Clamp(kbps, MinKbps, MaxKbps) : Fallback;

    /// <summary>The VBR ceiling, as whole kb/s for the encoder.</summary>
    public static int Peak(int kbps) => (int)Math.Round(Clean(kbps) * VbrPeak);
}

/// <summary>What one destination goes out at when nothing has been chosen for
/// it: its own resolution and bitrate, never one borrowed from another
/// platform. Twitch is 1080p60 6000, YouTube 1440p60 12000.</summary>
public static class StreamDefaults
{
    /// <summary>The default picture for a destination.</summary>
    public static StreamOutput For(Destination d) => d switch
    {
        Destination.Twitch => new StreamOutput { Width = 1920, Height = 1080, Fps = 60, VideoKbps = 6000 },
        Destination.YouTube => new StreamOutput { Width = 2560, Height = 1440, Fps = 60, VideoKbps = 12000 },
        // 1080p60 6000 is Twitch's fit, a sane middle for whatever was typed.
        Destination.Custom => new StreamOutput { Width = 1920, Height = 1080, Fps = 60, VideoKbps = 6000 },
        _ => new StreamOutput { Width = 2560, Height = 1440, Fps = 60, VideoKbps = 8000 },
    };

    /// <summary>The migration: an existing user who only ever had a resolution
    /// preset and one bitrate entry keeps exactly what they built. The math
    /// assumes 16:9, as every one of the old presets is.</summary>
    public static StreamOutput FromOldQuality(string qualityId, int oldKbps)
    {
        // The width is derived from the height at 16:9: a height of 1080 gives 1920.
        var o = StreamQuality.ById(qualityId);
        var h = o.Height & ~1;
        return new StreamOutput
        {
            Width = (int)Math.Round(h * 16.0 / 9) & ~1,
            Height = h,
            Fps = o.Fps,
            VideoKbps = oldKbps > 0 ? Math.Clamp(oldKbps, 1000, 20000) : o.VideoKbps,
        };
    }
}

/// <summary>Keeps the persisted per-destination table free of holes: Twitch
/// and YouTube start from the old single quality setting, every other
/// destination from its defaults.</summary>
public static class StreamOutputs
{
    /// <summary>One destination's picture, taken from the table. A destination
    /// with nothing in the table gets its starting picture, which is stored
    /// before it is returned.</summary>
    public static StreamOutput Get(Dictionary<Destination, StreamOutput> all, Destination d, string oldQualityId, int oldKbps)
    {
        // A null entry is treated as missing and replaced, just like an absent key.
        if (all.TryGetValue(d, out var o) && o is not null) return o;
        // The new picture is written into the table, so a second call returns the same object.
        return all[d] = d is Destination.Twitch or Destination.YouTube
            ? StreamDefaults.FromOldQuality(oldQualityId, oldKbps)
            : StreamDefaults.For(d);
    }

    /// <summary>Gives every missing destination its defaults and normalises the
    /// rest; false when the table already met all of that, which is how an old
    /// settings file is told to rewrite.</summary>
    public static bool Fill(Dictionary<Destination, StreamOutput> all, string oldQualityId, int oldKbps)
    {
        var changed = false;
        foreach (Destination d in Enum.GetValues<Destination>())
        {
            // Read before Get runs, because Get stores an entry and would make every destination
            // look present.
            var have = all.TryGetValue(d, out var o) && o is not null;
            var entry = Get(all, d, oldQualityId, oldKbps);
            var n = entry.Normalized();
            // Rate control is left out of the comparison, so a change in it alone does not mark
            // the table as changed.
            if (!have || n.Width != entry.Width || n.Height != entry.Height ||
                n.Fps != entry.Fps || n.VideoKbps != entry.VideoKbps)
                changed = true;
            // Every entry is replaced by its normalised copy, even when nothing changed.
            all[d] = n;
        }
        return changed;
    }
}

/// <summary>Platform rules and the advice printed next to the numbers, so a
/// value that a platform may not take is flagged where it is chosen.</summary>
public static class PlatformRules
{
    /// <summary>The codec behind a destination: only YouTube with a hardware
    /// encoder goes out as AV1 or HEVC; everything else is H.264.</summary>
    public static StreamCodec Codec(Destination d, StreamEncoder encoder, bool av1, bool hevc) =>
        d == Destination.YouTube && encoder != StreamEncoder.X264 ? av1 ? StreamCodec.Av1 : hevc ? StreamCodec.Hevc : StreamCodec.H264 : StreamCodec.H264;

    public static string CodecName(StreamCodec c) => c switch { StreamCodec.Hevc => "HEVC", StreamCodec.Av1 => "AV1", _ => "H.264" };

    /// <summary>The advice lines for a picture, in order: bitrate first, size
    /// second. <paramref name="canvasWidth"/>, when known, also adds lines for
    /// a picture whose shape differs from the canvas or that goes out at
    /// another size than asked.</summary>
    public static string Advice(Destination d, StreamOutput o, bool h264, int canvasWidth = 0, int canvasHeight = 0)
    {
        var lines = new List<string>();
        if (d == Destination.Twitch)
        {
            // The checks are ordered so that only one bitrate line is printed, the stronger one
            // first.
            if (o.VideoKbps > 8500) lines.Add("Twitch takes at most about 8500 kb/s; above that it may refuse the stream.");
            else if (o.VideoKbps > 6000) lines.Add("Twitch advises up to 6000 kb/s: viewers without quality options may buffer above it.");
            // Both sides must exceed 1080p, so 2560x1080 does not trigger this line.
            if (o.Width > 1920 && o.Height > 1080) lines.Add("Twitch plays up to 1080p for most channels; bigger works, but not every viewer gets it.");
            if (o.RateControl == RateControl.Vbr) lines.Add("Twitch asks for constant bitrate (CBR).");
        }
        if (d == Destination.YouTube && o.Fps == 60 && o.VideoKbps < 4500 && o.Height >= 1080)
            lines.Add("YouTube advises at least 4500 kb/s for 1080p at 60 fps.");
        if (canvasWidth > 0 && canvasHeight > 0)
        {
            var (framedWidth, framedHeight) = StreamSizes.Frame(canvasWidth, canvasHeight, o.Width, o.Height, h264);
            // Compared as ratios with a 0.02 tolerance, so 1920x1080 on a 2560x1440 canvas gives
            // no line.
            if (Math.Abs((double)o.Width / o.Height - (double)canvasWidth / canvasHeight) > 0.02)
                lines.Add($"The canvas is {StreamSizes.AspectOf(canvasWidth, canvasHeight)} and this size {StreamSizes.AspectOf(o.Width, o.Height)}: the picture gets black bars, it is never stretched.");
            if (framedWidth != o.Width || framedHeight != o.Height)
                lines.Add($"It goes out at {framedWidth}×{framedHeight}: " +
                    (h264 && Math.Max(o.Width, o.Height) > StreamSizes.H264MaxWidth && framedWidth <= StreamSizes.H264Width
                        ? $"H.264 stops at {StreamSizes.H264MaxWidth} wide."
                        : $"the picture is never made bigger than the {canvasWidth}×{canvasHeight} canvas."));
        }
        else if (h264 && o.Width > StreamSizes.H264MaxWidth)
            lines.Add($"H.264 stops at {StreamSizes.H264MaxWidth} wide: this size goes out {StreamSizes.H264Width} wide, the same shape.");
        return string.Join("\n", lines);
    }
}
