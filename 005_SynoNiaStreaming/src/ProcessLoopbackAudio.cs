using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using SynoNia.Core.Streaming;

namespace SynoNia.Streaming;

// What this machine plays - or everything except what the pinned application plays - taken through
// Windows' per-process loopback and handed to FFmpeg as a pipe of float32 stereo at 48 kHz.
// Setup runs on its own MTA thread; a failure there is thrown from the constructor.
public sealed partial class ProcessLoopbackAudio : IStreamAudio
{
    private const int Rate = 48000;
    private const int Channels = 2;
    private const int BytesPerFrame = Channels * 4;

    // the virtual device that process loopback is activated on
    private const string VirtualDevice = "VAD\\Process_Loopback";

    private IAudioClient? _client;
    private IAudioCaptureClient? _capture;
    private Exception? _setupError;

    private readonly int _processId;
    private readonly bool _include;
    private readonly string _name;
    private readonly NamedPipeServerStream _pipe;
    private readonly Thread _reader, _writer;
    private readonly ManualResetEventSlim _ready = new(false), _go = new(false);
    private readonly EventWaitHandle _packetReady = new(false, EventResetMode.AutoReset);
    private readonly ConcurrentQueue<byte[]> _captured = new();
    private volatile bool _stopping, _connected;
    private long _queuedBytes;

    public AudioInput Input { get; }
    public string DeviceName => _include
        ? "Only " + _name + " (and what it started)"
        : "This PC without the app's own sound (voice chat stays out of the stream)";

    // exclude: the whole system minus the pinned application's own audio process; include: only it
    public ProcessLoopbackAudio(int processId, bool include = false, string label = "")
    {
        _processId = processId;
        _include = include;
        _name = label.Length > 0 ? label : "process " + processId;
        // A fresh GUID makes each instance's pipe name unique, so two captures never clash.
        var pipeName = "rentatro-audio-" + Guid.NewGuid().ToString("N");
        _pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 0, 1 << 20);
        Input = new AudioInput(@"\\.\pipe\" + pipeName, Rate, Channels, "f32le");

        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "stream-audio-capture", Priority = ThreadPriority.AboveNormal };
        // COM activation and the audio client live on this MTA thread. No message pump is needed
        // for the completion callback.
        _reader.SetApartmentState(ApartmentState.MTA);
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "stream-audio-pipe" };

        _reader.Start();
        // Eight seconds leaves room for Activate's own five-second wait, so a slow Windows answer
        // normally surfaces as that setup error rather than this timeout. Setting _go lets the
        // reader thread leave instead of waiting forever.
        if (!_ready.Wait(TimeSpan.FromSeconds(8))) { _stopping = true; _go.Set(); _pipe.Dispose(); throw new TimeoutException("Windows did not set up process loopback in time"); }
        if (_setupError is not null) { _stopping = true; _go.Set(); _pipe.Dispose(); throw _setupError; }
    }

    private void SetUp()
    {
        _client = Activate(_processId, _include);

        // WAVEFORMATEX, 32-bit float at 48 kHz stereo; AUTOCONVERTPCM and SRC so whatever the device
        // renders in reaches FFmpeg as asked
        var fmt = Marshal.AllocHGlobal(18);
        try
        {
            Marshal.WriteInt16(fmt, 0, 3);                 // WAVE_FORMAT_IEEE_FLOAT
            Marshal.WriteInt16(fmt, 2, Channels);
            Marshal.WriteInt32(fmt, 4, Rate);
            // Average bytes per second: 48000 * 8 = 384000.
            Marshal.WriteInt32(fmt, 8, Rate * BytesPerFrame);
            Marshal.WriteInt16(fmt, 12, BytesPerFrame);
            Marshal.WriteInt16(fmt, 14, 32);
            // cbSize of 0, since plain WAVEFORMATEX carries no extra bytes.
            Marshal.WriteInt16(fmt, 16, 0);
            // AUTOCONVERTPCM | SRC_DEFAULT_QUALITY | EVENTCALLBACK | LOOPBACK
            Marshal.ThrowExceptionForHR(_client.Initialize(0, 0x80000000u | 0x08000000u | 0x00040000u | 0x00020000u, 200000, 0, fmt, IntPtr.Zero));
        }
        finally { Marshal.FreeHGlobal(fmt); }

        // Windows signals this auto-reset event whenever a packet is ready. The same handle must
        // stay open while capture runs.
        Marshal.ThrowExceptionForHR(_client.SetEventHandle(_packetReady.SafeWaitHandle.DangerousGetHandle()));
        var iid = typeof(IAudioCaptureClient).GUID;
        Marshal.ThrowExceptionForHR(_client.GetService(ref iid, out var svc));
        _capture = (IAudioCaptureClient)svc;
    }

    public void Start()
    {
        _go.Set();          // capture starts only once the consumer can take the packets
        _writer.Start();    // and the pipe is opened once FFmpeg is about to read it
    }

    private void ReadLoop()
    {
        try { SetUp(); }
        catch (Exception ex) { _setupError = ex; }
        // Set even on failure, so the constructor sees _setupError at once instead of waiting out
        // the timeout.
        _ready.Set();
        if (_setupError is not null || _client is null || _capture is null) return;

        var client = _client;
        var capture = _capture;
        try
        {
            // Capture waits for Start, so no sound is taken before anyone can use it.
            _go.Wait();
            if (_stopping) return;
            Marshal.ThrowExceptionForHR(client.Start());
            while (!_stopping)
            {
                // The 100 ms limit lets _stopping be seen even when no packet event arrives.
                _packetReady.WaitOne(100);
                while (!_stopping && capture.GetNextPacketSize(out var frames) == 0 && frames > 0 &&
                       capture.GetBuffer(out var data, out var got, out var flags, out _, out _) == 0)
                {
                    // Copied out because the memory from GetBuffer belongs to Windows again once
                    // ReleaseBuffer runs.
                    var buf = new byte[got * BytesPerFrame];
                    if ((flags & 2u) == 0 && got > 0)     // AUDCLNT_BUFFERFLAGS_SILENT leaves the buffer zeroed
                        Marshal.Copy(data, buf, 0, buf.Length);
                    capture.ReleaseBuffer(got);
                    // The cap is 48000 * 8 * 2 = 768000 bytes, about two seconds of sound. Packets
                    // are still released to Windows before they are dropped, so capture keeps its
                    // pace. Nothing is queued before the pipe is connected, so FFmpeg never starts
                    // with a backlog.
                    if (!_connected || Interlocked.Read(ref _queuedBytes) > Rate * BytesPerFrame * 2) continue; // FFmpeg not here yet, or it has stalled - its sound goes, not its timing
                    _captured.Enqueue(buf);
                    Interlocked.Add(ref _queuedBytes, buf.Length);
                }
            }
        }
        catch (Exception ex) { if (!_stopping) Log?.Invoke("audio capture: " + ex.Message); }
        finally
        {
            // Each release is tried alone, so one failure does not skip the others.
            try { client.Stop(); } catch { }
            try { Marshal.ReleaseComObject(capture); } catch { }
            try { Marshal.ReleaseComObject(client); } catch { }
        }
    }

    // Everything into the pipe is held to the sound clock: captured audio is written as it arrives, a
    // gap is filled with silence, and audio that arrives after its moment has passed is left out.
    private void WriteLoop()
    {
        try
        {
            using var open = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            _pipe.WaitForConnectionAsync(open.Token).GetAwaiter().GetResult();
            // From here on the reader queues packets. Before it, they are discarded.
            _connected = true;

            var clock = Stopwatch.StartNew();
            var sound = new SoundClock(Rate);
            long sent = 0;
            long lateReported = 0;
            var lastReport = TimeSpan.FromMinutes(-1);
            while (!_stopping)
            {
                if (_captured.TryDequeue(out var buf))
                {
                    // The counter goes down before the timing check, so it keeps matching what is
                    // queued even when a packet is left out.
                    Interlocked.Add(ref _queuedBytes, -buf.Length);
                    var frames = buf.Length / BytesPerFrame;
                    // Frames whose moment has passed are dropped whole, because silence has
                    // already filled their place.
                    if (!sound.Fits(sent, frames, sound.Due(clock.ElapsedMilliseconds)))
                    { LeftOutBytes += buf.Length; continue; }   // already late; silence stood in for it
                    _pipe.Write(buf, 0, buf.Length);
                    sent += frames;
                    BytesWritten += buf.Length;
                    continue;
                }

                // Silence is written only for the gap the sound clock says is due beyond the
                // frames already sent.
                var lost = sound.Silence(sent, sound.Due(clock.ElapsedMilliseconds));
                if (lost > 0)
                {
                    var quiet = new byte[lost * BytesPerFrame];
                    _pipe.Write(quiet, 0, quiet.Length);
                    sent += lost;
                    BytesWritten += quiet.Length;
                    SilenceBytes += quiet.Length;
                }
                // reported at most once a minute, and only when something was left out
                if (LeftOutBytes > lateReported && clock.Elapsed - lastReport >= TimeSpan.FromMinutes(1))
                {
                    // For example, 38400 left-out bytes / 384000 bytes per second * 1000 = 100 ms.
                    Log?.Invoke($"audio: {(LeftOutBytes - lateReported) * (long)1000 / (Rate * BytesPerFrame)} ms of sound came late (silence had stood in for it) and was left out, so the stream's sound stays in time");
                    lateReported = LeftOutBytes;
                    lastReport = clock.Elapsed;
                }
                // When nothing is queued, the writer checks again every 10 ms, which also sets how
                // often silence is topped up.
                Thread.Sleep(10);
            }
        }
        catch (OperationCanceledException) { Log?.Invoke("audio: FFmpeg never opened the audio pipe"); }
        catch (IOException) { }                  // FFmpeg closed the pipe - the stream is over
        catch (ObjectDisposedException) { }
        catch (Exception ex) { if (!_stopping) Log?.Invoke("audio: " + ex.Message); }
        finally { _connected = false; }
    }

    public long BytesWritten { get; private set; }
    // what went out as silence to fill gaps in the captured sound
    public long SilenceBytes { get; private set; }
    // captured sound that arrived once its own moment had passed, and was left out
    public long LeftOutBytes { get; private set; }
    public event Action<string>? Log;

    public void Dispose()
    {
        _stopping = true;
        try { _go.Set(); _packetReady.Set(); } catch { }
        // Disposing the pipe also makes a blocked Write fail, which ends WriteLoop through its
        // IOException or ObjectDisposedException catch.
        try { _pipe.Dispose(); } catch { }   // unblocks a pending WaitForConnectionAsync
        // The wait is bounded, so Dispose cannot hang. The reader's finally stops and releases the
        // COM objects on its own thread.
        try { if (_reader.IsAlive) _reader.Join(800); } catch { }
        try { _packetReady.Dispose(); } catch { }
    }

    // Activates an audio client on the process loopback virtual device, with the loopback parameters
    // passed as a VT_BLOB PROPVARIANT.
    private static IAudioClient Activate(int processId, bool include)
    {
        // Layout is three 32-bit fields: a target mode of 1, the process id, and 0 for include or
        // 1 for exclude.
        var param = Marshal.AllocHGlobal(12);    // HOST_PROCESS_ID, pid, include(0)/exclude(1)
        var blob = Marshal.AllocHGlobal(24);     // PROPVARIANT holding the params structure above
        try
        {
            Marshal.WriteInt32(param, 0, 1);
            Marshal.WriteInt32(param, 4, processId);
            Marshal.WriteInt32(param, 8, include ? 0 : 1);
            // Unused PROPVARIANT bytes must be zero.
            for (int i = 0; i < 24; i++) Marshal.WriteByte(blob, i, 0);
            Marshal.WriteInt16(blob, 0, 65);                 // VT_BLOB pointing at the params structure above
            // The blob's byte count sits at offset 8 and its pointer at offset 16, the 64-bit
            // PROPVARIANT layout. Param must stay alive until activation has finished, which the
            // wait below ensures before finally frees it.
            Marshal.WriteInt32(blob, 8, 12);
            Marshal.WriteIntPtr(blob, 16, param);

            var handler = new CompletionHandler();
            var iid = typeof(IAudioClient).GUID;
            // The completion can arrive on another thread, which is why the handler is agile.
            Marshal.ThrowExceptionForHR(ActivateAudioInterfaceAsync(VirtualDevice, ref iid, blob, handler, out var operation));
            if (!handler.Finished.WaitOne(TimeSpan.FromSeconds(5)))
                throw new TimeoutException("Windows did not answer the request for process loopback");
            // GetActivateResult reports whether the call itself worked, and status reports whether
            // activation worked. Both must succeed.
            Marshal.ThrowExceptionForHR(operation.GetActivateResult(out var status, out var obj));
            Marshal.ThrowExceptionForHR(status);
            return (IAudioClient)(obj ?? throw new InvalidOperationException("no audio client"));
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
            Marshal.FreeHGlobal(param);
        }
    }

    // agile, so the activation may call it from its own thread
    private sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public ManualResetEvent Finished { get; } = new(false);
        /// <summary>
        /// Returning 0 is S_OK. Only the event is set here, and the result is read by the waiting
        /// thread.
        /// </summary>
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation) { Finished.Set(); return 0; }
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        ref Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    // GUIDs and vtable order as in the Windows SDK (activateaudiointerface.h, audioclient.h)
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        /// <summary>
        /// Methods must keep exactly this order, because COM calls them by vtable slot and not by
        /// name.
        /// </summary>
        [PreserveSig] int Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity, nint format, nint audioSessionGuid);
        [PreserveSig] int GetBufferSize(out uint bufferFrames);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint padding);
        [PreserveSig] int IsFormatSupported(int shareMode, nint format, out nint closestMatch);
        [PreserveSig] int GetMixFormat(out nint format);
        [PreserveSig] int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(nint eventHandle);
        [PreserveSig] int GetService(ref Guid riid, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] out object service);
    }

    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        /// <summary>
        /// Flags bit 2 is AUDCLNT_BUFFERFLAGS_SILENT, which is tested in ReadLoop.
        /// </summary>
        [PreserveSig] int GetBuffer(out nint data, out uint framesToRead, out uint flags, out ulong devicePosition, out ulong qpcPosition);
        [PreserveSig] int ReleaseBuffer(uint framesRead);
        [PreserveSig] int GetNextPacketSize(out uint framesInNextPacket);
    }

    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        [PreserveSig] int GetActivateResult(out int activateResult, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig] int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
    }
}
