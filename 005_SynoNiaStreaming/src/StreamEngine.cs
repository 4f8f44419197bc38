using System.Collections.Concurrent;
using System.Diagnostics;
using NAudio.CoreAudioApi;
using SynoNia.Core.Streaming;

namespace SynoNia.Streaming;

/// <summary>
/// Failed stays set until the next Start; IsBusy treats Idle and Failed alike, so either allows a
/// new run.
/// </summary>
public enum StreamState { Idle, Starting, Live, Stopping, Failed }

/// <summary>
/// Runs one FFmpeg process at a time, with up to two sound captures that live and die with it.
/// _gate guards the process and capture fields; state events may be raised from FFmpeg's reader and
/// exit threads.
/// </summary>
public sealed class StreamEngine : IDisposable
{
    private Process? _ffmpeg;
    private IStreamAudio? _audio;              // first sound capture, if any
    private IStreamAudio? _audio2;     // second sound capture, if any
    private readonly JobObject _job = new();
    private readonly Queue<string> _lastErrors = new();    // stderr tail of the encoder
    private string? _encoderFailure;    // the first encoder failure spoken, whatever comes later
    private string _secret = "";
    private bool _stopRequested;   // a requested stop must not count as a failure
    private readonly object _gate = new();

    /// <summary>True when this run reported that the encoder could not be opened.</summary>
    public bool EncoderNeverOpened => _encoderFailure != null;

    public StreamState State { get; private set; } = StreamState.Idle;
    public string? Error { get; private set; }
    public DateTimeOffset? LiveSince { get; private set; }
    public StreamStats? LastStats { get; private set; }

    /// <summary>The encoder's own pid, asked under the engine lock. Null when there is
    /// none, it has exited, or the handle is no longer there.</summary>
    public int? FfmpegPid
    {
        get { lock (_gate) { try { var p = _ffmpeg; return p == null || p.HasExited ? null : p.Id; } catch (InvalidOperationException) { return null; } } }
    }
    public StreamSettings? Settings { get; private set; }
    public event Action<StreamState>? StateChanged;
    public event Action<StreamStats>? Stats;
    public event Action<string>? Log;
    public bool FromStudio { get; private set; }
    public int TotalKbps { get; private set; }

    /// <summary>Which sound device the engine actually used, fallback included.</summary>
    public string? AudioDevice { get; private set; }

    public bool IsBusy => State is StreamState.Starting or StreamState.Live or StreamState.Stopping;

    public void Start(string ffmpegPath, StreamSettings settings, CaptureSource source,
                      IngestTarget target, ulong systemCpuMask)
    {
        lock (_gate)
        {
            // Checked under the lock so two concurrent starts cannot both launch an encoder.
            if (IsBusy) throw new InvalidOperationException("a stream is already running");
            // Every per-run field is reset here, so nothing from a failed or stopped run leaks
            // into the next one's error text or stats.
            _stopRequested = false;
            _lastErrors.Clear();
            _encoderFailure = null;
            Error = null;
            LastStats = null;
            LiveSince = null;
            AudioDevice = null;
            _secret = target.Secret ?? "";
            Settings = settings;
            FromStudio = source.IsStudio;
            // With Enhanced Broadcasting the total is every video track plus audio, e.g. tracks of
            // 6000 and 3000 kbps with 160 kbps audio give 9160.
            TotalKbps = target.Enhanced is { } cfg
                ? cfg.Video.Sum(v => v.Kbps) + (settings.Audio ? settings.AudioKbps : 0)
                : settings.VideoKbps + (settings.Audio ? settings.AudioKbps : 0);
            AudioInput? audio = null;
            AudioInput? audio2 = null;
            if (source.IsStudio)
            {
                // The studio already captures and mixes the sound: its stream is used as is,
                // and only when sound was wanted.
                audio = settings.Audio ? source.StudioAudio : null;
                AudioDevice = "the studio's mixer";
            }
            else if (settings.Sound is { } sound && settings.Audio)
            {
                // Each part captures its own source and they mix.
                var engines = new List<IStreamAudio>();
                // Only the first two parts are used, matching the two captures the command takes;
                // a part that cannot open is skipped and the rest still stream.
                foreach (var part in sound.Take(2))
                {
                    try
                    {
                        var e = MakeAudio(part);
                        e.Log += m => Log?.Invoke(m);
                        engines.Add(e);
                    }
                    catch (Exception ex) { Log?.Invoke($"audio: {part} not available: {ex.Message}"); }
                }
                // If the first part failed, the second one moves into the first slot.
                _audio = engines.ElementAtOrDefault(0);
                _audio2 = engines.ElementAtOrDefault(1);
                audio = _audio?.Input;
                audio2 = _audio2?.Input;
                AudioDevice = engines.Count == 0 ? null : string.Join(" + ", engines.Select(x => x.DeviceName));
                if (engines.Count == 0) Log?.Invoke("audio capture not available, streaming video only");
            }
            else if (settings.Audio)
                try
                {
                    // KeepAppSoundOut off captures the whole PC; on leaves this app's own sound out.
                    try { _audio = settings.KeepAppSoundOut ? new ProcessLoopbackAudio(Environment.ProcessId, false, "") : new AudioLoopback(); }
                    catch (Exception e) { Log?.Invoke($"audio: cannot leave the app's own sound out ({e.Message}), capturing the whole PC"); _audio = new AudioLoopback(); }
                    // Reached only when some capture was created, since the fallback inside the
                    // inner catch either succeeds or throws to the outer catch.
                    _audio.Log += m => Log?.Invoke(m);
                    audio = _audio.Input;
                    AudioDevice = _audio.DeviceName;
                }
                catch (Exception ex) { Log?.Invoke($"audio capture not available, streaming video only: {ex.Message}"); _audio = null; }

            var args = FfmpegCommand.Build(settings, source, target, audio, audio2);
            // Only the redacted form is logged, so the stream key does not reach the log.
            Log?.Invoke("ffmpeg " + FfmpegCommand.Redact(args));

            var psi = new ProcessStartInfo(ffmpegPath)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var progress = new FfmpegProgress();

            p.OutputDataReceived += (_, e) => { if (progress.Feed(e.Data) is { } s) OnStats(s); };
            p.ErrorDataReceived += (_, e) => OnStderr(e.Data);
            p.Exited += (_, _) => OnExited(p);

            // Handlers are attached before Start so no early output or an immediate exit is
            // missed.
            try { p.Start(); }
            catch (Exception ex)
            {
                // A failed start owns the sound captures it opened.
                _audio?.Dispose(); _audio = null;
                _audio2?.Dispose(); _audio2 = null;
                // Fail runs inside the lock and returns before _ffmpeg is set, so no exit handler
                // will later treat this process as current.
                Fail($"FFmpeg could not be started: {ex.Message}"); return;
            }
            _ffmpeg = p;
            // The job object ties FFmpeg's lifetime to this app, so it should not outlive a crash.
            _job.Add(p);
            try
            {
                // Affinity applies only to the software x264 encoder with a chosen mask; otherwise
                // the process just gets a higher priority.
                if (settings.Encoder == StreamEncoder.X264 && settings.CpuMask != 0)
                {
                    ulong usable = settings.CpuMask & systemCpuMask;   // a stored mask can name cores this chip does not have - an affinity of 0 is invalid
                    if (usable != 0) p.ProcessorAffinity = (IntPtr)usable;
                }
                else p.PriorityClass = ProcessPriorityClass.AboveNormal;
            }
            catch (Exception ex) { Log?.Invoke("could not set affinity/priority: " + ex.Message); }
            // Reading starts only after the process fields are set, so OnStats and OnStderr see
            // this run's state.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Captures start after FFmpeg is running, so their sound has an input to feed.
            _audio?.Start();
            _audio2?.Start();
            SetState(StreamState.Starting);
        }
    }

    private void OnStats(StreamStats s)
    {
        LastStats = s;
        // Live is declared on the first encoded frame, not on process start, so a stream that
        // never produces frames stays Starting until it exits.
        if (State == StreamState.Starting && s.Frames > 0)
        {
            LiveSince = DateTimeOffset.Now;
            SetState(StreamState.Live);
        }
        Stats?.Invoke(s);
    }

    private void OnStderr(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        // The secret is hidden before the line is kept or logged, since FFmpeg may echo the ingest
        // URL.
        line = FfmpegCommand.HideSecret(line, _secret);
        lock (_lastErrors)
        {
            // Only the first open failure is kept, with up to two lines before it as context;
            // later noise cannot replace it.
            if (_encoderFailure == null && StreamAdvice.IsEncoderOpenFailure(line))
                _encoderFailure = string.Join(" | ", _lastErrors.TakeLast(2).Append(line.Trim()));
            _lastErrors.Enqueue(line.Trim());
            while (_lastErrors.Count > 12) _lastErrors.Dequeue();
        }
        Log?.Invoke("ffmpeg: " + line.Trim());
    }

    private void OnExited(Process p)
    {
        int code = -1;
        // ExitCode can throw if the handle is gone; -1 then stands for unknown.
        try { code = p.ExitCode; } catch { }
        string tail;
        lock (_gate)
        {
            // Compared by reference so the exit of an older process cannot tear down a newer run.
            if (!ReferenceEquals(p, _ffmpeg)) return;      // Stop() already decided this exit
            _ffmpeg = null;
            _audio?.Dispose(); _audio = null;
            _audio2?.Dispose(); _audio2 = null;
        }
        try { p.Dispose(); } catch { }
        // A requested stop ends in Idle and never records an error.
        if (_stopRequested) { LiveSince = null; SetState(StreamState.Idle); return; }
        // The first encoder failure spoken stands; otherwise the last lines of stderr.
        lock (_lastErrors) tail = _encoderFailure ?? string.Join(" | ", _lastErrors.TakeLast(3));
        Fail($"FFmpeg stopped by itself (exit {code}){(tail.Length > 0 ? ": " + tail : "")}");
    }

    private void Fail(string message)
    {
        Error = message;
        LiveSince = null;
        Log?.Invoke("stream failed: " + message);
        SetState(StreamState.Failed);
    }

    /// <summary>Politely asks ffmpeg to end the stream (writes "q" to its stdin), killing it after 5 s.</summary>
    public async Task StopAsync()
    {
        Process? p;
        lock (_gate)
        {
            p = _ffmpeg;
            // Nothing running: any leftover Failed or Starting state is cleared back to Idle.
            if (p == null) { if (State != StreamState.Idle) SetState(StreamState.Idle); return; }
            // Set before writing "q" so the exit it causes is read as a stop, not a failure.
            _stopRequested = true;
        }
        SetState(StreamState.Stopping);
        // Write errors are ignored because the process may already be gone; the wait below still
        // settles it.
        try { await p.StandardInput.WriteAsync("q\n"); await p.StandardInput.FlushAsync(); }
        catch { }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await p.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException) { try { p.Kill(entireProcessTree: true); } catch { } }
        catch { }

        // Exited may not have run its teardown yet - then it sets Idle itself.
        bool exited;
        lock (_gate) exited = _ffmpeg == null;
        // Only moves to Idle if OnExited already cleared the process and nothing else changed the
        // state meanwhile.
        if (exited && State == StreamState.Stopping) { LiveSince = null; SetState(StreamState.Idle); }
    }

    private void SetState(StreamState s) { State = s; StateChanged?.Invoke(s); }

    public void Dispose()
    {
        Process? p;
        // Dispose does not wait for the exit; OnExited may still run afterwards and will read this
        // as a stop.
        lock (_gate) { p = _ffmpeg; _stopRequested = true; }   // shutting down is a requested stop, not a failure
        try { if (p != null && !p.HasExited) p.Kill(entireProcessTree: true); } catch { }
        _audio?.Dispose();
        _audio2?.Dispose();
        _job.Dispose();
    }

    private IStreamAudio MakeAudio(SoundPart part)
    {
        switch (part.Source)
        {
            // The whole PC uses the plain whole-PC loopback.
            case SoundSource.WholePc:
                return new AudioLoopback();
            case SoundSource.OnlyProcess:
                return new ProcessLoopbackAudio(part.ProcessId, include: true, ProcessName(part.ProcessId));
            default:
                // Everything on the PC minus this app; the plain whole-PC mix when process loopback is unavailable.
                try { return new ProcessLoopbackAudio(Environment.ProcessId, include: false, ""); }
                catch (Exception e) { Log?.Invoke($"audio: cannot leave the app's own sound out ({e.Message}), capturing the whole PC"); return new AudioLoopback(); }
        }
    }

    private static string ProcessName(int pid)
    {
        // Returns a fallback name when the process cannot be found or read, so a capture still
        // gets a label.
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return "process " + pid; }
    }
}
