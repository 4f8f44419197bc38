namespace SynoNia.Core.Pinning;

/// <summary>
/// The CPU plan the user set: which cores the game gets, the custom core mask used when
/// that choice is custom, and how many cores are kept for background work.
/// </summary>
public sealed record CpuPlanSettings(
    MelvitraCores Melvitra = MelvitraCores.Automatic,
    ulong MelvitraCustomMask = 0,
    int BackgroundCores = 2);
