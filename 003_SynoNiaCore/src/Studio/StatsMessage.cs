/*
 * A studio message reporting fps, render time and frame counters; audio gap and drop counts
 * default to zero.
 */
namespace SynoNia.Core.Studio;

public sealed record StatsMessage(
    double Fps,
    double RenderMs,
    long Frames,
    long Repeated,
    long AudioGaps = 0,
    long AudioDrops = 0,
    string Breakdown = "") : StudioMessage;
