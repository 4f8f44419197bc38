namespace SynoNia.Core.Streaming;

/// <summary>One evaluation tick: a traffic light, a one-line headline and the why.</summary>
public sealed record HealthReport(
    HealthLevel Level,
    string Headline,
    IReadOnlyList<string> Problems,
    double StudioFps,
    double RepeatedPct,
    double RenderMs,
    double EncoderFps,
    double Speed,
    double Kbps,
    long Dropped,
    long AudioGaps = 0,
    double Behind = 0)
{
    /// <summary>
    /// Placeholder shown before any measurement: every figure is zero and there are no problems, so
    /// a log line from it reads as level "waiting" with zero fps, speed and bitrate. AudioGaps and
    /// Behind take their zero defaults.
    /// </summary>
    public static readonly HealthReport Waiting
        = new(HealthLevel.Waiting, "Measuring…", Array.Empty<string>(), 0, 0, 0, 0, 0, 0, 0);

    /// <summary>The line that goes to the session log.</summary>
    public string LogLine(bool studio) =>
        "stream health: " + Level.ToString().ToLowerInvariant()
        + (studio ? FormattableString.Invariant($" · studio {StudioFps:F1} fps, {RepeatedPct:F1} % repeated, draw {RenderMs:F1} ms, sound gaps {AudioGaps}") : "")
        + FormattableString.Invariant($" · encoder {EncoderFps:F1} fps, speed {Speed:F2}x, {Kbps / 1000:F1} Mb/s, dropped {Dropped}, behind {Behind:F1} s")
        + (Problems.Count > 0 ? " · " + string.Join(" / ", Problems) : "");
} // HealthReport
