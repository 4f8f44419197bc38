using System.Diagnostics;
using System.IO.Pipes;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SynoNia.Core.Streaming;

namespace SynoNia.Streaming;

// Everything the PC plays, taken from the default output device through WASAPI loopback and handed
// to FFmpeg as the same pipe ProcessLoopbackAudio writes: float32 stereo at 48 kHz, held to the
// sound clock.
public sealed class AudioLoopback : IStreamAudio
{
    private const int Rate = 48000;
    private const int Channels = 2;

    private readonly WasapiLoopbackCapture _capture;
    private readonly BufferedWaveProvider _buffer;
    private readonly ISampleProvider _sound;
    private readonly NamedPipeServerStream _pipe;
    private readonly Thread _writer;
    private volatile bool _stopping, _connected;

    public AudioInput Input { get; }
    public string DeviceName { get; }
    public event Action<string>? Log;

    public AudioLoopback()
    {
        using var devices = new MMDeviceEnumerator();
        var device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        DeviceName = "The whole PC (" + device.FriendlyName + ")";
        _capture = new WasapiLoopbackCapture(device);
        // About two seconds are kept for a stalled FFmpeg; beyond that its sound goes, not its timing.
        _buffer = new BufferedWaveProvider(_capture.WaveFormat)
        { BufferDuration = TimeSpan.FromSeconds(2), DiscardOnBufferOverflow = true, ReadFully = false };
        // Whatever the device mixes in becomes stereo at 48 kHz: mono doubled, more channels
        // cut to the front pair.
        ISampleProvider s = _buffer.ToSampleProvider();
        if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
        else if (s.WaveFormat.Channels > 2) s = new MultiplexingSampleProvider(new[] { s }, Channels);
        if (s.WaveFormat.SampleRate != Rate) s = new WdlResamplingSampleProvider(s, Rate);
        _sound = s;
        // Nothing is kept before FFmpeg has the pipe open, so it never starts with a backlog.
        _capture.DataAvailable += (_, e) => { if (_connected) _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded); };
        _capture.RecordingStopped += (_, e) => { if (e.Exception is not null && !_stopping) Log?.Invoke("audio capture: " + e.Exception.Message); };

        var pipe = "rentatro-audio-" + Guid.NewGuid().ToString("N");
        _pipe = new NamedPipeServerStream(pipe, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 0, 1 << 20);
        Input = new AudioInput(@"\\.\pipe\" + pipe, Rate, Channels, "f32le");
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "stream-audio-pipe" };
    }

    public void Start()
    {
        _capture.StartRecording();
        _writer.Start();
    }

    // Loopback delivers nothing while the PC is quiet, so silence fills what the sound clock says
    // is due, and sound that comes after its moment is left out.
    private void WriteLoop()
    {
        try
        {
            using var open = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            _pipe.WaitForConnectionAsync(open.Token).GetAwaiter().GetResult();
            _connected = true;

            var clock = Stopwatch.StartNew();
            var sound = new SoundClock(Rate);
            var samples = new float[Rate / 100 * Channels];    // 10 ms at a time
            var bytes = new byte[samples.Length * 4];
            long sent = 0;
            while (!_stopping)
            {
                int got = _sound.Read(samples, 0, samples.Length);
                if (got > 0)
                {
                    long frames = got / Channels;
                    if (!sound.Fits(sent, frames, sound.Due(clock.ElapsedMilliseconds))) continue;
                    Buffer.BlockCopy(samples, 0, bytes, 0, got * 4);
                    _pipe.Write(bytes, 0, got * 4);
                    sent += frames;
                    continue;
                }
                var lost = sound.Silence(sent, sound.Due(clock.ElapsedMilliseconds));
                if (lost > 0)
                {
                    _pipe.Write(new byte[lost * Channels * 4]);
                    sent += lost;
                }
                Thread.Sleep(10);
            }
        }
        catch (OperationCanceledException) { Log?.Invoke("audio: FFmpeg never opened the audio pipe"); }
        catch (IOException) { }                  // FFmpeg closed the pipe - the stream is over
        catch (ObjectDisposedException) { }
        catch (Exception ex) { if (!_stopping) Log?.Invoke("audio: " + ex.Message); }
        finally { _connected = false; }
    }

    public void Dispose()
    {
        _stopping = true;
        try { _capture.StopRecording(); } catch { }
        try { _capture.Dispose(); } catch { }
        // Also unblocks a pending WaitForConnectionAsync or Write.
        try { _pipe.Dispose(); } catch { }
        try { if (_writer.IsAlive) _writer.Join(800); } catch { }
    }
}
