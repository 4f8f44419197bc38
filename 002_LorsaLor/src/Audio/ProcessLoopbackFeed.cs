using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using SynoNia.Core.Studio;
using SynoNia.Streaming;

namespace LorsaLor.Audio;

/// <summary>
/// Hears one application's sound and not the whole desk. Windows makes this a request: activate a pseudo
/// device with VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK and name a process id, and a capture endpoint opens
/// that plays only that process. Built by hand because nothing in .NET will do it, and the IAudioClient
/// you get is an ordinary WASAPI client — Initialize it (loopback, float, 48 kHz stereo, event driven),
/// hand it the packet event, pull what it delivers.
/// </summary>
public sealed partial class ProcessLoopbackFeed : RingFeed
{
    public override string Name { get; }

    /// <summary>
    /// Two 32-bit float channels: 4 bytes times 2 per frame.
    /// </summary>
    private const int BytesPerFrame = 8;
    private readonly ManualResetEventSlim _ready = new();
    private readonly EventWaitHandle _packetReady = new(false, EventResetMode.AutoReset);
    private readonly int _pid;
    private readonly bool _include;
    private readonly Thread _thread;
    private volatile bool _stopping;
    private Exception _setupError;

    public ProcessLoopbackFeed(int processId, bool include, string name)
    {
        _pid = processId; _include = include; Name = name;
        _thread = new Thread(Run) { IsBackground = true, Name = "studio loopback " + name, Priority = ThreadPriority.AboveNormal };
        // COM calls on this thread need a multithreaded apartment; the completion is called from
        // another thread.
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
        // If setup takes over 8 seconds the worker is told to stop and the caller sees a timeout.
        if (!_ready.Wait(TimeSpan.FromSeconds(8))) { _stopping = true; throw new TimeoutException("Windows did not set up process loopback in time"); }
        // A setup failure on the worker is rethrown here, on the constructing thread.
        if (_setupError != null) throw _setupError;
    }

    private void Run()
    {
        IAudioClient client = null;
        IAudioCaptureClient capture = null;
        try
        {
            client = Activate(_pid, _include);

            // WAVEFORMATEX: 32 bit float, 48 kHz, 2 ch
            var fmt = Marshal.AllocHGlobal(18);
            try
            {
                Marshal.WriteInt16(fmt, 0, 3);                          // WAVE_FORMAT_IEEE_FLOAT
                Marshal.WriteInt16(fmt, 2, AudioFormat.Channels);        // channels
                Marshal.WriteInt32(fmt, 4, AudioFormat.Rate);
                // 48000 frames times 8 bytes gives 384000 bytes per second.
                Marshal.WriteInt32(fmt, 8, AudioFormat.Rate * BytesPerFrame);   // bytes per second
                Marshal.WriteInt16(fmt, 12, BytesPerFrame);             // block align
                Marshal.WriteInt16(fmt, 14, 32);                        // bits
                Marshal.WriteInt16(fmt, 16, 0);                         // extra size
                Marshal.ThrowExceptionForHR(client.Initialize(
                    0 /*AUDCLNT_SHAREMODE_SHARED*/,
                    0x00020000 /*LOOPBACK*/ | 0x00040000 /*EVENTCALLBACK*/ | 0x80000000 /*AUTOCONVERTPCM*/ | 0x08000000 /*SRC_DEFAULT_QUALITY*/,
                    200000, 0, fmt, IntPtr.Zero));
            }
            finally { Marshal.FreeHGlobal(fmt); }
            // Packets are signalled on this auto-reset event, so each wake handles one
            // notification.
            Marshal.ThrowExceptionForHR(client.SetEventHandle(_packetReady.SafeWaitHandle.DangerousGetHandle()));
            var iidCapture = typeof(IAudioCaptureClient).GUID;
            Marshal.ThrowExceptionForHR(client.GetService(ref iidCapture, out object svc));
            capture = (IAudioCaptureClient)svc;
            Marshal.ThrowExceptionForHR(client.Start());
        }
        catch (Exception ex) { _setupError = ex; _ready.Set(); Release(client, capture); return; }
        _ready.Set();

        // 9600 floats is 4800 stereo frames, 100 ms at 48 kHz.
        var single = new float[9600];   // 100 ms of stereo, enough for any device period
        try
        {
            while (!_stopping)
            {
                // The 100 ms timeout lets the loop notice _stopping even if no packet ever comes.
                _packetReady.WaitOne(100);
                // Drain every waiting packet per wake; the loop ends when the next packet is empty
                // or a call fails.
                while (!_stopping && capture.GetNextPacketSize(out var frames) == 0 && frames > 0
                    && capture.GetBuffer(out var data, out var n, out var flags, out _, out _) == 0)
                {
                    // n frames become n*2 floats, capped at the buffer; anything past 9600 floats
                    // is dropped.
                    int count = (int)Math.Min(n * 2u, (uint)single.Length);
                    // A silent packet's data must not be read, so zeros go in its place.
                    if ((flags & 2) != 0) Array.Clear(single, 0, count);   // AUDCLNT_BUFFERFLAGS_SILENT
                    else Marshal.Copy(data, single, 0, count);
                    // The buffer is released before the ring write so the device gets it back
                    // quickly.
                    capture.ReleaseBuffer(n);
                    Ring.Write(single.AsSpan(0, count));
                }
            }
        }
        catch { }
        finally { try { client.Stop(); } catch { } Release(client, capture); }
    }

    private static void Release(IAudioClient client, IAudioCaptureClient capture)
    {
        // Capture is released before the client that produced it.
        try { if (capture != null) Marshal.ReleaseComObject(capture); } catch { }
        try { if (client != null) Marshal.ReleaseComObject(client); } catch { }
    }

    // GUIDs, interfaces and the one unmanaged entry point Windows gives us for this — kept here rather
    // than in a class library because nothing else wants to know.
    [DllImport("Mmdevapi.dll", ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        ref Guid riid, IntPtr activationParams, IActivateAudioInterfaceCompletionHandler completionHandler, out IActivateAudioInterfaceAsyncOperation activationOperation);

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        [PreserveSig] int GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler { [PreserveSig] int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation); }

    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out IntPtr data, out uint framesToRead, out uint flags, out ulong devicePosition, out ulong qpcPosition);
        [PreserveSig] int ReleaseBuffer(uint framesRead);
        [PreserveSig] int GetNextPacketSize(out uint framesInNextPacket);
    }

    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        [PreserveSig] int Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity, IntPtr format, IntPtr audioSessionGuid);
        [PreserveSig] int GetBufferSize(out uint bufferFrames);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint padding);
        [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closestMatch);
        [PreserveSig] int GetMixFormat(out IntPtr format);
        [PreserveSig] int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(IntPtr eventHandle);
        [PreserveSig] int GetService(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    /// <summary>Completion that says nothing and releases a manual-reset wait.</summary>
    private sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public ManualResetEvent Finished { get; } = new(false);
        /// <summary>
        /// Returning S_OK; the result itself is read from the operation after the wait.
        /// </summary>
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation) { Finished.Set(); return 0; }
    }

    private const string VirtualDevice = "VAD\\Process_Loopback";   // VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK

    /// <summary>Windows activates the pseudo device on a thread of its choosing and tells us through a
    /// completion — waited here with a ceiling so an exotic sandbox cannot hang the menu.</summary>
    /// <remarks>The completion must be agile: Windows calls it from its own thread.</remarks>
    private static IAudioClient Activate(int processId, bool include)
    {
        // AUDIOCLIENT_ACTIVATION_PARAMS, blob type 1
        var p = Marshal.AllocHGlobal(12);
        var prop = Marshal.AllocHGlobal(24);
        try
        {
            // Blob layout: activation type, process id, loopback mode, 4 bytes each, 12 in all.
            Marshal.WriteInt32(p, 0, 1);                                       // PROCESS_LOOPBACK
            Marshal.WriteInt32(p, 4, processId);
            Marshal.WriteInt32(p, 8, include ? 0 : 1);                         // INCLUDE=0 / EXCLUDE=1
            // The PROPVARIANT is zeroed first so its reserved fields are all zero.
            for (int i = 0; i < 24; i++) Marshal.WriteByte(prop, i, 0);
            Marshal.WriteInt16(prop, 0, 65);                                   // VT_BLOB
            Marshal.WriteInt32(prop, 8, 12);                                   // cbSize of the blob
            Marshal.WriteIntPtr(prop, 16, p);                                  // pBlobData

            var handler = new CompletionHandler();
            var iid = typeof(IAudioClient).GUID;
            Marshal.ThrowExceptionForHR(ActivateAudioInterfaceAsync(VirtualDevice, ref iid, prop, handler, out var op));
            // Five seconds caps the wait for Windows to call the completion.
            if (!handler.Finished.WaitOne(TimeSpan.FromSeconds(5))) throw new TimeoutException("Windows did not answer the request for process loopback");
            Marshal.ThrowExceptionForHR(op.GetActivateResult(out int hr, out object obj));
            // The outer check covers the call; this one covers the activation result.
            Marshal.ThrowExceptionForHR(hr);
            return (IAudioClient)(obj ?? throw new InvalidOperationException("no audio client"));
        }
        finally { Marshal.FreeHGlobal(prop); Marshal.FreeHGlobal(p); }
    }

    public override void Dispose()
    {
        _stopping = true;
        // Wake the worker so it sees _stopping without waiting out its 100 ms timeout.
        try { _packetReady.Set(); } catch { }
        try { if (_thread.IsAlive) _thread.Join(800); } catch { }
        try { _packetReady.Dispose(); } catch { }
    }
}
