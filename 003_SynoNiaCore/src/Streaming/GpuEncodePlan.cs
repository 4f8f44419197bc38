using System.Linq;
using System.Text.Json.Nodes;

namespace SynoNia.Core.Streaming;

public sealed record GpuEncodeTrack(
    int Width, int Height, int Fps, int FpsDivisor, StreamCodec Codec,
    int Kbps, int MaxKbps, int BufKbps, bool Vbr, int KeyintSec, int BFrames,
    int Preset, int Tuning, int Lookahead, int Multipass, bool Aq, bool NoScenecut, int Profile,
    string Pipe = "")
{
    /// <summary>The rate this track carries: the source rate divided down by FpsDivisor.</summary>
    public int TrackFps => Fps / System.Math.Max(1, FpsDivisor);

    public string Describe => System.FormattableString.Invariant(
        $"{Height}p{TrackFps} {(Codec == StreamCodec.Hevc ? "HEVC" : "H.264")} {Kbps} kb/s p{Preset}{(BFrames > 0 ? $" bf{BFrames}" : "")}{(Lookahead > 0 ? $" la{Lookahead}" : "")}");
}

/// <summary>
/// Rendition planning for the GPU encoders: the Enhanced Broadcast ladder when the target offers
/// one, otherwise a single track built from the stream settings.
/// </summary>
public static class GpuEncodePlan
{
    /// <summary>null unless the encoder is left on Auto and the target can be planned for.</summary>
    public static System.Collections.Generic.IReadOnlyList<GpuEncodeTrack> For(
        StreamSettings s, IngestTarget target, int width, int height, int fps)
    {
        // Only Auto is planned here; an explicit encoder choice or a non-positive rate yields null
        // so the caller keeps its own path.
        if (s.Encoder != StreamEncoder.Auto || fps <= 0) return null;
        if (target.Protocol == IngestProtocol.None) return null;
        // An Enhanced target supplies the whole ladder; the user's codec and bitrate settings are
        // not consulted on this branch.
        if (target.Enhanced is { } rungs)
        {
            var ladder = new System.Collections.Generic.List<GpuEncodeTrack>();
            foreach (var v in rungs.Video)
            {
                // One AV1 rung voids the entire ladder rather than dropping that rung, so a
                // partial ladder is never returned.
                if (v.Codec == TwitchEnhanced.Codec.Av1) return null;
                // The divisor must reproduce the rung rate from the source rate: 60 fps for a 30
                // fps rung gives 2; 60 for a 25 fps rung gives 60/2=30, off by 5, so the plan is
                // abandoned.
                var divisor = (int)System.Math.Round(fps / System.Math.Max(1d, v.Fps));
                if (divisor < 1 || System.Math.Abs(fps / (double)divisor - v.Fps) > 0.05) return null;
                var r = v.Settings;
                // Width and height are forced even (1281 becomes 1280); peak and buffer equal the
                // rung bitrate, and scene-cut detection is always disabled.
                ladder.Add(new GpuEncodeTrack(
                    v.Width & ~1, v.Height & ~1, fps, divisor,
                    v.Codec == TwitchEnhanced.Codec.Hevc ? StreamCodec.Hevc : StreamCodec.H264,
                    v.Kbps, v.Kbps, v.Kbps,
                    Str(r["rate_control"], "CBR").Equals("VBR", System.StringComparison.OrdinalIgnoreCase),
                    (int)System.Math.Max(1, System.Math.Round(Num(r["keyint_sec"], 2))),
                    System.Math.Clamp((int)Num(r["bf"], 2), 0, 4),
                    PresetNumber(Str(r["preset"], "p5")), TuningNumber(Str(r["tune"], "hq")), Bool(r["lookahead"]) ? LookaheadDepth(r) : 0,
                    MultipassNumber(Str(r["multipass"], "qres")), Bool(r["adaptive_quantization"]),
                    true, ProfileNumber(Str(r["profile"], ""))));
            }
            // An empty rung list falls back to null, not to the single-track plan.
            return ladder.Count > 0 ? ladder : null;
        }
        // Only H.264 and HEVC get a single-track plan; other codecs return null.
        if (s.Codec is not (StreamCodec.H264 or StreamCodec.Hevc)) return null;
        var k = StreamRates.Clean(s.VideoKbps);
        var vbr = s.RateControl == RateControl.Vbr;
        // Fixed GOP of 2 s, no B-frames, preset 5, high-quality tuning; the buffer is twice the
        // bitrate and only VBR raises the peak above it. Profile 2 (High) for H.264, 0 for HEVC.
        return [new GpuEncodeTrack(width & ~1, height & ~1, fps, 1, s.Codec, k, vbr ? StreamRates.Peak(k) : k, k * 2, vbr, 2, 0, 5, 1, 0, 0, false, false, s.Codec == StreamCodec.H264 ? 2 : 0)];
    }

    /// <summary>One demuxable MPEG-TS source per rendition, read from its pipe.</summary>
    public static System.Collections.Generic.IEnumerable<string> InputArgs(System.Collections.Generic.IReadOnlyList<GpuEncodeTrack> tracks) =>
        tracks.SelectMany(t => new[]
        {
            "-f", "mpegts", "-analyzeduration", "1000000", "-probesize", "5000000",
            "-thread_queue_size", "1024", "-i", t.Pipe,
        });

    /// <summary>"p1".."p7" (either case) give 1..7; anything else takes the middle preset 5.</summary>
    private static int PresetNumber(string p) =>
        p.Length == 2 && (p[0] is 'P' or 'p') && p[1] is >= '1' and <= '7' ? p[1] - '0' : 5;

    /// <summary>SDK TuningInfo: low_latency 2, ultra_low_latency 3, anything else high_quality 1.</summary>
    private static int TuningNumber(string t) => t.ToLowerInvariant() switch
    {
        "ll" => 2,
        "ull" => 3,
        _ => 1,
    };

    /// <summary>SDK MultiPass: disabled 0, fullres 2, anything else qres 1.</summary>
    private static int MultipassNumber(string m) => m.ToLowerInvariant() switch
    {
        "fullres" => 2,
        "disabled" => 0,
        _ => 1,
    };

    /// <summary>enc->profile: 1 Main, 2 High. Everything else is the Baseline 0 wire.</summary>
    private static int ProfileNumber(string p) => p.ToLowerInvariant() switch
    {
        "main" => 1,
        "high" => 2,
        _ => 0,
    };

    /// <summary>Reads lookaheadDepth=N from the space-separated opts, clamped to 1..32;
    /// unset or unparsable gives 8.</summary>
    private static int LookaheadDepth(JsonObject set)
    {
        // The first matching token wins; a later duplicate is ignored, and an unparsable value
        // keeps scanning instead of stopping.
        foreach (var o in Str(set["opts"], "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            if (o.StartsWith("lookaheadDepth=", System.StringComparison.OrdinalIgnoreCase) && int.TryParse(o[15..], out var d))
                return System.Math.Clamp(d, 1, 32);
        return 8;
    }

    /// <summary>
    /// Accepts a JSON string or, when the cast throws on a number or bool, its text form; null
    /// gives the fallback.
    /// </summary>
    private static string Str(JsonNode n, string fallback)
    {
        try { return (string)n ?? fallback; }
        catch { return n?.ToString() ?? fallback; }
    }

    /// <summary>
    /// Numbers written as strings are parsed with invariant culture, so "2.5" reads the same on any
    /// locale.
    /// </summary>
    private static double Num(JsonNode n, double fallback)
    {
        if (n is null) return fallback;
        try { return (double)n; }
        catch { return double.TryParse(n.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : fallback; }
    }

    /// <summary>
    /// A missing node is false; a string "true" in any case counts as true.
    /// </summary>
    private static bool Bool(JsonNode n)
    {
        try { return n is not null && (bool)n; }
        catch { return string.Equals(n?.ToString(), "true", System.StringComparison.OrdinalIgnoreCase); }
    }
}
