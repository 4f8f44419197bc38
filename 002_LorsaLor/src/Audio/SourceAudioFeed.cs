using System;
using NAudio.Dsp;

namespace LorsaLor.Audio;

/// <summary>
/// The video's own sound as a mixer input. Write stores what arrived with a frame; WriteSilence writes
/// a matching amount of zeros.
/// </summary>
public sealed class SourceAudioFeed : RingFeed
{
    public override string Name => "video sound";
    public int Available => Ring.Count;

    private WdlResampler _resampler;
    private int _rate;
    private float[] _stereo = new float[4096];
    private float[] _out = new float[8192];

    /// <summary>Takes whatever interleaved audio arrived with a frame, at its own rate and width, and
    /// stores it as stereo at the desk's rate.</summary>
    public void Write(ReadOnlySpan<float> samples, int rate, int channels)
    {
        // Empty or malformed descriptions are ignored rather than stored as noise.
        if (channels <= 0 || rate <= 0) return;
        int frames = samples.Length / channels;
        if (_stereo.Length < frames * 2) _stereo = new float[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            // Mono is duplicated to both sides; channels beyond the first two are dropped.
            float l = samples[i * channels], r = channels > 1 ? samples[i * channels + 1] : l;
            _stereo[2 * i] = l;
            _stereo[2 * i + 1] = r;
        }
        // At the desk's rate the resampler is skipped entirely.
        if (rate == AudioFormat.Rate) { Ring.Write(_stereo.AsSpan(0, frames * 2)); return; }

        // A new resampler is made only when the input rate changes, so filter state carries across
        // frames.
        if (_resampler == null || _rate != rate)
        {
            _rate = rate;
            _resampler = new WdlResampler();
            _resampler.SetMode(true, 2, false, 64, 32);   // interpolating
            _resampler.SetFilterParms(0.693f, 0.707f);
            _resampler.SetFeedMode(true);
            _resampler.SetRates(rate, AudioFormat.Rate);
        }
        float[] dest;
        int start;
        int frames2 = _resampler.ResamplePrepare(frames, 2, out dest, out start);
        Array.Copy(_stereo, 0, dest, start, Math.Min(frames2, frames) * 2);
        // Output bound plus 64 frames of slack; 1024 frames at 44100 Hz need ceil(1114.6)+64,
        // 1179.
        int need = (int)Math.Ceiling(frames * (double)AudioFormat.Rate / rate) + 64;
        if (_out.Length < need * 2) _out = new float[need * 2];
        int made = _resampler.ResampleOut(_out, 0, Math.Min(frames2, frames), need, 2);
        Ring.Write(_out.AsSpan(0, made * 2));
    }

    public void WriteSilence(long ticks)
    {
        // Ticks are 100 ns; 10 ms is 100000 ticks, 480 frames. Capped at one second of frames.
        int frames = (int)Math.Min(AudioFormat.Rate, ticks * AudioFormat.Rate / 10_000_000L);
        if (frames > 0) Ring.Write(new float[frames * 2]);
    }

    public void Clear() => Ring.Clear();

    /// <summary>Nothing native to release.</summary>
    public override void Dispose() { }
}
