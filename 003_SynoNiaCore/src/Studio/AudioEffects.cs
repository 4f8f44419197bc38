namespace SynoNia.Core.Studio;

/// <summary>
/// What one mixer channel does to its sound before it is mixed, in the order the engine runs
/// them: denoise (microphone only), gate, EQ, compressor, limiter. Each effect has its own switch,
/// and its amounts are kept while it is off, so switching it back on brings them back.
/// </summary>
public sealed class AudioEffects
{
    public bool Denoise { get; set; }
    /// <summary>How much of the denoised sound is used: 0 leaves the sound as it was, 1 is fully denoised.</summary>
    public double DenoiseAmount { get; set; } = 1;

    public bool Gate { get; set; }
    /// <summary>The gate opens at this level, clamped by <see cref="MixMath.GateThreshold"/>.</summary>
    public double GateDb { get; set; } = -50;
    public double GateHoldMs { get; set; } = 350;
    public double GateReleaseMs { get; set; } = 120;

    public bool Eq { get; set; }
    /// <summary>Below this the sound is cut; 0 cuts nothing.</summary>
    public double LowCutHz { get; set; } = 80;
    public double BassDb { get; set; }
    public double MidDb { get; set; }
    public double TrebleDb { get; set; }

    public bool Compressor { get; set; }
    public double CompThresholdDb { get; set; } = -18;
    public double CompRatio { get; set; } = 3;
    public double CompAttackMs { get; set; } = 10;
    public double CompReleaseMs { get; set; } = 150;
    public double CompMakeupDb { get; set; } = 3;

    public bool Limiter { get; set; }
    public double LimiterDb { get; set; } = SynoNia.Core.Studio.Limiter.CeilingDb;

    /// <summary>Every effect off: the sound goes through as it came.</summary>
    public static AudioEffects Off() => new();

    /// <summary>
    /// What a fresh channel of this kind starts with: a microphone gets the whole voice chain,
    /// every other channel is left as it comes.
    /// </summary>
    public static AudioEffects Default(AudioKind kind) => kind == AudioKind.Mic
        ? new AudioEffects { Denoise = true, Gate = true, Eq = true, Compressor = true, Limiter = true }
        : Off();

    /// <summary>
    /// A copy with every amount inside its range. An amount that is not a number, as from a
    /// hand-edited file, takes the value a fresh channel of this kind has.
    /// </summary>
    public AudioEffects Normalized(AudioKind kind)
    {
        var d = Default(kind);
        var n = (AudioEffects)MemberwiseClone();
        n.DenoiseAmount = Range(DenoiseAmount, 0, 1, d.DenoiseAmount);
        n.GateDb = double.IsNaN(GateDb) ? d.GateDb : MixMath.GateThreshold(GateDb);
        n.GateHoldMs = Range(GateHoldMs, 0, 2000, d.GateHoldMs);
        n.GateReleaseMs = Range(GateReleaseMs, 1, 2000, d.GateReleaseMs);
        n.LowCutHz = Range(LowCutHz, 0, 300, d.LowCutHz);
        n.BassDb = Range(BassDb, -12, 12, d.BassDb);
        n.MidDb = Range(MidDb, -12, 12, d.MidDb);
        n.TrebleDb = Range(TrebleDb, -12, 12, d.TrebleDb);
        n.CompThresholdDb = Range(CompThresholdDb, -60, 0, d.CompThresholdDb);
        n.CompRatio = Range(CompRatio, 1, 20, d.CompRatio);
        n.CompAttackMs = Range(CompAttackMs, 0.1, 200, d.CompAttackMs);
        n.CompReleaseMs = Range(CompReleaseMs, 10, 2000, d.CompReleaseMs);
        n.CompMakeupDb = Range(CompMakeupDb, 0, 24, d.CompMakeupDb);
        n.LimiterDb = Range(LimiterDb, -20, 0, d.LimiterDb);
        return n;
    }

    private static double Range(double v, double lo, double hi, double fallback) =>
        double.IsNaN(v) ? fallback : Math.Clamp(v, lo, hi);
}
