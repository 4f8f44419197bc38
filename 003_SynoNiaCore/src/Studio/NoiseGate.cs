namespace SynoNia.Core.Studio;

/// <summary>Keeps a microphone's signal only when it is above a threshold, silencing the hum or fan
/// between words. It measures each block's RMS level in decibels against the threshold: above it the
/// gate opens with a short attack; below it the gate holds open for a while, then releases.</summary>
public sealed class NoiseGate
{
    /// <summary>Hold and release times, in milliseconds: a word's gaps stay open, and a pause
    /// closes soft.</summary>
    public double HoldMs { get; set; }
    public double ReleaseMs { get; set; }
    private const double AttackMs = 8;
    private readonly int _rate;
    private double _gain;
    private double _holdLeftMs;

    /// <param name="sampleRate">The sample rate of the signal, which with the channel count sets the time one block covers.</param>
    public NoiseGate(int sampleRate)
    {
        _rate = sampleRate;
        HoldMs = 350;
        ReleaseMs = 120;
    }

    /// <summary>Gates one block of interleaved samples in place.</summary>
    /// <returns>The block's RMS level in decibels, -100 for near-silence, for a meter to show.</returns>
    public double Process(Span<float> block, double thresholdDb, int channels = 1)
    {
        var sum = 0.0;
        foreach (var s in block) sum += s * s;
        // An empty block counts as silence rather than dividing by zero.
        var rms = Math.Sqrt(sum / Math.Max(1, block.Length));
        var rmsDb = rms > 1e-5 ? Math.Max(-100, 20 * Math.Log10(rms)) : -100.0;
        var frames = block.Length / Math.Max(1, channels);
        var blockMs = frames * 1000.0 / _rate;
        // Any block at or over the threshold rearms the full hold; below it the hold drains by the
        // block's length in time.
        _holdLeftMs = rmsDb >= thresholdDb ? HoldMs : Math.Max(0, _holdLeftMs - blockMs);
        var target = _holdLeftMs > 0 ? 1.0 : 0;
        // Per-frame step for a linear ramp over the attack or release time: at 48 kHz an 8 ms
        // attack opens in 384 frames.
        var step = 1.0 / Math.Max(1, (target > _gain ? AttackMs : ReleaseMs) / 1000.0 * _rate);
        for (var f = 0; f < frames; f++)
        {
            // The gain moves once per frame and applies to every channel of that frame, so
            // channels stay in step.
            if (_gain < target) _gain = Math.Min(target, _gain + step);
            else if (_gain > target) _gain = Math.Max(target, _gain - step);
            for (var ch = 0; ch < channels; ch++)
                block[f * channels + ch] = (float)(block[f * channels + ch] * _gain);
        }
        return rmsDb;
    }
}
