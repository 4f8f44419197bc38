/*
 * A worker thread owns all mixing. It works out how many frames the stopwatch clock says are due
 * since _start, then mixes whole 480-frame blocks until _position catches up, writing each block
 * to the sink if one is set. Other threads replace the channel array and start or stop output
 * under _outGate. Removed channels wait in a queue so that their effects are disposed on the
 * worker and not while it may be using them. Input peaks, output peaks and gain reduction build up
 * as maxima across blocks and are published and reset about every 50 ms through Meters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SynoNia.Core.Studio;

namespace LorsaLor.Audio;

/// <summary>One input on the desk: its feed, its effects strip, its volume and mute.</summary>
public sealed class MixerChannel
{
    public MixerChannel(string id, IAudioFeed feed, double volumeDb, bool muted, bool isMic, AudioEffects effects = null)
    {
        Id = id; Feed = feed; VolumeDb = volumeDb; Muted = muted;
        Effects = new EffectChain(isMic) { Settings = effects ?? AudioEffects.Off() };
        Block = new float[AudioFormat.BlockFrames * AudioFormat.Channels];
        PeakDb = -100;
        InPeakDb = -100;
    }

    public string Id { get; }
    public IAudioFeed Feed { get; }
    public double VolumeDb { get; set; }
    public bool Muted { get; set; }
    public EffectChain Effects { get; }
    internal readonly float[] Block;
    internal double PeakDb, InPeakDb, ReductionDb;
}

/// <summary>
/// The desk. Every channel runs through its own effects into one sum, that sum through a limiter, and out
/// a single sink. Inputs are pulled in fixed 10 ms blocks on the output clock, and a failing input becomes
/// silence rather than a shortened block.
/// </summary>
public sealed class Mixer : IDisposable
{
    public event Action<IReadOnlyDictionary<string, double>> Meters;

    public long Written { get; private set; }          // frames accepted by the sink
    public Exception SinkError { get; private set; }
    private readonly Limiter _limiter = new(AudioFormat.Rate);
    private readonly float[] _mix = new float[AudioFormat.BlockFrames * AudioFormat.Channels];
    private readonly Thread _thread;
    /// <summary>
    /// SetChannels replaces the whole array, so each foreach over one read sees a single consistent
    /// set.
    /// </summary>
    private volatile MixerChannel[] _channels = Array.Empty<MixerChannel>();
    private readonly ConcurrentQueue<MixerChannel> _retired = new();   // removed channels, waiting for the worker
    private readonly object _outGate = new();
    private Stream _sink;
    private long _start = Stopwatch.GetTimestamp();
    /// <summary>
    /// Frames already mixed since _start. Only the worker advances it, and only while no reset has
    /// happened.
    /// </summary>
    private long _position;
    private long _lastMeters = Stopwatch.GetTimestamp();
    private volatile bool _stopping;

    public Mixer()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "studio mixer", Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    /// <summary>Replaces the desk. A channel leaving it has its effects disposed on the worker.</summary>
    public void SetChannels(IEnumerable<MixerChannel> channels)
    {
        var next = channels.ToArray();
        var old = _channels;
        _channels = next;
        // Matching is by reference. A channel kept in the new set keeps its effect state, and only
        // channels that are absent are retired.
        foreach (var ch in old)
            if (Array.IndexOf(next, ch) < 0) _retired.Enqueue(ch);
    }

    public IReadOnlyList<MixerChannel> Channels => _channels;

    public void StartOutput(Stream sink, long startTimestamp)
    {
        lock (_outGate)
        {
            _sink = sink;
            _start = startTimestamp;
            _position = 0;
            Written = 0;
            SinkError = null;
        }
    }

    public void StopOutput()
    {
        // With no sink the worker still mixes on the clock, so meters keep moving. Restarting
        // _start at the current time keeps the due count small.
        lock (_outGate) { _sink = null; _start = Stopwatch.GetTimestamp(); _position = 0; }
    }

    private void Run()
    {
        while (!_stopping)
        {
            long due;
            lock (_outGate)
                due = (long)(Stopwatch.GetElapsedTime(_start).TotalSeconds * AudioFormat.Rate);

            bool did = false;
            while (!_stopping)
            {
                Stream sink;
                long pos;
                lock (_outGate) { sink = _sink; pos = _position; }
                // Only whole blocks are mixed. With due at 72000 and pos at 71760, 71760 + 480 =
                // 72240, which is over 72000, so the worker waits.
                if (pos + AudioFormat.BlockFrames > due) break;
                MixBlock(pos);
                if (sink != null)
                    try { sink.Write(MemoryMarshal.AsBytes(_mix.AsSpan())); Written += AudioFormat.BlockFrames; }
                    catch (Exception ex) { lock (_outGate) if (ReferenceEquals(_sink, sink)) { _sink = null; SinkError = ex; } }
                // If StartOutput or StopOutput reset _position during the mix, this block is not
                // counted against the new clock.
                lock (_outGate) { if (_position == pos) _position += AudioFormat.BlockFrames; }
                did = true;
            }

            // channels retired from the desk release their effects here, on the worker
            while (_retired.TryDequeue(out var done))
                done.Effects.Dispose();

            if (Stopwatch.GetElapsedTime(_lastMeters) >= TimeSpan.FromMilliseconds(50)) PublishMeters();
            // The worker sleeps only when no block was due, which avoids spinning.
            if (!did) Thread.Sleep(2);
        }
    }

    private void MixBlock(long position)
    {
        Array.Clear(_mix);
        foreach (var ch in _channels)
        {
            var b = ch.Block.AsSpan();
            if (ch.Feed == null) { b.Clear(); continue; }
            // A throwing feed becomes a silent block of full length.
            try { ch.Feed.Read(b, position); } catch { b.Clear(); }
            // The input peak is taken before effects and volume.
            ch.InPeakDb = Math.Max(ch.InPeakDb, MixMath.PeakDb(b));
            if (!ch.Muted)
            {
                try { ch.Effects.Process(b); } catch { }
                ch.ReductionDb = Math.Max(ch.ReductionDb, ch.Effects.ReductionDb);
            }
            // A muted channel skips its effects and adds zeros to the sum.
            float gain = ch.Muted ? 0 : (float)MixMath.DbToGain(ch.VolumeDb);
            // The block is scaled in place, so the peak below is measured after the fader.
            for (int i = 0; i < b.Length; i++) { b[i] *= gain; _mix[i] += b[i]; }
            ch.PeakDb = Math.Max(ch.PeakDb, MixMath.PeakDb(b));
        }
        _limiter.Process(_mix);
    }

    private void PublishMeters()
    {
        _lastMeters = Stopwatch.GetTimestamp();
        var d = new Dictionary<string, double>();
        foreach (var ch in _channels)
        {
            // Each channel gets three keys: its id for the post-fader peak, ":in" for the input
            // peak and ":gr" for gain reduction, each rounded to 0.1 dB.
            d[ch.Id] = Math.Round(ch.PeakDb, 1); d[ch.Id + ":in"] = Math.Round(ch.InPeakDb, 1); d[ch.Id + ":gr"] = Math.Round(ch.ReductionDb, 1);
            ch.PeakDb = -100; ch.InPeakDb = -100; ch.ReductionDb = 0;
        }
        // Subscriber exceptions are swallowed so the worker keeps running.
        try { Meters?.Invoke(d); } catch { }
    }

    public void Dispose()
    {
        _stopping = true;
        // Feeds are always disposed. Effects are disposed only if the worker stopped within one
        // second.
        bool joined = _thread.Join(1000);
        foreach (var ch in _channels)
        {
            ch.Feed?.Dispose();
            if (joined) ch.Effects.Dispose();   // shedding effects from another thread while the worker uses them is not on
        }
        if (joined)
            while (_retired.TryDequeue(out var done)) done.Effects.Dispose();
    }
}
