using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct3D11;
using SynoNia.Core.Streaming;

namespace LorsaLor.Gpu;

/// <summary>
/// Converts the canvas to NV12 on the GPU with the video processor,
/// letterboxed into the output size, reads it back through a small
/// staging ring and hands the latest frame to a writer thread that
/// writes one frame per slot to the sink, repeating the previous frame
/// when no new one has arrived.
/// </summary>
public sealed class OutputPump : IDisposable
{
    /// <summary>
    /// Frames are read back this many pushes after their copy, so the CPU does not wait for the
    /// GPU. The ring holds one more than this.
    /// </summary>
    public const int ReadbackLag = 2;
    readonly GpuDevice _gpu;
    readonly int _w;
    readonly int _h;
    readonly int _fps;
    readonly ID3D11VideoDevice _video;
    readonly ID3D11VideoContext _videoContext;
    readonly ID3D11VideoProcessorEnumerator _enumerator;
    readonly ID3D11VideoProcessor _processor;
    readonly ID3D11Texture2D _nv12;
    readonly ID3D11VideoProcessorOutputView _outView;
    readonly ID3D11Texture2D[] _staging = new ID3D11Texture2D[ReadbackLag + 1];
    readonly Dictionary<nint, ID3D11VideoProcessorInputView> _inViews = [];
    // The frame hand-off: the producer fills the spare buffer and trades
    // it for the latest one; the lock is held for the exchange alone.
    readonly object _handover = new();
    byte[] _spare;
    byte[] _latest;
    bool _hasNew;
    readonly Thread _writer;
    readonly Stream _sink;
    readonly long _start;
    volatile bool _stopping;
    long _pushed;
    double _writeMsTotal;

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWaitableTimerExW(nint attrs, string? name, uint flags, uint access);
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool SetWaitableTimerEx(
        nint timer, ref long due, int period, nint completion, nint arg, nint wakeContext, uint tolerableDelay);
    [DllImport("kernel32")]
    private static extern uint WaitForSingleObject(nint handle, uint ms);
    [DllImport("kernel32")]
    private static extern bool CloseHandle(nint handle);

    public long Written { get; private set; }
    public long Repeated { get; private set; }
    /// <summary>
    /// Counts from slot 2 × fps on, so repeats during start-up are not counted here.
    /// </summary>
    public long RepeatedSteady { get; private set; }   // repeats after the first two seconds
    public long Dropped { get; private set; }
    /// Longest write — a pipe that blocked will show here.
    public double MaxWriteMs { get; private set; }
    public double AvgWriteMs => Written == 0 ? 0 : _writeMsTotal / Written;

    public Exception? WriterError { get; private set; }
    /// <summary>
    /// NV12 is a full-size luma plane plus one interleaved chroma plane at half height. For
    /// 1920×1080 that is 3,110,400 bytes.
    /// </summary>
    public int FrameBytes => _w * _h * 3 / 2;
    public RawRect PictureRect { get; }

    public OutputPump(GpuDevice gpu,
        int canvasWidth, int canvasHeight, int width, int height, int fps,
        Stream sink, long startTimestamp)
    {
        _gpu = gpu;
        _w = width;
        _h = height;
        _fps = fps;
        _sink = sink;
        _start = startTimestamp;

        _video = gpu.Device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = gpu.Context.QueryInterface<ID3D11VideoContext>();
        // BGRA in, NV12 out, Rec.709.
        var desc = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)canvasWidth,
            InputHeight = (uint)canvasHeight,
            OutputWidth = (uint)width,
            OutputHeight = (uint)height,
            Usage = VideoUsage.PlaybackNormal,
        };
        _enumerator = _video.CreateVideoProcessorEnumerator(desc);
        _processor = _video.CreateVideoProcessor(_enumerator, 0);
        _videoContext.VideoProcessorSetStreamColorSpace(_processor, 0,
            new VideoProcessorColorSpace { RGB_Range = 0 }); // full-range input
        _videoContext.VideoProcessorSetOutputColorSpace(_processor,
            new VideoProcessorColorSpace
            {
                YCbCr_Matrix = 1, // BT.709
                Nominal_Range = 1, // ITU 16–235
            });
        // Fit the canvas into the output, centred; bars black.
        var (left, top, placedW, placedH) = StreamSizes.Letterbox(canvasWidth, canvasHeight, width, height);
        PictureRect = new RawRect(left, top, left + placedW, top + placedH);
        _videoContext.VideoProcessorSetStreamDestRect(_processor, 0, true, PictureRect);
        _videoContext.VideoProcessorSetOutputBackgroundColor(_processor, false,
            new VideoColor { Rgba = new VideoColorRgba { R = 0, G = 0, B = 0, A = 1 } });

        _nv12 = gpu.Device.CreateTexture2D(new Texture2DDescription(
            Vortice.DXGI.Format.NV12, (uint)width, (uint)height, 1, 1,
            BindFlags.RenderTarget, ResourceUsage.Default));
        _outView = _video.CreateVideoProcessorOutputView(_nv12, _enumerator,
            new VideoProcessorOutputViewDescription
            {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            });
        for (var i = 0; i < _staging.Length; i++)
            _staging[i] = gpu.Device.CreateTexture2D(new Texture2DDescription(
                Vortice.DXGI.Format.NV12, (uint)width, (uint)height, 1, 1,
                BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));

        _spare = new byte[FrameBytes];
        // Until the first frame arrives, the writer writes black.
        _latest = Black(width, height);

        _writer = new Thread(WriteLoop)
        {
            IsBackground = true,
            Name = "studio output writer",
            Priority = ThreadPriority.AboveNormal,
        };
        _writer.Start();
    }

    static byte[] Black(int w, int h)
    {
        var nv12 = new byte[w * h * 3 / 2];
        // 16 is black in limited-range luma, and 128 is neutral chroma.
        nv12.AsSpan(0, w * h).Fill(16);
        nv12.AsSpan(w * h).Fill(128);
        return nv12;
    }

    public void Push(ID3D11Texture2D canvas)
    {
        if (WriterError is { } err) // a pump that stopped on its own speaks
            throw new IOException("the output stopped: " + err.Message, err);
        // Input views are cached by texture pointer, so each canvas texture gets one view for the
        // life of the pump.
        if (!_inViews.TryGetValue(canvas.NativePointer, out var inView))
            _inViews[canvas.NativePointer] = inView = _video.CreateVideoProcessorInputView(
                canvas, _enumerator, new VideoProcessorInputViewDescription
                {
                    FourCC = 0,
                    ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                });
        _videoContext.VideoProcessorBlt(_processor, _outView, 0, 1,
            new[] { new VideoProcessorStream { Enable = true, InputSurface = inView } });

        var slot = (int)(_pushed % _staging.Length);
        _gpu.Context.CopyResource(_staging[slot], _nv12);

        // Read the copy made ReadbackLag pushes ago, once the ring holds that many.
        if (_pushed >= ReadbackLag) Read(_staging[(_pushed - ReadbackLag) % _staging.Length]);
        _pushed++;
    }

    void Read(ID3D11Texture2D staging)
    {
        var map = _gpu.Context.Map(staging, 0, MapMode.Read);
        try
        {
            var pitch = (int)map.RowPitch;
            for (var y = 0; y < _h; y++)
                Marshal.Copy(map.DataPointer + y * pitch, _spare, y * _w, _w);
            // The chroma plane starts right after _h rows of pitch in the mapped data.
            var uvSrc = map.DataPointer + pitch * _h;
            for (var y = 0; y < _h / 2; y++)
                Marshal.Copy(uvSrc + y * pitch, _spare, _w * _h + y * _w, _w);
        }
        finally { _gpu.Context.Unmap(staging, 0); }

        lock (_handover)
        {
            // A frame not yet taken by the writer is overwritten and counted as dropped.
            if (_hasNew) Dropped++;
            (_latest, _spare) = (_spare, _latest); // trade: no allocation
            _hasNew = true;
        }
    }

    void WriteLoop()
    {
        // A high-resolution waitable timer paces the loop; Thread.Sleep's
        // ~15 ms periods jitter a 60 fps cadence by themselves. Every slot
        // is written (repeated when there is no new frame yet).
        var timer = CreateWaitableTimerExW(nint.Zero, null, 0x00000002, 0x001F0003);
        // This is the writer's own buffer. It is traded with _latest, so the buffer being written
        // is never the one Read fills.
        var toWrite = Black(_w, _h);
        var period = (double)System.Diagnostics.Stopwatch.Frequency / _fps;

        try
        {
            long absolute = 0;
            bool read;
            while (!_stopping)
            {
                // Each slot is due ReadbackLag slots after its own time,
                // the depth of the readback ring.
                var due = _start + (long)((absolute + ReadbackLag + 0.5) * period);
                var wait100Ns = (due - System.Diagnostics.Stopwatch.GetTimestamp())
                    * 10_000_000 / System.Diagnostics.Stopwatch.Frequency;
                if (wait100Ns > 0)
                {
                    // A negative due time is relative, in 100 ns units.
                    long relative = -wait100Ns;
                    SetWaitableTimerEx(timer, ref relative, 0, 0, 0, 0, 0);
                    // The 1 s cap keeps a missed wake from stalling the loop.
                    WaitForSingleObject(timer, 1000);
                }
                if (_stopping) break;

                lock (_handover)
                {
                    read = _hasNew;
                    // With no new frame, toWrite still holds the last frame taken, and that
                    // frame is written again.
                    if (read) { (_latest, toWrite) = (toWrite, _latest); _hasNew = false; }
                }
                // With no new frame, toWrite still holds the last frame taken, and that frame
                // is written again. Slot 0 is not counted as a repeat.
                if (!read && absolute > 0) // slot-0 gap is the preroll
                {
                    Repeated++;
                    if (absolute > 2 * _fps) RepeatedSteady++;
                }

                var w0 = System.Diagnostics.Stopwatch.GetTimestamp();
                // A blocking sink delays later slots. The loop then writes those slots back to
                // back until it catches up with the clock.
                _sink.Write(toWrite, 0, toWrite.Length);
                var writeMs = System.Diagnostics.Stopwatch.GetElapsedTime(w0).TotalMilliseconds;
                _writeMsTotal += writeMs;
                MaxWriteMs = Math.Max(MaxWriteMs, writeMs);
                Written++;
                absolute++;
            }
            _sink.Flush();
        }
        catch (Exception e)
        {
            // Stored and not rethrown. The next Push raises it on the producer's thread.
            WriterError = e;
        }
        finally
        {
            CloseHandle(timer);
        }
    }

    /// Reads out the frames still in the staging ring, waits one frame
    /// period so the writer can take the last one, then stops the writer.
    public void Finish()
    {
        // Only frames still in the ring are read. That is up to ReadbackLag of them, or fewer if
        // fewer were ever pushed.
        var first = _pushed - ReadbackLag;
        for (var seq = Math.Max(0, first); seq < _pushed; seq++)
            Read(_staging[seq % _staging.Length]);

        // One frame period plus 5 ms, e.g. 38 ms at 30 fps. Frames read back to back here can
        // still replace each other before the writer takes them.
        System.Threading.Thread.Sleep(1000 / Math.Max(1, _fps) + 5);
        _stopping = true;
        _writer.Join(5000);
    }

    public void Dispose()
    {
        _stopping = true;
        // The writer is stopped first so it no longer uses the sink. The GPU objects are released
        // after that.
        _writer.Join(2000);
        foreach (var view in _inViews.Values) view.Dispose();
        foreach (var staging in _staging) staging.Dispose();
        _outView.Dispose();
        _nv12.Dispose();
        _processor.Dispose();
        _enumerator.Dispose();
        _videoContext.Dispose();
        _video.Dispose();
    }
}
