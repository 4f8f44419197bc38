using System;
using NAudio.Dsp;

namespace LorsaLor.Audio;

/// <summary>A voice EQ: a low cut, then bass and treble shelves and a mid bell, per channel. The
/// filters are remade only when a setting changes, so a steady strip allocates nothing.</summary>
public sealed class Equalizer
{
    private const float BassHz = 120, MidHz = 1000, TrebleHz = 6000, Q = 0.707f;

    private readonly int _rate, _channels;
    private readonly BiQuadFilter?[][] _bands;   // per channel: low cut, bass, mid, treble
    private (double Cut, double Bass, double Mid, double Treble) _now = (double.NaN, 0, 0, 0);

    public Equalizer(int rate, int channels)
    {
        _rate = rate;
        _channels = channels;
        _bands = new BiQuadFilter?[channels][];
        for (int c = 0; c < channels; c++) _bands[c] = new BiQuadFilter?[4];
    }

    /// <summary>A low cut of 0 Hz and a band at 0 dB leave that part out.</summary>
    public void Configure(double lowCutHz, double bassDb, double midDb, double trebleDb)
    {
        if (_now == (lowCutHz, bassDb, midDb, trebleDb)) return;
        _now = (lowCutHz, bassDb, midDb, trebleDb);
        foreach (var b in _bands)
        {
            b[0] = lowCutHz > 0 ? BiQuadFilter.HighPassFilter(_rate, (float)lowCutHz, Q) : null;
            b[1] = bassDb != 0 ? BiQuadFilter.LowShelf(_rate, BassHz, 1, (float)bassDb) : null;
            b[2] = midDb != 0 ? BiQuadFilter.PeakingEQ(_rate, MidHz, Q, (float)midDb) : null;
            b[3] = trebleDb != 0 ? BiQuadFilter.HighShelf(_rate, TrebleHz, 1, (float)trebleDb) : null;
        }
    }

    /// <summary>Filters one block of interleaved samples in place.</summary>
    public void Process(Span<float> block)
    {
        for (int c = 0; c < _channels; c++)
            foreach (var f in _bands[c])
                if (f != null)
                    for (int i = c; i < block.Length; i += _channels) block[i] = f.Transform(block[i]);
    }
}
