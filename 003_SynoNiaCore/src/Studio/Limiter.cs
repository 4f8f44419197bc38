namespace SynoNia.Core.Studio;

/// <summary>Keeps the mixed output from clipping: a sample that would pass the ceiling pulls the gain
/// down at once, and the gain recovers toward 1 with a release of about 50 ms.</summary>
public sealed class Limiter
{
    /// <summary>The default ceiling: a hair under full scale, so a peak the signal
    /// brushes does not crackle against the top.</summary>
    public const double CeilingDb = -1;

    private readonly double _release;
    private double _ceiling = MixMath.DbToGain(CeilingDb);
    private double _gain = 1;

    /// <param name="sampleRate">The rate of the signals limited, which fixes the release timing.</param>
    public Limiter(int sampleRate) => _release = 1 - Math.Exp(-1.0 / (0.05 * sampleRate));

    /// <summary>The level to hold at, in decibels; anything above 0 dB is taken as 0 dB.</summary>
    public double Ceiling { get => MixMath.GainToDb(_ceiling); set => _ceiling = MixMath.DbToGain(Math.Min(0, value)); }

    /// <summary>Limits one block in place.</summary>
    public void Process(Span<float> samples)
    {
        foreach (ref var s in samples)
        {
            var m = Math.Abs(s);
            var target = m > _ceiling ? _ceiling / m : 1.0;
            // The gain drops instantly to what this sample needs, but rises back only gradually.
            _gain = target < _gain ? target : _gain + (1 - _gain) * _release;
            // the release may have raised the gain past what this sample allows
            if (m * _gain > _ceiling) _gain = _ceiling / m;
            s = (float)(s * _gain);
        }
    }
}
