namespace SynoNia.Core.Frames;

/// <summary>
/// One frames report from the helper: the game's frame rates, frame times and what limits them.
/// <see cref="FramesDoc"/> is its form on disk.
/// </summary>
public sealed record FrameReport(
    double? Fps,
    double? FgFps,
    bool FrameGen,
    double? FrametimeMs,
    double? Low1Fps,
    IReadOnlyList<double> Graph,
    Bound Bound,
    int Pid,
    string Process,
    DateTimeOffset At,
    string? Note);
