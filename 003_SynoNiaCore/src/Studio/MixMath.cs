namespace SynoNia.Core.Studio;

/// <summary>The decibel math the studio's mixer meters and faders stand on.</summary>
public static class MixMath
{
    /// <summary>The lowest gate threshold: -60 dB.</summary>
    public const double GateFloorDb = -60;

    /// <summary>Decibels as a linear ratio: 0 dB is 1, -6 about a half, -90 or lower is off.</summary>
    public static double DbToGain(double db) => db <= -90 ? 0 : Math.Pow(10, db / 20);

    /// <summary>A linear ratio as decibels.</summary>
    /// <returns>-100 dB for near-silence and never lower, so a meter and a threshold share one scale.</returns>
    public static double GainToDb(double gain) => gain <= 1e-5 ? -100 : Math.Max(-100, 20 * Math.Log10(gain));

    /// <summary>The loudest sample in a block, as decibels.</summary>
    /// <returns>-100 dB for near-silence and never lower, so a meter and a threshold share one scale.</returns>
    public static double PeakDb(ReadOnlySpan<float> samples)
    {
        var peak = 0f;
        foreach (var s in samples)
            peak = Math.Max(peak, Math.Abs(s));
        return GainToDb(peak);
    }

    /// <summary>A gate's threshold, clamped between its floor and -10 dB.</summary>
    public static double GateThreshold(double db) => Math.Clamp(db, GateFloorDb, -10);
}
