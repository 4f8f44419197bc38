/*
 * Runs one strip's processors in place over an interleaved stereo block, in a fixed order: denoise
 * on microphone strips only, then gate, EQ, compressor and limiter, each only when its switch is
 * on. Settings can be replaced from another thread at any time. Process reads them once per block
 * and copies that snapshot's values onto each enabled processor just before it runs, so one block
 * never mixes old and new settings.
 */
using System;
using SynoNia.Core.Studio;

namespace LorsaLor.Audio;

/// <summary>One speaker strip's effects, in order: gate, EQ, compressor, limiter. Denoise rides along
/// for the microphone strip. Everything is in place and allocation-free.</summary>
public sealed class EffectChain : IDisposable
{
    private readonly NoiseGate _gate;
    private readonly Equalizer _eq;
    private readonly Compressor _comp;
    private readonly Limiter _limiter;
    private bool _isMic;
    private volatile AudioEffects _fx;
    /// <summary>
    /// A null assignment falls back to all-off settings, so Process never reads a null snapshot.
    /// </summary>
    public AudioEffects Settings { get => _fx; set => _fx = value ?? AudioEffects.Off(); }

    private Denoiser _denoiser;
    private bool _denoiseFailed;

    public EffectChain(bool isMic)
    {
        _isMic = isMic;
        _fx = AudioEffects.Off();
        _gate = new NoiseGate(AudioFormat.Rate);
        _eq = new Equalizer(AudioFormat.Rate, AudioFormat.Channels);
        _comp = new Compressor(AudioFormat.Rate, AudioFormat.Channels);
        _limiter = new Limiter(AudioFormat.Rate);
    }

    /// <summary>Live gain reduction, for the strip's meter.</summary>
    public double ReductionDb { get; private set; }

    public void Process(Span<float> block)
    {
        var fx = _fx;

        // The denoiser is built on the first block that needs it. Until then, and after any
        // failure, the block passes on untouched.
        if (_isMic && fx.Denoise && !_denoiseFailed && Denoiser.Available)
            try { (_denoiser ??= new Denoiser(AudioFormat.Channels)).Process(block, fx.DenoiseAmount); }
            catch { _denoiseFailed = true; }   // one failure disables it for good; audio comes through unchanged

        if (fx.Gate)
        {
            _gate.HoldMs = fx.GateHoldMs;
            _gate.ReleaseMs = fx.GateReleaseMs;
            _gate.Process(block, fx.GateDb, AudioFormat.Channels);
        }
        if (fx.Eq)
        {
            _eq.Configure(fx.LowCutHz, fx.BassDb, fx.MidDb, fx.TrebleDb);
            _eq.Process(block);
        }
        if (fx.Compressor)
        {
            _comp.ThresholdDb = fx.CompThresholdDb;
            _comp.Ratio = fx.CompRatio;
            _comp.AttackMs = fx.CompAttackMs;
            _comp.ReleaseMs = fx.CompReleaseMs;
            _comp.MakeupDb = fx.CompMakeupDb;
            _comp.Process(block);
            ReductionDb = _comp.ReductionDb;
        }
        else ReductionDb = 0;

        if (fx.Limiter) { _limiter.Ceiling = fx.LimiterDb; _limiter.Process(block); }
    }

    public void Dispose() { _denoiser?.Dispose(); _denoiser = null; }
}
