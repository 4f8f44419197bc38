/*
 * Turns a TwitchEnhanced.Config into one ffmpeg argument list. The list uploads a single captured
 * picture to the GPU and splits it into one branch per video track. Each branch is scaled or
 * re-timed on CUDA when its track differs from the input, encoded with that track's own NVENC
 * options, and published with optional audio as one FLV stream. Build puts the general flags and
 * inputs in front of Tail, and Tail appends AudioAndOutput last. Per-track options come from a
 * loose JsonObject through Str, Num and Bool, which use a default for a missing key and fall back
 * to the node's text when its type differs.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SynoNia.Core.Streaming;

public sealed class TwitchEnhancedException : Exception
{
    public TwitchEnhancedException(string message) : base(message) { }
}

/// <summary>
/// Build the Twitch native ladder ffmpeg graph with us flavor.
/// </summary>
public static class TwitchEnhancedFfmpeg
{
    // -----------------------------------------------------------------
    // arg graph
    // -----------------------------------------------------------------

    public static IReadOnlyList<string> Build(
        TwitchEnhanced.Config c,
        IReadOnlyList<string> inputArgs,
        int inputWidth, int inputHeight, int inputFps,
        IReadOnlyList<string>? audioInputArgs,
        string publishUrl, string logLevel = "warning")
    {
        // -progress pipe:1 writes key=value progress lines to stdout every second (-stats_period
        // 1), while -nostats drops the usual status line.
        var args = new List<string> { "-hide_banner", "-nostats", "-loglevel", logLevel, "-progress", "pipe:1", "-stats_period", "1" };
        args.AddRange(inputArgs);
        if (audioInputArgs is not null) args.AddRange(audioInputArgs);
        // The audio input, when given, becomes input 1, which Tail's "1:a:0" map depends on; an
        // empty pictureToMemory makes the graph start directly at hwupload_cuda.
        args.AddRange(Tail(c, inputWidth, inputHeight, inputFps, pictureToMemory: "", withAudio: audioInputArgs is not null, publishUrl));
        return args;
    }

    /// <summary>The shared half: scales, encoders and where the output goes.
    /// Build puts its inputs in front of it.</summary>
    public static IReadOnlyList<string> Tail(TwitchEnhanced.Config c, int inputWidth, int inputHeight, int inputFps,
        string pictureToMemory, bool withAudio, string publishUrl)
    {
        // Every later step is built per track, so at least one video track is required.
        if (c.Video.Count == 0) throw new ArgumentException("no video tracks");
        var args = new List<string>();
        int n = c.Video.Count;

        // One capture, split into the n pictures the streams have in common.
        var chain = new List<string>
        {
            $"[0:v]{pictureToMemory}hwupload_cuda,split={n}" +
            string.Concat(Enumerable.Range(0, n).Select(i => $"[s{i}]")),
        };
        // Example: with 3 tracks the first node is "[0:v]hwupload_cuda,split=3[s0][s1][s2]", and
        // each turn of this loop then leads one [s i] to its own [v i] label.
        for (int i = 0; i < n; i++)
        {
            var v = c.Video[i];
            var steps = new List<string>();
            if (v.Width != inputWidth || v.Height != inputHeight)
                steps.Add($"scale_cuda={v.Width}:{v.Height}:interp_algo={Interp(v)}");
            // The track rate is a double and the input rate an int, so a track at 29.97 against a
            // 30 fps input differs by 0.03 and gets an fps step.
            if (Math.Abs(v.Fps - inputFps) > 0.01)
                steps.Add("fps=" + Fps(v));
            // A branch with no step still needs a filter to link [s i] to [v i], and "null" passes
            // the picture through unchanged.
            chain.Add($"[s{i}]{(steps.Count > 0 ? string.Join(',', steps) : "null")}[v{i}]");
        }
        args.AddRange(["-filter_complex", string.Join(';', chain)]); // a graph stays in one argument

        // Output video stream i is mapped from [v i], so the ":v:i" specifiers below match the
        // order of c.Video.
        for (int i = 0; i < n; i++)
            args.AddRange(["-map", $"[v{i}]"]);
        if (withAudio) args.AddRange(["-map", "1:a:0"]);

        for (int i = 0; i < n; i++)
        {
            var v = c.Video[i];
            var p = $":v:{i}"; // the per stream word every -c/-b/-preset takes
            var set = v.Settings;
            // Example: 60 fps with keyint_sec 2 gives a GOP of 120 frames, and Math.Max keeps it
            // at least 1 for very low rates.
            var gop = Math.Max(1, (int)Math.Round(v.Fps * Num(set["keyint_sec"], 2)));
            var multipass = Str(set["multipass"], "qres");
            // Bitrate, maxrate and bufsize share one value, and any rate_control other than "VBR"
            // becomes cbr. Scene-cut key frames are turned off and the expression forces one every
            // keyint_sec seconds of timestamp. A multipass value outside the three accepted words
            // becomes qres.
            args.AddRange([
                "-c" + p, Encoder(v.Codec),
                "-preset" + p, Str(set["preset"], "p5"),
                "-tune" + p, Str(set["tune"], "hq"),
                "-rc" + p, Str(set["rate_control"], "CBR").Equals("VBR", StringComparison.OrdinalIgnoreCase) ? "vbr" : "cbr",
                "-b" + p, K(v.Kbps), "-maxrate" + p, K(v.Kbps), "-bufsize" + p, K(v.Kbps),
                "-g" + p, gop.ToString(CultureInfo.InvariantCulture),
                "-bf" + p, ((int)Num(set["bf"], 2)).ToString(CultureInfo.InvariantCulture),
                "-forced-idr" + p, "1",

                "-no-scenecut" + p, "1",
                "-force_key_frames" + p, "expr:gte(t,n_forced*" + Num(set["keyint_sec"], 2).ToString(CultureInfo.InvariantCulture) + ")",
                "-rc-lookahead" + p, (Bool(set["lookahead"]) ? LookaheadDepth(set) : 0).ToString(CultureInfo.InvariantCulture),
                "-multipass" + p, (multipass is "fullres" or "qres" or "disabled") ? multipass : "qres",
                "-r" + p, Fps(v)]);
            if (Bool(set["adaptive_quantization"]))
                args.AddRange(["-spatial-aq" + p, "1", "-temporal-aq" + p, "1"]);
            // An empty or missing profile leaves -profile off for this track.
            var profile = Str(set["profile"], "");
            if (profile.Length > 0) args.AddRange(["-profile" + p, profile]);
        }

        args.AddRange(["-fps_mode", "cfr"]);
        args.AddRange(AudioAndOutput(c, withAudio, publishUrl));
        return args;
    }

    /// <summary>
    /// Uses only the first audio track: a missing track or a Kbps of 0 or less gives 160k, and
    /// missing channels give 2. Without audio, -an keeps every output video-only.
    /// </summary>
    public static IReadOnlyList<string> AudioAndOutput(TwitchEnhanced.Config c, bool withAudio, string publishUrl)
    {
        var args = new List<string>();
        if (withAudio)
        {
            var a = c.Audio.FirstOrDefault();
            args.AddRange(["-af", "aresample=async=1000",
                "-c:a", "aac", "-b:a", K(a?.Kbps > 0 ? a.Kbps : 160),
                "-ar", "48000", "-ac", (a?.Channels ?? 2).ToString(CultureInfo.InvariantCulture)]);
        }
        else
        {
            args.Add("-an");
        }
        // One FourCC per distinct codec, in first-seen order; for example an H.264 track and two
        // HEVC tracks give "avc1,hvc1". Unknown codecs count as avc1, as Encoder maps them to
        // h264_nvenc.
        var advertise = string.Join(',', c.Video.Select(v => v.Codec switch
        {
            TwitchEnhanced.Codec.Hevc => "hvc1",
            TwitchEnhanced.Codec.Av1 => "av01",
            _ => "avc1",
        }).Distinct());
        // no_duration_filesize stops the FLV muxer from going back to rewrite duration and size,
        // which a live RTMP output cannot seek to.
        args.AddRange(["-rtmp_enhanced_codecs", advertise, "-f", "flv", "-flvflags", "no_duration_filesize", publishUrl]);
        return args;
    }

    private static string Encoder(TwitchEnhanced.Codec c) => c switch
    {
        TwitchEnhanced.Codec.Hevc => "hevc_nvenc",
        TwitchEnhanced.Codec.Av1 => "av1_nvenc",
        _ => "h264_nvenc",
    };

    /// <summary>
    /// Case-insensitive substring test with BILINEAR checked before LANCZOS; any other ScaleType
    /// gives bicubic.
    /// </summary>
    private static string Interp(TwitchEnhanced.VideoTrack v) =>
        v.ScaleType.Contains("BILINEAR", StringComparison.OrdinalIgnoreCase) ? "bilinear"
      : v.ScaleType.Contains("LANCZOS", StringComparison.OrdinalIgnoreCase) ? "lanczos"
      : "bicubic";

    /// <summary>FPS as ffmpeg reads it: a plain number while the den is 1, the fraction otherwise.</summary>
    private static string Fps(TwitchEnhanced.VideoTrack v) => v.FpsDen <= 1
        ? v.FpsNum.ToString(CultureInfo.InvariantCulture)
        : $"{v.FpsNum}/{v.FpsDen}";
    private static string K(int kbps) => kbps.ToString(CultureInfo.InvariantCulture) + "k";

    /// <summary>
    /// Scans the space-separated opts for "lookaheadDepth=N", where tok[15..] is the text after
    /// that 15-character key. For example "lookaheadDepth=64" clamps to 32, and an absent or
    /// unparsable value gives 8. It is called only when lookahead is true.
    /// </summary>
    private static int LookaheadDepth(JsonObject set)
    {
        foreach (var tok in Str(set["opts"], "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (tok.StartsWith("lookaheadDepth=", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(tok[15..], out int v))
                return Math.Clamp(v, 1, 32);
        }
        return 8;
    }

    /// <summary>
    /// The string cast throws on a number or bool node, so the catch returns its JSON text; for
    /// example the number 5 yields "5".
    /// </summary>
    private static string Str(JsonNode? n, string fallback)
    {
        try { return (string?)n ?? fallback; } catch { return n?.ToString() ?? fallback; }
    }

    /// <summary>
    /// A quoted number such as "2.5" fails the cast and is parsed with invariant culture; other
    /// text gives the fallback.
    /// </summary>
    private static double Num(JsonNode? n, double fallback)
    {
        try { return n is null ? fallback : (double)n; } catch
        { return double.TryParse(n?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback; }
    }

    /// <summary>
    /// A string "true" in any case also counts as true; a missing or unreadable node is false.
    /// </summary>
    private static bool Bool(JsonNode? n)
    { try { return n is not null && (bool)n; } catch { return string.Equals(n?.ToString(), "true", StringComparison.OrdinalIgnoreCase); } }
}
