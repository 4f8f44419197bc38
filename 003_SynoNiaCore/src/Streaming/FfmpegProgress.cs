/*
 * Parses ffmpeg progress output by collecting key=value lines until a "progress" line closes the
 * block. Each block becomes one StreamStats snapshot, and then the stored keys are cleared.
 * Missing or unparseable fields read as zero.
 */
using System.Globalization;

namespace SynoNia.Core.Streaming;

/// <summary>ffmpeg -progress k=v blocks, cumulative within the run.</summary>
public sealed record StreamStats(long Frames, double Fps, double BitrateKbps, long TotalBytes, TimeSpan OutTime,
    long DupFrames, long DropFrames, double Speed, bool Ended);

public sealed class FfmpegProgress
{
    private readonly Dictionary<string, string> _block = new(StringComparer.Ordinal);

    /// <summary>Feed one progress line; a StreamStats comes back at each block end.</summary>
    public StreamStats? Feed(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        int eq = line.IndexOf('=');
        // Lines without '=' or with an empty key are ignored. A key repeated within a block
        // overwrites its earlier value.
        if (eq <= 0) return null;
        string key = line[..eq].Trim();
        string value = line[(eq + 1)..].Trim();
        _block[key] = value;
        // Only the progress key ends a block, and the value "end" sets Ended.
        if (key != "progress") return null;
        var stats = new StreamStats(
            Long("frame"),
            Num("fps"),
            Num("bitrate", "kbits/s"),
            Long("total_size"),
            TimeSpan.FromMilliseconds(Long("out_time_us") / 1000.0),
            Long("dup_frames"),
            Long("drop_frames"),
            Num("speed", "x"),
            value == "end");
        _block.Clear();
        return stats;
    }

    private long Long(string key) => _block.TryGetValue(key, out var v) && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    private double Num(string key, string suffix = "")
    {
        if (!_block.TryGetValue(key, out var v)) return 0;
        // Strips a unit, so "1234.5kbits/s" parses as 1234.5. Non-numeric or infinite values give
        // 0.
        if (suffix.Length > 0 && v.EndsWith(suffix, StringComparison.Ordinal))
            v = v[..^suffix.Length];
        return double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && double.IsFinite(n) ? n : 0;
    }
}
