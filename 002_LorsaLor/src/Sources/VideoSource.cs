using System.Diagnostics;
using Vortice.Direct3D11;
using LorsaLor.Audio;
using LorsaLor.Gpu;
using LorsaLor.Media;
using SynoNia.Core;
using SynoNia.Core.Studio;

namespace LorsaLor.Sources;

/// <summary>
/// A movie video, decoded on its own thread, with its sound handed to the mixer.
/// </summary>
public sealed class VideoSource : IStudioSource, IDisposable, IReportsStatus, IShowAware, IHasSound, IRaisesEvents
{
    private const int PoolSize = 8;
    /// <summary>
    /// Times here are in 100 ns units, so 1_000_000 is 0.1 s. Sound whose start is within this much
    /// of the clock is written to the feed early.
    /// </summary>
    private const long SoundLead = 1_000_000;   // feed the sound up to 0.1 s early

    public SourceStatus Status { get; private set; }
    public event Action<string>? Event;
    private readonly SourceAudioFeed _sound = new();
    public IAudioFeed? Sound => _sound;
    public long FramesShown { get; private set; }

    /// <summary>The current frame's texture, if any. Null once a video that
    /// stops at its end has ended.</summary>
    public ID3D11ShaderResourceView? View
    {
        get { lock (_gate) return _hidden ? null : _showing?.View; }
    }

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>True when the decoder delivers 32-bit RGB pictures.</summary>
    public bool Opaque => _rgb32;

    // ------------------------------------------------------------------
    // Frames, the finished ones
    // ------------------------------------------------------------------
    private sealed class Frame
    {
        public readonly ID3D11Texture2D Texture;
        public readonly ID3D11ShaderResourceView View;
        public long Time;                          // scene time, 100 ns
        public Frame(ID3D11Texture2D texture, ID3D11ShaderResourceView view)
        {
            Texture = texture;
            View = view;
        }
    }

    private readonly object _gate = new();
    private readonly Queue<Frame> _ready = new();  // decoded, not yet shown
    private readonly Stack<Frame> _free = new();  // shown and done with
    private readonly List<(long At, float[] Audio)> _audio = new();
    private readonly List<Frame> _all = new();     // every texture, to free them
    private readonly Stopwatch _clock = new();
    private long _clockBase;          // stream time at the start of the current run
    private volatile bool _stopping;
    private volatile bool _seek;
    private volatile bool _shown;
    private Frame? _showing;

    private readonly VideoSettings _v;
    private long _frameLength = 10_000_000 / 30;   // one frame, 100 ns
    private bool _decodeEnded;                     // the file is over
    private bool _endSent;                         // "ended" has been said
    private bool _hidden;                          // Stop: the picture is taken down
    private long _lastFrameTime;                   // scene time of the last frame
    private readonly Thread _thread;
    private readonly GpuDevice _gpu;
    private readonly string _name;
    private int _rate;
    private int _channels;
    private bool _rgb32;
    private long _soundPos;   // 100 ns of the last sound placed

    public VideoSource(GpuDevice gpu, StudioSource s)
    {
        _gpu = gpu;
        _v = VideoSettings.From(s);
        _name = Path.GetFileName(_v.Path);
        Status = SourceStatus.Waiting("opening " + _name);
        _thread = new Thread(Decode) { IsBackground = true, Name = "video " + _name, Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    /// <summary>
    /// Scene time in 100 ns. It only advances while the stopwatch runs, which is between Shown and
    /// Hidden.
    /// </summary>
    private long Now => _clockBase + _clock.Elapsed.Ticks;

    public void Shown()
    {
        lock (_gate)
        {
            _shown = true;
            // Runs under _gate. The decoder sees _seek on its next pass and starts again from
            // zero.
            if (_v.Restart) Restart();
            _clock.Start();
            Monitor.PulseAll(_gate);
        }
    }

    public void Hidden()
    {
        lock (_gate)
        {
            _shown = false;
            // The elapsed time is folded into the base before the reset, so the clock holds its
            // place while off air and resumes from there.
            _clockBase = Now;
            _clock.Reset();
            _sound.Clear();
            Monitor.PulseAll(_gate);
        }
    }

    private void Restart()
    {
        _clockBase = 0;
        _clock.Reset();
        while (_ready.TryDequeue(out var f)) _free.Push(f);
        _audio.Clear();
        _sound.Clear();
        _seek = true;
        _decodeEnded = _endSent = _hidden = false;
        Monitor.PulseAll(_gate);
    }

    // ------------------------------------------------------------------
    // Once per output pass, from the layer thread: put up the frame whose
    // time has come, and give its sound to the mixer just in time.
    // ------------------------------------------------------------------
    public void Tick(long frame)
    {
        string? notify = null;
        lock (_gate)
        {
            var now = Now;

            while (_ready.TryPeek(out var f) && f.Time <= now)
            {
                _ready.Dequeue();
                // The frame being replaced goes back to the pool only once a newer one takes its
                // place, so the shown texture is never handed to the decoder.
                if (_showing != null) _free.Push(_showing);   // this one is over
                _showing = f;
                FramesShown++;
                Monitor.PulseAll(_gate);     // a slot is free for the decoder
            }

            if (_shown)
            {
                int n = 0;
                // Sound is only fed while on air. Off air it waits in _audio, which also holds the
                // decoder back through its 0.3 s limit.
                while (n < _audio.Count && _audio[n].At <= now + SoundLead)
                {
                    var (at, s) = _audio[n++];
                    // The feed runs a little ahead, so it cannot just be handed
                    // the stream as it comes. Where the next sound starts later
                    // than what was written, the gap is filled with silence;
                    // where it starts earlier, the part already covered is cut
                    // off rather than played twice.
                    if (_sound.Available == 0) _soundPos = now;
                    long ahead = at - _soundPos;
                    int total = s.Length / Math.Max(1, _channels);
                    int skip = 0;
                    // 50_000 is 5 ms. Smaller mismatches are written as they are.
                    if (ahead > 50_000) { _sound.WriteSilence(ahead); _soundPos += ahead; }
                    else if (ahead < -50_000)
                        skip = (int)Math.Min(total, -ahead * _rate / 10_000_000);
                    if (skip < total)
                    {
                        _sound.Write(s.AsSpan(skip * _channels), _rate, _channels);
                        // The end time of the chunk, for example 1024 frames at 48 000 Hz is about
                        // 213_333.
                        _soundPos = at + (long)(total * 1e7 / _rate);
                    }
                }
                // Removing audio can release a decoder that was waiting on the 0.3 s audio limit.
                if (n > 0) { _audio.RemoveRange(0, n); Monitor.PulseAll(_gate); }
            }

            // All four conditions are needed. "Ended" is raised once, after the last queued frame
            // has been on screen for one frame length.
            if (_decodeEnded && _ready.Count == 0 && !_endSent && now >= _lastFrameTime + _frameLength)
            {
                // The last picture has been on for a frame length, so it is over.
                _endSent = true;
                // A Hide ending hides the picture, so View returns null until a Restart clears
                // _hidden.
                if (_v.End == VideoEnd.Hide) _hidden = true;
                notify = "ended";
            }
        }
        if (notify != null)
        {
            // Called from the layer thread, once per pass. One thrown here
            // would stop the whole show, so this one is guarded.
            try { Event?.Invoke(notify); } catch { }
        }
    }

    // ------------------------------------------------------------------
    // The decoder, on its own thread.
    // ------------------------------------------------------------------
    private void Decode()
    {
        MfReader? reader = null;
        try
        {
            if (!File.Exists(_v.Path))
            {
                Status = SourceStatus.Waiting("file not found: " + _name);
                return;
            }
            try { reader = MfReader.OpenFile(_gpu, _v.Path); }
            catch (NotSupportedException ex) { Status = SourceStatus.Failed(ex.Message); return; }
            catch (Exception ex) { Status = SourceStatus.Failed("this video could not be opened: " + ex.Message); return; }

            Width = reader.Width;
            Height = reader.Height;
            _rgb32 = reader.IsRgb32;
            _rate = reader.AudioRate;
            _channels = reader.AudioChannels;
            if (reader.Fps > 0) _frameLength = (long)(10_000_000 / reader.Fps);
            Status = SourceStatus.Running;

            // loopBase is the scene time where the current pass starts. loopEnd is the latest
            // frame offset seen in it.
            long loopBase = 0, loopEnd = 0;   // every loop plays the same length
            long rawFirst = -1, rawFirstAudio = -1;   // this pass's timeline as the file gave it

            while (!_stopping)
            {
                lock (_gate)
                {
                    if (_seek)
                    {
                        _seek = false;
                        reader.Seek(TimeSpan.Zero);
                        loopBase = 0; loopEnd = 0;
                        rawFirst = rawFirstAudio = -1;
                        continue;
                    }
                    // The decoder waits while every pooled texture is queued or showing, while
                    // audio already reaches more than 0.3 s past the clock, or after the file is
                    // over. The 100 ms timeout makes it recheck even without a pulse.
                    if ((reader.HasVideo && _free.Count == 0 && _all.Count >= PoolSize) ||
                        (_audio.Count > 0 && _audio[^1].At > Now + 3_000_000) ||
                        _decodeEnded)
                    {
                        Monitor.Wait(_gate, 100);
                        continue;
                    }
                    // These are checked before reading, so a stop or seek that came in is not
                    // followed by one more read.
                    if (_stopping) break;
                    if (_seek) continue;
                }

                using var pkt = reader.Read();
                switch (pkt.Kind)
                {
                    case MfPacketKind.End:
                        if (_v.Loop)
                        {
                            // The next pass starts one frame after the last frame, or at the file
                            // duration if that is later. For example, a last frame at 9_966_667
                            // with frames of 333_333 and a 10 s file gives 10_300_000.
                            loopBase += Math.Max(loopEnd + _frameLength, reader.Duration.Ticks);
                            loopEnd = 0; rawFirst = rawFirstAudio = -1;
                            reader.Seek(TimeSpan.Zero);
                        }
                        else
                            lock (_gate) { if (!_seek) _decodeEnded = true; }   // the layer reports "ended" at the right moment
                        break;

                    case MfPacketKind.Video:
                    {
                        var f = TakeFrame(pkt);
                        // The frame is decoded but dropped. Its timestamp does not move loopEnd.
                        if (f == null) break;   // pool empty and no room: this one is skipped
                        CopyInto(f, pkt);
                        if (rawFirst < 0) rawFirst = pkt.Time100ns;
                        // Times are taken relative to this pass's first packet and clamped at
                        // zero. Video and audio each use their own first stamp.
                        long rel = Math.Max(0, pkt.Time100ns - rawFirst);
                        loopEnd = Math.Max(loopEnd, rel);
                        lock (_gate)
                        {
                            f.Time = loopBase + rel;
                            _lastFrameTime = f.Time;
                            // A seek that arrived during the copy makes this frame stale, so it
                            // goes back to the pool.
                            if (_seek) { _free.Push(f); break; }   // a seek came in while it was decoding
                            _ready.Enqueue(f);
                            // Before the source is first shown, the first decoded picture becomes
                            // View straight away instead of waiting for the clock.
                            if (_showing == null && !_shown)
                            {
                                // Not on air yet: put the first picture up at once.
                                _ready.Dequeue();
                                _showing = f;
                            }
                        }
                        break;
                    }

                    case MfPacketKind.Audio:
                    {
                        var a = pkt.Audio;
                        if (a == null || a.Length == 0) break;
                        if (rawFirstAudio < 0) rawFirstAudio = pkt.Time100ns;
                        lock (_gate)
                        {
                            // Audio read after a seek request belongs to the old position and is
                            // not kept.
                            if (!_seek) _audio.Add((loopBase + Math.Max(0, pkt.Time100ns - rawFirstAudio), a));
                        }
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors thrown while Dispose is stopping the thread are not reported as failures.
            if (!_stopping) Status = SourceStatus.Failed("the video stopped: " + ex.Message);
        }
        finally
        {
            reader?.Dispose();
        }
    }

    // A free frame, or a new one if the pool is still building; null when the pool is full.
    private Frame? TakeFrame(MfPacket p)
    {
        lock (_gate)
        {
            if (_free.TryPop(out var spare)) return spare;
            // When the pool is not yet full, a new texture is made outside the lock and then
            // registered in _all.
            if (_all.Count >= PoolSize) return null;
        }
        // The texture takes the decoder texture's format when there is one, else B8G8R8A8.
        var fmt = p.Texture?.Description.Format ?? Vortice.DXGI.Format.B8G8R8A8_UNorm;
        var d = new Vortice.Direct3D11.Texture2DDescription
        {
            Width = (uint)Width, Height = (uint)Height,
            MipLevels = 1, ArraySize = 1,
            Format = fmt,
            SampleDescription = new(1, 0),
            Usage = Vortice.Direct3D11.ResourceUsage.Default,
            BindFlags = Vortice.Direct3D11.BindFlags.ShaderResource,
        };
        var t = _gpu.Device.CreateTexture2D(d);
        var f = new Frame(t, _gpu.Device.CreateShaderResourceView(t));
        lock (_gate) _all.Add(f);
        return f;
    }

    private void CopyInto(Frame f, MfPacket p)
    {
        var ctx = _gpu.Context;
        if (p.Texture != null)
            ctx.CopySubresourceRegion(f.Texture, 0, 0, 0, 0, p.Texture, p.Subresource,
                new Vortice.Mathematics.Box(0, 0, 0, Width, Height, 1));
        else if (p.Data != 0)
            ctx.UpdateSubresource(f.Texture, 0, null, p.Data, (uint)(p.Pitch > 0 ? p.Pitch : Width * 4), 0);
    }

    public void Dispose()
    {
        _stopping = true;
        lock (_gate) Monitor.PulseAll(_gate);
        // Waits at most 2 s for the decoder before the textures are freed.
        _thread.Join(2000);
        lock (_gate)
        {
            foreach (var f in _all) { f.View.Dispose(); f.Texture.Dispose(); }
            _all.Clear();
            _ready.Clear();
            _free.Clear();
            _showing = null;
        }
    }
}
