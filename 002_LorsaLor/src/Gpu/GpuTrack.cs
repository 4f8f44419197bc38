using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SynoNia.Core.Streaming;
using Vortice.Direct3D11;
using static Vortice.Direct3D11.D3D11;

namespace LorsaLor.Gpu;

/// One rung of the encoded ladder: a video processor that scales the
/// full-resolution canvas into an NVENC input texture - on the GPU, no CPU
/// round-trip - and a writer thread that does no encoding work itself: Take
/// collects packets on the studio's thread, the writer muxes them into a
/// transport stream and hands them to the caller's sink.
internal sealed class GpuTrack : IDisposable
{
    private const long Base90 = 90000L;

    public GpuEncodeTrack Spec { get; }
    readonly GpuDevice _gpu;
    nint _enc;
    readonly ID3D11VideoDevice _video;
    readonly ID3D11VideoContext _videoContext;
    readonly ID3D11VideoProcessorEnumerator _enumerator;
    readonly ID3D11VideoProcessor _processor;
    readonly Dictionary<nint, ID3D11VideoProcessorInputView> _inViews = [];
    readonly Dictionary<nint, (ID3D11Texture2D Tex, ID3D11VideoProcessorOutputView View)> _outViews = [];

    readonly long _dur90;
    long _outCount;
    long _firstPts = -1;
    readonly Queue<long> _inputs = new();   // pts per encoded frame, in order

    readonly BlockingCollection<(byte[] Data, long Pts, long Dts, bool Key)> _queue;
    Thread? _writer;
    Stream? _sink;
    public long Submitted { get; private set; }
    public long Dropped { get; private set; }
    public Exception? WriterError { get; private set; }
    /// The encoder's last complaint, once an encode call has failed: "16
    /// dropped" with nothing behind it is not an answer someone can act on.
    public string? EncodeError { get; private set; }

    /// The packet queue holds about four seconds of the track's frames, and
    /// never fewer than eight.
    public GpuTrack(GpuDevice gpu, int canvasWidth, int canvasHeight, GpuEncodeTrack t)
    {
        _gpu = gpu;
        Spec = t;
        // Frame duration in 90 kHz ticks: a 60 fps canvas with divisor 2 gives 90000·2/60 = 3000.
        _dur90 = Base90 * Math.Max(1, t.FpsDivisor) / Math.Max(1, t.Fps);
        _queue = new BlockingCollection<(byte[], long, long, bool)>(
            Math.Max(8, t.TrackFps * 4));

        var cfg = new NvencNative.Config
        {
            Width = t.Width, Height = t.Height,
            FpsNum = t.TrackFps, FpsDen = 1,
            Codec = t.Codec == StreamCodec.Hevc ? 1 : 0,
            Kbps = t.Kbps, MaxKbps = t.MaxKbps, BufKbps = t.BufKbps,
            Vbr = t.Vbr ? 1 : 0,
            BFrames = t.BFrames, Preset = t.Preset, Tuning = t.Tuning,
            Lookahead = t.Lookahead, Multipass = t.Multipass,
            Aq = t.Aq ? 1 : 0, NoScenecut = t.NoScenecut ? 1 : 0,
            Profile = t.Profile,
            PoolSize = t.BFrames + t.Lookahead + 6,
            Delay = t.BFrames + t.Lookahead + 3,
        };
        var err = new byte[512];
        var rc = NvencNative.melvitra_nvenc_open(gpu.Device.NativePointer, ref cfg, out _enc, err, err.Length);
        if (rc != 0 || _enc == nint.Zero)
        {
            var msg = System.Text.Encoding.ASCII.GetString(err).TrimEnd('\0');
            // The native side writes a NUL-terminated ASCII message into err; with none, the
            // status code is reported.
            throw new InvalidOperationException(string.IsNullOrEmpty(msg) ? $"NVENC status {rc}" : msg);
        }
        try
        {
            _video = gpu.Device.QueryInterface<ID3D11VideoDevice>();
            _videoContext = gpu.Context.QueryInterface<ID3D11VideoContext>();
            _enumerator = _video.CreateVideoProcessorEnumerator(new VideoProcessorContentDescription
            {
                InputFrameFormat = VideoFrameFormat.Progressive,
                InputWidth = (uint)canvasWidth, InputHeight = (uint)canvasHeight,
                OutputWidth = (uint)t.Width, OutputHeight = (uint)t.Height,
                Usage = VideoUsage.PlaybackNormal,
            });
            _processor = _video.CreateVideoProcessor(_enumerator, 0);

            // Full-range RGB in, BT.709 limited-range YCbCr out.
            _videoContext.VideoProcessorSetStreamColorSpace(_processor, 0, new VideoProcessorColorSpace { RGB_Range = 0 });
            _videoContext.VideoProcessorSetOutputColorSpace(_processor, new VideoProcessorColorSpace { YCbCr_Matrix = 1, Nominal_Range = 1 });

            // The scaled canvas keeps its aspect inside the rung; the background fills the bars
            // black.
            var (bx, by, bw, bh) = StreamSizes.Letterbox(canvasWidth, canvasHeight, t.Width, t.Height);
            _videoContext.VideoProcessorSetStreamDestRect(_processor, 0, true,
                new Vortice.RawRect(bx, by, bx + bw, by + bh));
            _videoContext.VideoProcessorSetOutputBackgroundColor(_processor, false,
                new VideoColor { Rgba = new VideoColorRgba { R = 0, G = 0, B = 0, A = 1 } });
        }
        catch
        {
            // On any video-processor failure the already opened encoder is closed so the handle
            // does not leak, and _enc is zeroed so Encode and Finish do nothing.
            NvencNative.melvitra_nvenc_close(_enc);
            _enc = 0;
            throw;
        }
    }

    public void Start(Stream sink)
    {
        _sink = sink;
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "studio encoded " + Spec.Height + "p",
            Priority = ThreadPriority.AboveNormal };
        _writer.Start();
    }

    /// Convert and encode canvas slot n, if the rung divides this slot (a
    /// 1080/30 rung of a 60 fps canvas skips the odd ones). PTS follows the
    /// canvas clock.
    public unsafe void Encode(ID3D11Texture2D canvas, long slot, bool key)
    {
        if (_enc == nint.Zero) return;
        if (slot % Spec.FpsDivisor != 0) return;

        var surface = NvencNative.melvitra_nvenc_input(_enc);
        if (surface == nint.Zero)
        {
            // No input surface: count the slot dropped and still collect
            // whatever packets are ready.
            Dropped++;
            Take();
            return;
        }

        // NVENC hands out a fixed pool of surfaces, so output views are built once per surface
        // pointer and reused.
        if (!_outViews.TryGetValue(surface, out var outView))
        {
            var tex = new ID3D11Texture2D(surface);
            // The wrapper does not own the native pointer, so an extra reference balances its
            // Dispose.
            tex.AddRef();   // the wrapper's own reference, released on Dispose
            var view = _video.CreateVideoProcessorOutputView(tex, _enumerator, new VideoProcessorOutputViewDescription
            {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            });
            outView = (tex, view);
            _outViews[surface] = outView;
        }
        // Input views are cached per canvas texture; a canvas that changes pointer gets a new view
        // and the old one lives until Dispose.
        if (!_inViews.TryGetValue(canvas.NativePointer, out var inView))
            _inViews[canvas.NativePointer] = inView = _video.CreateVideoProcessorInputView(canvas, _enumerator,
                new VideoProcessorInputViewDescription
                {
                    ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                });

        _videoContext.VideoProcessorBlt(_processor, outView.View, 0, 1, new[]
        {
            new VideoProcessorStream { Enable = true, InputSurface = inView },
        });

        // Starts one second in, 90000, so the B-frame DTS stepped back below stays positive: slot
        // 30 of a 60 fps canvas gives 90000 + 45000 = 135000.
        var pts = Base90 + slot * Base90 / Spec.Fps;      // the canvas clock, not the track's own rate
        var rc = NvencNative.melvitra_nvenc_encode(_enc, pts, key ? 1 : 0);
        if (rc != 0)
        {
            // The failed frame never entered the encoder, so its pts is not queued and DTS
            // ordering stays aligned with the packets.
            EncodeError = NvencNative.Error(_enc);
            Dropped++;
            return;
        }
        if (_firstPts < 0) _firstPts = pts;
        _inputs.Enqueue(pts);
        Submitted++;
        Take();
    }

    void Take(bool drain = false)
    {
        while (_enc != nint.Zero && NvencNative.melvitra_nvenc_packet(_enc, drain ? 1 : 0, out var p, out var size,
            out var pts, out var key) == 1)
        {
            // The first BFrames packets get a DTS stepped back from the first
            // PTS; after that DTS follows the input order.
            long dts = _outCount < Spec.BFrames
                ? _firstPts - (Spec.BFrames - _outCount) * _dur90
                : _inputs.Count > 0 ? _inputs.Dequeue() : pts;
            if (dts > pts) dts = pts;   // DTS never after PTS
            _outCount++;
            var data = new byte[size];
            Marshal.Copy(p, data, 0, size);
            // The queue is bounded; when the writer falls behind, a packet is dropped rather than
            // blocking the studio thread.
            if (!_queue.TryAdd((data, pts, dts, key != 0)))
                Dropped++;
        }
    }

    void WriteLoop()
    {
        var mux = new TsMuxer(Spec.Codec);
        var buf = new MemoryStream(1 << 20);
        try
        {
            // Ends only after CompleteAdding and the backlog is empty; the buffer is reused per
            // packet to avoid a fresh allocation each time.
            foreach (var f in _queue.GetConsumingEnumerable())
            {
                buf.SetLength(0);
                mux.Write(buf, f.Data, f.Pts, f.Dts, f.Key);
                _sink!.Write(buf.GetBuffer(), 0, (int)buf.Length);
            }
            _sink!.Flush();
        }
        catch (Exception e) { WriterError = e; }
    }

    /// Flush the encoder (its frames become packets), stop taking new ones,
    /// let the writer finish its backlog.
    public void Finish()
    {
        if (_enc == nint.Zero) return;
        // Drain mode pulls out the frames held for B-frames and lookahead; errors here are ignored
        // so shutdown still proceeds.
        try { NvencNative.melvitra_nvenc_finish(_enc); Take(drain: true); } catch { }
        _queue.CompleteAdding();
        // Waits at most 3 s for the writer; a slow sink may leave the thread running in the
        // background.
        _writer?.Join(3000);
    }

    public void Dispose()
    {
        if (!_queue.IsAddingCompleted) _queue.CompleteAdding();
        _writer?.Join(2000);
        foreach (var v in _inViews.Values) v.Dispose();
        // Views go before the textures they reference, and all of them before the encoder that
        // owns the surfaces is closed.
        foreach (var (tex, view) in _outViews.Values) { view.Dispose(); tex.Dispose(); }
        _inViews.Clear();
        _outViews.Clear();
        if (_enc != nint.Zero)
        {
            NvencNative.melvitra_nvenc_close(_enc);
            _enc = nint.Zero;
        }
        _processor?.Dispose();
        _enumerator?.Dispose();
        _videoContext?.Dispose();
        _video?.Dispose();
    }
}

// The native NVENC wrapper.
internal static class NvencNative
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Config
    {
        public int Width, Height, FpsNum, FpsDen;
        public int Codec;                                              // 0 H.264, 1 HEVC
        public int Kbps, MaxKbps, BufKbps, Vbr;
        public int BFrames, Preset, Tuning, Lookahead, Multipass;
        public int Aq, NoScenecut, Profile;
        public int PoolSize, Delay;
    }

    [DllImport("MelvitraNvenc", CallingConvention = CallingConvention.Cdecl)]
    public static extern int melvitra_nvenc_open(nint device, ref Config c, out nint enc, byte[] err, int errLen);
    [DllImport("MelvitraNvenc", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint melvitra_nvenc_input(nint enc);
    [DllImport("MelvitraNvenc", CallingConvention = CallingConvention.Cdecl)]
    public static extern int melvitra_nvenc_encode(nint enc, long pts, int forceIdr);
    [DllImport("MelvitraNvenc", CallingConvention = CallingConvention.Cdecl)]
    public static extern int melvitra_nvenc_packet(nint enc, int drain, out nint data, out int size, out long pts, out int key);
    [DllImport("MelvitraNvenc", CallingConvention = CallingConvention.Cdecl)]
    public static extern int melvitra_nvenc_finish(nint enc);
    [DllImport("MelvitraNvenc", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint melvitra_nvenc_error(nint enc);
    /// The encoder's last complaint ("" when none).
    public static string Error(nint enc) => Marshal.PtrToStringAnsi(melvitra_nvenc_error(enc)) ?? "";
    [DllImport("MelvitraNvenc", CallingConvention = CallingConvention.Cdecl)]
    public static extern void melvitra_nvenc_close(nint enc);
}
