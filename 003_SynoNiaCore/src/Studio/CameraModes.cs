namespace SynoNia.Core.Studio;

/// <summary>Picking and ranking a capture card's modes (width x height, frame rate, pixel format) --
/// the decisions the camera settings make against the camera's listed modes.</summary>
public static class CameraModes
{
    /// <summary>Whether <paramref name="format"/> is a compressed camera codec (H.264/HEVC).</summary>
    public static bool IsCameraCodec(string format)
    {
        var f = format.ToUpperInvariant();
        return f is "H264" or "HEVC" or "H265";
    }

    /// <summary>A pixel format's preference rank (lower is preferred): NV12, then YUY2, then MJPG, then
    /// anything else.</summary>
    public static int FormatRank(string format)
    {
        return format.ToUpperInvariant() switch { "NV12" => 0, "YUY2" => 1, "MJPG" => 2, _ => 3 };
    }

    /// <summary>The usable modes out of a probe's full list: non-zero size and rate, compressed camera
    /// codecs (H.264/HEVC) set aside, and only landscape modes whenever there is one. Falls back to
    /// all non-zero modes when none of those is left, and to the whole (distinct) list when there
    /// are no non-zero modes at all. Sorted by <see cref="Sorted"/>.</summary>
    public static List<CameraMode> Usable(IReadOnlyList<CameraMode> modes)
    {
        // Distinct relies on CameraMode equality, so a mode listed twice appears once.
        var all = modes.Where(m => m.Width > 0 && m.Height > 0 && m.Fps > 0).Distinct().ToList();
        var uncompressed = all.Where(m => !IsCameraCodec(m.Format)).ToList();
        // Portrait modes are dropped only when at least one landscape mode exists; a square mode
        // counts as landscape here, so 1080x1080 survives beside 1920x1080.
        if (uncompressed.Any(m => m.Width >= m.Height))
            uncompressed = uncompressed.Where(m => m.Width >= m.Height).ToList();
        // Falls back in three tiers: uncompressed modes, then any non-zero mode, then the raw
        // list, so a probe that reports only zero sizes or only H.264 still yields something to
        // show. An empty input gives an empty list.
        return Sorted(uncompressed.Count > 0 ? uncompressed : all.Count > 0 ? all : modes.Distinct().ToList());
    }

    private static List<CameraMode> Sorted(IEnumerable<CameraMode> modes) =>
        modes.OrderByDescending(m => (long)m.Width * m.Height).ThenByDescending(m => m.Fps)
             .ThenBy(m => FormatRank(m.Format)).ToList();

    /// <summary>The best mode: 1280x720 or 1920x1080 at no more than 60 fps is preferred (the wider
    /// one first, then the higher rate, then <see cref="FormatRank"/>); without such a mode, the
    /// largest frame area, then the highest rate, then <see cref="FormatRank"/>.</summary>
    public static CameraMode Best(IReadOnlyList<CameraMode> modes)
    {
        var ordered = Sorted(modes);
        // Prefers 1920x1080 over 1280x720 even when 720p offers a higher rate, since width is
        // ordered before fps. The final modes[0] is reached only when Sorted yields nothing, which
        // throws on an empty list.
        return ordered.Where(m => (m.Width == 1280 && m.Height == 720 || m.Width == 1920 && m.Height == 1080) && m.Fps <= 60).OrderByDescending(m => m.Width)
            .ThenByDescending(m => m.Fps).ThenBy(m => FormatRank(m.Format)).FirstOrDefault() ?? ordered.FirstOrDefault() ?? modes[0];
    }

    /// <summary>Every distinct width x height the camera offers, highest first.</summary>
    public static List<(int Width, int Height)> Resolutions(IReadOnlyList<CameraMode> modes) =>
        modes.Select(m => (m.Width, m.Height)).Distinct().OrderByDescending(r => (long)r.Width * r.Height).ToList();

    /// <summary>The frame rates the camera offers at <paramref name="width"/> x
    /// <paramref name="height"/> (any pixel format), highest first.</summary>
    public static List<int> Rates(IReadOnlyList<CameraMode> modes, int width, int height) =>
        modes.Where(m => m.Width == width && m.Height == height).Select(m => m.Fps).Distinct()
             .OrderByDescending(f => f).ToList();

    /// <summary>The pixel formats available at an exact width x height x fps, best
    /// (<see cref="FormatRank"/>) first.</summary>
    public static List<string> Formats(IReadOnlyList<CameraMode> modes, int width, int height, int fps) =>
        modes.Where(m => m.Width == width && m.Height == height && m.Fps == fps)
             .Select(m => m.Format).Distinct().OrderBy(FormatRank).ToList();

    /// <summary>The closest mode to asked-for values: nearest resolution, then nearest fps, then
    /// an exactly-matching pixel format if any, else the best-ranked one. Null when there are no modes.</summary>
    public static CameraMode? Pick(IReadOnlyList<CameraMode> modes, int width, int height, int fps, string format)
    {
        if (modes.Count == 0) return null;
        return modes
            .OrderBy(m => Math.Abs(m.Width - width) + Math.Abs(m.Height - height))
            .ThenBy(m => Math.Abs(m.Fps - fps))
            .ThenBy(m => string.IsNullOrEmpty(format) || !m.Format.Equals(format, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(m => FormatRank(m.Format))
            .First();
    }

    /// <summary>The mode and format a settings save stores: a parseable <c>WIDTHxHEIGHT</c>
    /// resolution picks the closest mode to it at the asked-for fps and format; otherwise the current
    /// mode's size, rate and format are picked again, or, with no usable current mode, the camera's
    /// <see cref="Best"/> mode with an empty format. The returned format is empty when none was asked
    /// for. Null when the camera lists no modes.</summary>
    public static (CameraMode mode, string resolution)? ForSave(
        IReadOnlyList<CameraMode> modes, string resolution, int fps, string format, CameraMode? current)
    {
        if (modes.Count == 0) return null;
        (int Width, int Height) size;
        var parsed = ParseResolution(resolution);
        if (parsed is not null) size = parsed.Value;
        else if (current is not null && current.Width > 0 && current.Height > 0)
        { size = (current.Width, current.Height); fps = current.Fps; format = current.Format; }
        else return (Best(modes), "");
        // Pick returns null only for an empty list, which the guard above excludes.
        var mode = Pick(modes, size.Width, size.Height, fps, format)!;
        // The format is echoed from the picked mode only when one was asked for, so "automatic"
        // stays empty even though Pick chose a concrete format.
        return (mode, string.IsNullOrEmpty(format) ? "" : mode.Format);
    }

    /// <summary>The closest mode (<see cref="Pick"/>) among those whose pixel format is not in
    /// <paramref name="avoid"/>; an avoided <paramref name="format"/> is not asked for. Null when
    /// every mode is avoided.</summary>
    public static CameraMode? PickAvoiding(IReadOnlyList<CameraMode> modes, int width, int height, int fps,
        string format, IReadOnlyCollection<string> avoid)
    {
        bool Avoided(string f) => avoid.Any(a => a.Equals(f, StringComparison.OrdinalIgnoreCase));
        var inside = modes.Where(m => !Avoided(m.Format)).ToList();
        // An avoided format is cleared rather than kept, so Pick falls back to the best-ranked
        // remaining format.
        return Pick(inside, width, height, fps, Avoided(format) ? "" : format);
    }

    /// <summary>
    /// Entries are trimmed, uppercased and de-duplicated, so "nv12, NV12,," becomes one "NV12".
    /// </summary>
    public static HashSet<string> ParseFormats(string text) =>
        new(text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(f => f.ToUpperInvariant()));

    /// <summary>
    /// Sorted and uppercased so that equal sets always join into the same string.
    /// </summary>
    public static string JoinFormats(IEnumerable<string> formats) =>
        string.Join(",", formats.Select(f => f.ToUpperInvariant()).Distinct().OrderBy(f => f));

    /// <summary>The "WIDTHxHEIGHT" key of a size.</summary>
    public static string ResolutionKey(int width, int height) => $"{width}x{height}";

    /// <summary>"WIDTHxHEIGHT" as a width x height pair, or null when unparseable or not
    /// positive.</summary>
    public static (int Width, int Height)? ParseResolution(string? key)
    {
        var p = key?.Split('x');
        // Requires exactly one 'x', so "1920x1080x2", "1920X1080" and null all return null.
        if (p is not [var ws, var hs] ||
            !int.TryParse(ws, out var w) || !int.TryParse(hs, out var h) || w <= 0 || h <= 0) return null;
        return (w, h);
    }

    /// <summary>The picker's dimension label: the raw size, tagged with the named resolution it
    /// amounts to when it is one.</summary>
    public static string ResolutionLabel(int w, int h)
    {
        var name = (w, h) switch { (3840, 2160) => "4K", (2560, 1440) => "1440p", (1920, 1080) => "1080p", (1280, 720) => "720p", (640, 480) => "480p", _ => "" };
        // Uses the multiplication sign × rather than the letter x, so this label cannot be read
        // back by ParseResolution.
        return name == "" ? $"{w}×{h}" : $"{w}×{h}  ({name})";
    }

    /// <summary>The picker's format label: raw formats say so, the compressed ones explain
    /// themselves.</summary>
    public static string FormatLabel(string format) => format.ToUpperInvariant() switch
    {
        "" => "Automatic (recommended)",
        "NV12" => "NV12 · uncompressed, sharpest",
        "YUY2" => "YUY2 · uncompressed",
        "MJPG" => "MJPEG · compressed, needs less USB bandwidth",
        _ => format,
    };
}
