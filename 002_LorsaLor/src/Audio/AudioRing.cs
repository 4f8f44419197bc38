using System;
using System.Threading;

namespace LorsaLor.Audio;

/// <summary>
/// Interleaved stereo waiting between the thread that captures it and the mixer that reads it.
/// A writer that outruns the reader loses the oldest sound (a drop); a reader that finds less than
/// a block gets silence for the rest (a gap). Both are counted for every ring in the process, for
/// the stats the app shows.
/// </summary>
public sealed class AudioRing
{
    /// <summary>Times any ring ran dry in the middle of a read.</summary>
    public static long AllGaps => Interlocked.Read(ref _gaps);
    /// <summary>Times any ring was full and threw away its oldest sound.</summary>
    public static long AllDrops => Interlocked.Read(ref _drops);
    private static long _gaps, _drops;

    private readonly float[] _buffer;
    private readonly object _gate = new();
    private int _start, _count;

    /// <param name="capacity">Floats held at most; two seconds of stereo by default.</param>
    public AudioRing(int capacity = AudioFormat.Rate * AudioFormat.Channels * 2) => _buffer = new float[capacity];

    /// <summary>Floats waiting to be read.</summary>
    public int Count { get { lock (_gate) return _count; } }

    public void Write(ReadOnlySpan<float> samples)
    {
        lock (_gate)
        {
            int over = _count + samples.Length - _buffer.Length;
            if (over > 0)
            {
                Interlocked.Increment(ref _drops);
                // More than the ring holds keeps only the newest part.
                if (samples.Length >= _buffer.Length) { samples = samples[^_buffer.Length..]; over = _count; }
                // Whole frames go, so left and right stay in their places.
                over = Math.Min(_count, over + over % AudioFormat.Channels);
                _start = (_start + over) % _buffer.Length;
                _count -= over;
            }
            int end = (_start + _count) % _buffer.Length;
            int first = Math.Min(samples.Length, _buffer.Length - end);
            samples[..first].CopyTo(_buffer.AsSpan(end));
            samples[first..].CopyTo(_buffer);
            _count += samples.Length;
        }
    }

    /// <summary>Fills <paramref name="into"/> with what is waiting and silence after it.</summary>
    /// <returns>The floats that were real sound.</returns>
    public int Read(Span<float> into)
    {
        lock (_gate)
        {
            int n = Math.Min(into.Length, _count);
            int first = Math.Min(n, _buffer.Length - _start);
            _buffer.AsSpan(_start, first).CopyTo(into);
            _buffer.AsSpan(0, n - first).CopyTo(into[first..]);
            into[n..].Clear();
            _start = (_start + n) % _buffer.Length;
            _count -= n;
            // An empty ring is a feed with nothing to say; running out part way is a gap.
            if (n > 0 && n < into.Length) Interlocked.Increment(ref _gaps);
            return n;
        }
    }

    public void Clear() { lock (_gate) { _start = 0; _count = 0; } }
}
