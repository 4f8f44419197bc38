using System;
using SynoNia.Core.Studio;

namespace LorsaLor.Audio;

/// <summary>Evens out a voice: above the threshold the level rises only by 1/Ratio, with the gain
/// following at the attack and release times, then the makeup gain. Both channels share one gain,
/// so the picture of the sound does not move.</summary>
public sealed class Compressor
{
    private readonly int _rate, _channels;
    private double _envDb = -100;

    public Compressor(int rate, int channels) { _rate = rate; _channels = channels; }

    public double ThresholdDb { get; set; } = -18;
    public double Ratio { get; set; } = 3;
    public double AttackMs { get; set; } = 10;
    public double ReleaseMs { get; set; } = 150;
    public double MakeupDb { get; set; }

    /// <summary>How far the gain was pulled down at the end of the last block, in dB (0 or more).</summary>
    public double ReductionDb { get; private set; }

    public void Process(Span<float> block)
    {
        double attack = Math.Exp(-1000.0 / (Math.Max(0.01, AttackMs) * _rate));
        double release = Math.Exp(-1000.0 / (Math.Max(0.01, ReleaseMs) * _rate));
        double slope = 1 - 1 / Math.Max(1, Ratio);
        for (int f = 0; f + _channels <= block.Length; f += _channels)
        {
            float peak = 0;
            for (int c = 0; c < _channels; c++) peak = Math.Max(peak, Math.Abs(block[f + c]));
            double db = MixMath.GainToDb(peak);
            // The level follows a rise at the attack rate and a fall at the release rate.
            double k = db > _envDb ? attack : release;
            _envDb = db + k * (_envDb - db);
            ReductionDb = Math.Max(0, _envDb - ThresholdDb) * slope;
            var gain = (float)MixMath.DbToGain(MakeupDb - ReductionDb);
            for (int c = 0; c < _channels; c++) block[f + c] *= gain;
        }
    }
}
