using System.Globalization;
using SynoNia.Core.Frames;
using SynoNia.Core.Telemetry;

namespace SynoNia.Core.Overlay;

/// <summary>
/// Turns telemetry into the cells the overlay draws. Kept separate from the renderer
/// so the rules that decide what a chip reads as are testable, and so the in-game
/// overlay and the settings preview can never disagree about a number.
/// </summary>
public static partial class OverlayValues
{
    // Thresholds at which a chip goes amber or red.
    public const double CpuWarn = 80, CpuHot = 90;
    public const double GpuWarn = 80, GpuHot = 87;

    /// <summary>
    /// Shown for any missing reading; Widest keeps its fixed dummy when memory shows this.
    /// </summary>
    public const string None = "–";
    /// <summary>
    /// Binary gigabyte, 2^30 bytes, so 21.4 × GB divides back to exactly 21.4.
    /// </summary>
    private const double GB = 1024.0 * 1024 * 1024;

    /// <summary>
    /// One cell per chosen item, in the settings' order.
    /// </summary>
    public static IReadOnlyList<OverlayCell> From(
        Snapshot snap, FrameReport frames, OverlaySettings s, DateTimeOffset now)
        => s.Items.Select(i => Cell(i, snap, frames, s.ColourByLimits, now)).ToList();

    /// <summary>
    /// The item's dummy value, so the widest string the chip could ever show can be
    /// measured. The memory strings keep their own total and unit, so only the leading
    /// number is rewritten.
    /// </summary>
    public static string Widest(OverlayItem item, string current) => item switch
    {
        OverlayItem.Fps or OverlayItem.FgFps => "888",
        OverlayItem.Frametime => "88.8 ms",
        OverlayItem.CpuTemp or OverlayItem.GpuTemp => "88°C",
        OverlayItem.CpuPower or OverlayItem.GpuPower => "888 W",
        OverlayItem.CpuUsage or OverlayItem.GpuUsage => "100%",
        OverlayItem.Ram or OverlayItem.Vram => current == None
            ? "88.8 / 88 GB"
            : System.Text.RegularExpressions.Regex.Replace(current, @"^\d+(\.\d+)?", "88.8"),
        OverlayItem.FrameGen => "Off",
        _ => current,
    };

    /// <summary>
    /// Invariant culture keeps the same digits on every locale, so the overlay, the preview and the
    /// Widest dummies match.
    /// </summary>
    private static string Whole(double? v) =>
        v is double d ? Math.Round(d).ToString(CultureInfo.InvariantCulture) : None;

    private static string Degrees(double? v) =>
        v is double d ? $"{Math.Round(d).ToString(CultureInfo.InvariantCulture)}°C" : None;

    private static string Watts(double? v) =>
        v is double d ? $"{Math.Round(d).ToString(CultureInfo.InvariantCulture)} W" : None;

    private static string Percent(double? v) =>
        v is double d ? $"{Math.Round(d).ToString(CultureInfo.InvariantCulture)}%" : None;

    /// <summary>
    /// Hot is tested first, so a value at or above hot never reads as Warn; a missing value stays
    /// Normal rather than alarming.
    /// </summary>
    private static Level Heat(double? t, double warn, double hot) => t switch
    {
        not null when t >= hot => Level.Hot,
        not null when t >= warn => Level.Warn,
        _ => Level.Normal,
    };

    /// <summary>
    /// Share of memory in use, clamped to 0..1 so a reading above the total never overfills the
    /// bar; null when either value is missing or the total is zero or negative.
    /// </summary>
    private static double? Fill(long? used, long? total) =>
        used is long u && total is long tot && tot > 0
            ? Math.Clamp(u / (double)tot, 0, 1)
            : null;

    // Used with one decimal over the total in whole GB.
    private static string Memory(long? used, long? total)
        => used is long u && total is long tot && tot > 0
            ? $"{(u / GB).ToString("0.0", CultureInfo.InvariantCulture)} / " +
              $"{Math.Round(tot / GB).ToString(CultureInfo.InvariantCulture)} GB"
            : None;

    /// <summary>
    /// A representative frame report for the settings preview, which has no game to
    /// measure. Mostly tight, with one slow frame, so the frame bar has a spike to show.
    /// </summary>
    public static FrameReport SampleFrames(DateTimeOffset at)
    {
        // 120 frames cycle 6.74 to 7.46 ms around 7.1 (i % 7 - 3 spans -3..3, times 0.12); frame
        // 84 alone is 21 ms, the spike.
        double[] t = Enumerable.Range(0, 120).Select(i => i == 84 ? 21.0 : 7.1 + (i % 7 - 3) * 0.12).ToArray();
        return new FrameReport(72, 141, true, 7.1, 58, t, Bound.Gpu, 0, "Preview", at, null);
    }

    public static Snapshot SampleSnapshot(DateTimeOffset at)
    {
        // 64L << 30 is 64 × 2^30 bytes, the same 64 GB that GB measures, so the preview RAM reads
        // "21.4 / 64 GB" and VRAM "14.2 / 24 GB".
        const long ram = 64L << 30, vram = 24L << 30, vramUsed = (long)(14.2 * GB), ramUsed = (long)(21.4 * GB);
        var gpu = new GpuStats("Preview GPU", 68, 97, 380, 2700, 10500, vramUsed, vram, 45);
        return new Snapshot(
            at, Array.Empty<CpuSample>(), Array.Empty<CcdSummary>(),
            CpuTotal: 38, ramUsed, ram, vramUsed, vram, Game: null, CountersAvailable: true, Gpu: gpu,
            CpuSensors: new CpuSensors(at, 61, 95, "preview", null, null, null));
    }
}
