using System.IO;
using Vortice.Direct3D11;
using SynoNia.Core.Streaming;

namespace LorsaLor.Gpu;

/// <summary>
/// One output, any number of encodes. Every track encodes the same
/// canvas for each slot, each with its own size and keyframe interval,
/// against one shared clock. Slots the clock has already passed when a
/// canvas arrives are filled by repeating that canvas.
/// </summary>
public sealed class GpuOutput : IDisposable
{
    readonly int _fps;
    // Every track shares one clock and one slot count.
    readonly List<GpuTrack> _tracks = [];
    public long Written { get; private set; }
    public long Repeated { get; private set; }
    public long Dropped => _tracks.Sum(t => t.Dropped);
    public string Describe => string.Join(" + ", _tracks.Select(t => t.Spec.Describe));

    public GpuOutput(GpuDevice gpu,
        int canvasWidth, int canvasHeight, IReadOnlyList<GpuEncodeTrack> tracks)
    {
        // The first track's rate sets the shared clock; the other tracks' rates are not consulted.
        // Zero or less becomes 1.
        _fps = Math.Max(1, tracks[0].Fps);
        try
        {
            foreach (var track in tracks) _tracks.Add(new GpuTrack(gpu, canvasWidth, canvasHeight, track));
        }
        catch
        {
            // Disposes the tracks built so far, so a failure on a later track does not leak the
            // earlier ones.
            Dispose();
            throw;
        }
    }

    long _start;
    long _next;
    bool _started;

    public void Start(IReadOnlyList<Stream> sinks, long startTimestamp)
    {
        for (var i = 0; i < _tracks.Count; i++) _tracks[i].Start(sinks[i]);
        _start = startTimestamp;
        _next = 0;
        _started = true;
    }

    /// <summary>
    /// Encodes the slots the clock has reached. Slots passed without a
    /// push repeat the current canvas, at most two seconds of them.
    /// </summary>
    public void Push(ID3D11Texture2D canvas)
    {
        if (!_started) return;
        // A track that stopped on its own must not fail silently.
        foreach (var t in _tracks)
        {
            if (t.WriterError is { } e) throw new IOException("the output stopped: " + e.Message, e);
            if (t.EncodeError is { } ee) throw new IOException("NVENC: " + ee);
        }
        var now = System.Diagnostics.Stopwatch.GetElapsedTime(_start).TotalSeconds * _fps;
        if (now < _next - 0.5) return; // next slot not reached yet
        // Slots more than half a slot overdue count as missed. The cap keeps a long stall from
        // flooding the encoders: at 30 fps at most 60 repeats, and the clock stays behind
        // afterwards.
        var behind = Math.Min((long)(now - _next - 0.5), _fps * 2L);
        for (long i = 0; i < behind; i++)
        {
            EncodeSlot(canvas);
            Repeated++;
        }
        EncodeSlot(canvas);
    }

    void EncodeSlot(ID3D11Texture2D canvas)
    {
        var slot = _next++;
        // A keyframe falls on every slot that is a multiple of KeyintSec × fps, e.g. every 60th
        // slot for 2 s at 30 fps. Slot 0 is always a keyframe.
        foreach (var t in _tracks) t.Encode(canvas, slot, slot % (Math.Max(1, t.Spec.KeyintSec) * _fps) == 0);
        Written++;
    }

    public void Dispose()
    {
        // Every track is finished before any is disposed, and one failure does not stop the
        // others.
        foreach (var t in _tracks) try { t.Finish(); } catch { /* keep the file as much as possible */ }
        foreach (var t in _tracks) try { t.Dispose(); } catch { }
        _tracks.Clear();
    }
}
