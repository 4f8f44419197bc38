using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using SynoNia.Core.Storage;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Streaming;

namespace SynoNia.Services;

/// <summary>
/// Keeps the engine's <c>--studio</c> child alive and speaks to it. The collection travels down as
/// tiny JSON messages over a named pipe; frames do not use this pipe: they go out on pipes of their own.
///
/// The child is placed in a job object, so it does not outlive this process. An engine that ends is
/// started again, at most three times in a minute.
/// </summary>
public sealed class StudioHost : IDisposable
{
    private readonly AppServices _s;
    private readonly JobObject _job = new();
    private readonly object _gate = new();
    private Process? _engine; private NamedPipeServerStream? _pipe; private StreamWriter? _out;
    private readonly List<DateTimeOffset> _restarts = [];
    private readonly System.Threading.Timer _gameTimer;
    private string _gameKey = "";
    public StudioCollection Collection { get; private set; }
    public bool Available => true;
    public bool Running { get; private set; }
    public string? Stopped { get; private set; }

    public event Action<ReadyMessage>? PreviewReady;
    public ReadyMessage? Preview { get; private set; }
    public event Action<StatsMessage>? Stats;
    public StatsMessage? LastStats { get; private set; }
    public event Action<MetersMessage>? Meters;
    public event Action<SourceStateMessage>? SourceState;
    private readonly Dictionary<string, SourceStateMessage> _states = [];
    /// <summary>
    /// The property returns a copy made under the lock, which callers may enumerate freely.
    /// </summary>
    public IReadOnlyDictionary<string, SourceStateMessage> States { get { lock (_states) return new Dictionary<string, SourceStateMessage>(_states); } }
    public event Action<string>? Error;
    public event Action? RunningChanged;

    /// <summary>The engine is this same executable, started with <c>--studio</c>.</summary>
    public static string EnginePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SPKRHQ.exe");

    public StudioHost(AppServices s)
    {
        _s = s;
        Collection = Load();
        _gameTimer = new System.Threading.Timer(_ => CheckGame(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    private StudioCollection Load()
    {
        try
        {
            var text = _s.Docs.Read("studio");
            if (text is not null) return StudioJson.Deserialize(text);
        }
        catch (Exception e) { _s.Log.Log("studio: the studio settings could not be read, starting from the defaults: " + e.Message); }
        var output = _s.Stream.Profile.OutputFor(Destination.Twitch).Normalized();
        // Clamping is followed by clearing the low bit, so sizes are always even. For example,
        // 1081 becomes 1080, and a height of 5000 becomes 2160.
        var height = Math.Clamp(output.Height, 720, 2160) & ~1;
        return StudioDefaults.Create(Math.Clamp(output.Width, 640, 5120) & ~1, height, output.Fps);
    }

    private System.Threading.Timer? _saveTimer;
    /// <summary>Save a little later: the Studio page changes something on every drag and resize, and every edit re-sends the collection.</summary>
    private void SaveSoon()
    {
        if (App.IsSnapshot) return;
        _saveTimer ??= new System.Threading.Timer(_ => SaveNow(), null, Timeout.Infinite, Timeout.Infinite);
        // Each call restarts the one-shot timer, so a burst of edits is written once, 800 ms after
        // the last one.
        _saveTimer.Change(800, Timeout.Infinite);
    }

    private void SaveNow()
    {
        if (App.IsSnapshot) return;
        try
        {
            string text;
            // The collection is serialized under _gate so that Update cannot change it partway
            // through. The file is written outside the lock.
            lock (_gate) text = StudioJson.Serialize(Collection);
            _s.Docs.Write("studio", text);
        }
        catch (Exception e) { _s.Log.Log("studio: the studio settings were not saved: " + e.Message); }
    }

    /// <summary>Start the engine now if it is not running. Called when the Studio or Stream page is opened, and when Go live is pressed, never at startup.</summary>
    public void EnsureStarted(string why = "")
    {
        // RunningChanged is raised outside _gate, so handlers can call back into this class.
        lock (_gate) { if (_disposed || Running || !Available) return; Stopped = null; try { StartLocked(why); } catch (Exception e) { _s.Log.Log("studio: the engine could not be started: " + e.Message); Stopped = "The studio could not start: " + e.Message; } }
        RunningChanged?.Invoke();
    }

    /// <summary>
    /// Clearing the history gives the newly started engine another three automatic restarts.
    /// </summary>
    public void Restart() { lock (_gate) _restarts.Clear(); EnsureStarted("the Restart button"); }

    private void StartLocked(string why)
    {
        // The process id plus eight random hex digits keep two copies of the app, or two starts of
        // one copy, from sharing a pipe name.
        var name = "melvitra-studio-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N")[..8];
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // There is one instance only, and access is granted to the current Windows user alone.
        _pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        var si = new ProcessStartInfo(EnginePath, $"--studio --pipe {name}" + (App.IsSnapshot ? " --no-camera --test-run" : ""))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        var p = Process.Start(si) ?? throw new InvalidOperationException("no process");
        _job.Add(p);
        try
        {
            // A mask of 0 leaves the affinity as it is. A failure here is logged and the start
            // goes on.
            if (_s.CpuPlan.MelvitraMask != 0) p.ProcessorAffinity = (nint)_s.CpuPlan.MelvitraMask;
            p.PriorityClass = ProcessPriorityClass.AboveNormal;
        }
        catch (Exception e) { _s.Log.Log("studio: affinity/priority not set: " + e.Message); }
        // Without this, Exited is never raised, and neither restarts nor cleanup happen.
        p.EnableRaisingEvents = true;
        p.ErrorDataReceived += (_, e) => { if (e.Data?.Length > 0) _s.Log.Log("studio engine: " + e.Data); };
        p.BeginErrorReadLine();
        p.Exited += (_, _) => OnExited(p);
        // This waits up to 15 seconds while holding _gate. On a timeout the child is killed before
        // _engine is set, so its Exited event meets p != _engine in OnExited and does not count as
        // a restart.
        if (!_pipe.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(15))) { try { p.Kill(); } catch { } throw new TimeoutException("the engine did not connect"); }
        _engine = p;
        _out = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var pipe = _pipe; // captured: a restart replaces the field while this old reader is still winding down
        new Thread(() => ReadLoop(pipe)) { IsBackground = true, Name = "studio host" }.Start();
        // _gameKey is cleared so that CheckGame sends the current game to the new engine even when
        // it matches what the old engine was told.
        Running = true; _gameKey = "";
        // This is a fresh engine with no state, so it gets the process ids, the page state, the
        // preview size and the whole collection. Send takes _gate again, which is allowed because
        // Monitor locks are reentrant on the same thread.
        Send(new AppMessage(Environment.ProcessId, _talkiePid, _discordPid));
        Send(new StageMessage(_stageShown));
        Send(new PreviewMessage(1280, 720, 60));
        Send(new LoadMessage(Collection));
        CheckGame();
        _gameTimer.Change(2000, 2000);
        _s.Log.Log($"studio: engine started (pid {p.Id})" + (why.Length > 0 ? " for " + why : ""));
        // An engine started without a page on screen, for example for the camera list, gets the
        // idle timer armed straight away.
        IdleCheck();
    }

    /// <summary>
    /// True while this copy is showing the Studio or Stream page. Leaving it starts a timer that stops
    /// the engine after <see cref="IdleStop"/>, unless a stream is live or Go live is already using it.
    /// </summary>
    private bool _stageShown;
    /// <summary>Go live is using <c>PrepareOutput</c>/<c>StopOutput</c>, so the engine must not be stopped from under it.</summary>
    private bool _outputOn;
    private System.Threading.Timer? _idleTimer;
    private readonly object _idleGate = new();

    /// <summary>How long the engine keeps running after you leave the Studio or Stream page. Default two minutes.</summary>
    public static TimeSpan IdleStop { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>Check whether the timer should be running at all.</summary>
    private void IdleCheck() => ArmIdle(Running && !_stageShown && !_outputOn);

    private void ArmIdle(bool on)
    {
        if (_disposed) return;
        try
        {
            lock (_idleGate)
            {
                _idleTimer ??= new System.Threading.Timer(_ => StopIfIdle(), null, Timeout.Infinite, Timeout.Infinite);
                _idleTimer.Change(on ? IdleStop : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }
        // Dispose can seal between the read of _disposed above and this lock; a timer armed by a page that is closing as we quit is simply moot
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Stop the engine once the idle timer runs out and nothing uses it. The next start replays
    /// <see cref="Collection"/> in full. Stopping is quiet: it is what the user asked for by leaving.
    /// </summary>
    private void StopIfIdle()
    {
        Process? p;
        lock (_gate)
        {
            // This is checked again under the lock, because a page or Go live may have claimed the
            // engine after the timer was armed.
            if (_disposed || !Running || _stageShown || _outputOn) return;
            // While a stream is live, the timer is armed for another full IdleStop instead of
            // stopping.
            if (_s.Stream.IsLive) { ArmIdle(true); return; }
            p = _engine;
            Running = false; _engine = null; Preview = null;
            try { _pipe?.Dispose(); } catch { }
            _pipe = null; _out = null;
            _outputReady?.TrySetException(new IOException("the studio stopped"));
            _gameTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        _s.Log.Log($"studio: engine stopped, not used for {IdleStop.TotalMinutes:F0} minutes (the Stream page or Go live starts it again)");
        RunningChanged?.Invoke();
        // The wait happens outside _gate, so up to 3 seconds spent waiting for the exit blocks no
        // other caller.
        try { if (p is not null && !p.HasExited && !p.WaitForExit(3000)) p.Kill(); } catch { }
    }

    private void OnExited(Process p)
    {
        bool retry;
        lock (_gate)
        {
            // An engine that was stopped for idling or was replaced has already left _engine, so
            // its late exit is ignored and never triggers a restart.
            if (p != _engine) return;
            int code = -1; try { code = p.ExitCode; } catch { }
            Running = false; _engine = null; Preview = null;
            try { _pipe?.Dispose(); } catch { }
            _pipe = null; _out = null;
            _outputReady?.TrySetException(new IOException("the studio stopped"));
            // After Dispose the engine's state is still cleared, but there is no log line and no
            // restart.
            if (_disposed) return;
            _s.Log.Log($"studio: the engine ended (exit {code})");
            var now = DateTimeOffset.Now;
            // This is a sliding one-minute window. For example, exits at 0 s, 10 s and 20 s are
            // each restarted; an exit at 30 s finds three entries, so it sets Stopped instead.
            // Stopped also keeps SetStageShown from starting the engine until EnsureStarted or
            // Restart clears it.
            _restarts.RemoveAll(t => now - t > TimeSpan.FromMinutes(1));
            retry = _restarts.Count < 3;
            if (retry) _restarts.Add(now);
            else Stopped = "The studio stopped three times in a minute. Its log is in the app's data folder.";
        }
        RunningChanged?.Invoke();
        // The retry runs outside the lock, on the thread that raised Exited, half a second after
        // the exit.
        if (retry) { Thread.Sleep(500); EnsureStarted("again after it ended"); }
    }

    private void ReadLoop(NamedPipeServerStream pipe)
    {
        try
        {
            // leaveOpen keeps this reader from disposing a pipe that the stop paths own. Their
            // disposal is what ends the loop.
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1 << 16, leaveOpen: true);
            string? line; int garbled = 0;
            while ((line = reader.ReadLine()) is not null)
            {
                try { Dispatch(line); }
                catch (Exception e) { if (garbled++ < 5) _s.Log.Log("studio: a message could not be handled: " + e.Message); }
            }
        }
        catch { }
    }

    private void Dispatch(string line)
    {
        var msg = StudioWire.Decode(line);
        switch (msg)
        {
            case ReadyMessage r: Preview = r; PreviewReady?.Invoke(r); StartupClock.Mark("stream engine ready"); break; // kept for a window that opened late
            case StatsMessage st: LastStats = st; Stats?.Invoke(st); break;
            case MetersMessage mm: Meters?.Invoke(mm); break;
            // This lock also guards _controls.
            case SourceStateMessage ss: lock (_states) _states[ss.SourceId] = ss; SourceState?.Invoke(ss); break;
            case OutputReadyMessage o: _outputReady?.TrySetResult(o); break;
            case ErrorMessage e: _s.Log.Log("studio: " + e.Text); Error?.Invoke(e.Text); break;
            case CamerasMessage c: _cameras?.TrySetResult(c.Cameras); break;
            // The text after "controls:" is a JSON list. If it does not parse, the stored list
            // stays as it was, but the event is still raised.
            case SourceEventMessage ev when ev.Event.StartsWith("controls:"):
                try { var list = System.Text.Json.JsonSerializer.Deserialize<List<CameraControlInfo>>(ev.Event["controls:".Length..]) ?? []; lock (_states) _controls[ev.SourceId] = list; }
                catch { }
                CameraControlsChanged?.Invoke(ev.SourceId);
                break;
            case SourceEventMessage ev when ev.Event.StartsWith("badformat:") && ev.Event["badformat:".Length..] is var badFormat:
                _s.Log.Log("studio: " + badFormat + " gives no picture on this camera, it is not used any more");
                // remember the refused format on the source, so it is not offered again
                Update(c => { var src = c.Source(ev.SourceId); if (src is not null) src.Settings["badFormats"] = CameraModes.JoinFormats([.. CameraModes.ParseFormats(src.Get("badFormats", "")), badFormat]); });
                CameraFormatLearned?.Invoke(ev.SourceId);
                break;
            case SourceEventMessage ev when ev.Event == "ended":
                // A video scene may be set to advance when it ends.
                string? next = null;
                lock (_gate) next = VideoSettings.SceneAfterEnd(Collection, ev.SourceId);
                if (next is not null)
                {
                    _s.Log.Log("studio: the video ended, switching to the next scene");
                    SwitchScene(next);
                    SceneSwitched?.Invoke();
                }
                break;
        }
    }

    private readonly Dictionary<string, List<CameraControlInfo>> _controls = [];
    /// <summary>Last known camera controls for a source, null until the engine has reported them.</summary>
    public IReadOnlyList<CameraControlInfo>? CameraControlsOf(string sourceId) { lock (_states) return _controls.GetValueOrDefault(sourceId); }
    public event Action<string>? CameraControlsChanged;
    /// <summary>Raised with the source id after a format the camera refused was added to its bad formats.</summary>
    public event Action<string>? CameraFormatLearned;

    private int _talkiePid;
    /// <summary>Talkie's process, sent to the engine. 0 when it is not running.</summary>
    public int TalkiePid { get => _talkiePid; set { if (value == _talkiePid) return; _talkiePid = value; if (Running) Send(new AppMessage(Environment.ProcessId, value, _discordPid)); } }

    private int _discordPid;
    /// <summary>
    /// Discord's process, sent to the engine so an audio channel can take just Discord's sound.
    /// 0 when it is not running.
    /// </summary>
    public int DiscordPid
    {
        get => _discordPid;
        set
        {
            if (value == _discordPid) return;
            _discordPid = value;
            if (Running) Send(new AppMessage(Environment.ProcessId, _talkiePid, value));
        }
    }

    /// <summary>
    /// Put a muted Discord channel on the audio graph, unless there already is one.
    /// </summary>
    public void EnsureDiscordChannel()
    {
        // This first check, made without the lock, avoids a needless resend. The check is repeated
        // inside Update because another caller may add a channel in between.
        if (Collection.Audio.Any(a => a.Kind == AudioKind.Discord)) return;
        Update(c =>
        {
            if (c.Audio.All(a => a.Kind != AudioKind.Discord))
                c.Audio.Add(new AudioChannel { Id = "discord", Kind = AudioKind.Discord, Muted = true, Effects = AudioEffects.Off() });
        });
    }

    /// <summary>Hand one broadcast's chat line or event to the engine, which lets the Overlay source show it. Nothing is sent when the engine is not running, as for every other message.</summary>
    public void SendOverlayEvent(TwitchEvent e) { if (Running) Send(new OverlayEventMessage(e)); }

    /// <summary>Where the studio keeps the files its Media scene shows.</summary>
    public static string MediaFolder => new DataLayout(App.DataDir).Media;

    /// <summary>Raised after the studio changes scene on its own, so the window can redraw what a page shows.</summary>
    public event Action? SceneSwitched;

    private System.Threading.Tasks.TaskCompletionSource<List<CameraInfo>>? _cameras;
    /// <summary>The cameras the engine can see; starts the engine if it is not running.</summary>
    public async System.Threading.Tasks.Task<List<CameraInfo>> ListCamerasAsync(TimeSpan timeout)
    {
        EnsureStarted("the camera list");
        if (!Running) return [];
        // Continuations run asynchronously, so TrySetResult on the reader thread does not run the
        // awaiting code inline.
        var wait = new System.Threading.Tasks.TaskCompletionSource<List<CameraInfo>>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        // A newer request replaces this field, and an older waiter then ends only by its timeout.
        _cameras = wait;
        Send(new ListCamerasMessage());
        return await System.Threading.Tasks.Task.WhenAny(wait.Task, System.Threading.Tasks.Task.Delay(timeout)) == wait.Task ? wait.Task.Result : [];
    }

    private void Send(StudioMessage m)
    {
        // _out is null whenever the engine is not running, so messages are dropped quietly.
        // Holding _gate keeps lines from different threads from interleaving.
        try { lock (_gate) _out?.WriteLine(StudioWire.Encode(m)); }
        catch (Exception e) { _s.Log.Log("studio: message not sent: " + e.Message); }
    }

    /// <summary>Change the collection, send it to the engine and save it a little later.</summary>
    public void Update(Action<StudioCollection> change)
    {
        // The change and the normalization happen under the lock, while sending and saving happen
        // outside it.
        lock (_gate) { change(Collection); Collection = StudioJson.Normalize(Collection); }
        Send(new LoadMessage(Collection));
        SaveSoon();
        // An exception from a handler never reaches the caller of Update.
        try { Changed?.Invoke(); } catch { }
    }

    public event Action? Changed;

    public void SwitchScene(string sceneId)
    {
        lock (_gate)
        {
            // An unknown scene id is ignored.
            if (Collection.Scenes.All(s => s.Id != sceneId)) return;
            Collection.ProgramSceneId = sceneId;
        }
        Send(new SceneMessage(sceneId));
        SaveSoon();
    }

    public CaptureSource PrepareOutput(int width, int height, int fps, IReadOnlyList<GpuEncodeTrack>? tracks = null)
    {
        // _outputOn is set and any pending idle stop is cancelled before the engine is started.
        // That way the idle timer cannot stop it halfway through Go live.
        lock (_gate) _outputOn = true;
        ArmIdle(false);
        try { return PrepareOutputUnsafe(width, height, fps, tracks); }
        catch { lock (_gate) _outputOn = false; IdleCheck(); throw; }
    }

    private CaptureSource PrepareOutputUnsafe(int width, int height, int fps, IReadOnlyList<GpuEncodeTrack>? tracks)
    {
        EnsureStarted("Go live");
        if (!Running) throw new InvalidOperationException(Stopped ?? "The studio is not running.");
        if (Collection.Canvas.Fps != fps)
        {
            // The canvas draws at the stream's rate: stop any output, then store the new rate
            // in the collection, which also sends it to the engine and saves it for the next run.
            if (Running) Send(new OutputMessage(false));
            Update(c => c.Canvas.Fps = fps);
            _s.Log.Log($"studio: draws at {fps} fps for this stream");
        }
        const string prefix = @"\\.\pipe\melvitra-studio-";
        // A unique suffix each start, so a new output never meets the pipes of an old one.
        var id = Guid.NewGuid().ToString("N")[..10];
        var videoPipe = prefix + "v-" + id;
        var audioPipe = prefix + "a-" + id;
        // The completion must exist *before* the message goes out: the engine's ready
        // reply can come back before Send returns.
        var ready = new TaskCompletionSource<OutputReadyMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The field is set before the request is sent. StopIfIdle and OnExited fail it with an
        // IOException, so the Wait below throws instead of running out the full 10 seconds.
        _outputReady = ready;
        // The value is made even and then clamped to even bounds. For example, 1921 becomes 1920,
        // and 100 becomes 320.
        var w = Math.Clamp(width & ~1, 320, 5120);
        var h = Math.Clamp(height & ~1, 180, 2160);
        // one pipe per encoded track, named by its position
        var enc = tracks?.Select((t, i) => t with { Pipe = prefix + "e" + i + "-" + id }).ToList();
        Send(new OutputMessage(true, w, h, fps, videoPipe, audioPipe, enc));

        // This blocks the caller for up to 10 seconds. If the engine stops meanwhile, Wait throws
        // an AggregateException around the IOException.
        if (!ready.Task.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("The studio did not get its output ready.");
        if (enc is not null)
        {
            // When the engine could not encode, the tracks are dropped and raw frames go out on
            // the video pipe.
            if (ready.Task.Result.Encoded)
            {
                _s.Log.Log("studio: encodes on the graphics card: " + string.Join(" + ", enc.Select(t => t.Describe)));
                return CaptureSource.FromStudio(w, h, videoPipe, audioPipe, fps) with { StudioTracks = enc };
            }
            _s.Log.Log("studio: NVENC could not start (" + ready.Task.Result.EncodeError + "), raw frames to FFmpeg instead");
        }
        return CaptureSource.FromStudio(w, h, videoPipe, audioPipe, fps);
    }

    /// <summary>The reply to the newest output request. One waiter at a time: Go live stops the old output first.</summary>
    private TaskCompletionSource<OutputReadyMessage>? _outputReady;

    public void StopOutput()
    {
        if (Running) Send(new OutputMessage(false));
        lock (_gate) _outputOn = false;
        IdleCheck();
    }

    /// <summary>The window's current page says whether the studio should keep running; sent only on a change, so the page's own resends are free.</summary>
    public void SetStageShown(bool shown)
    {
        if (_stageShown == shown) return;
        _stageShown = shown;
        // When the engine is not running, the start goes to the thread pool, because EnsureStarted
        // can wait up to 15 seconds for the engine to connect.
        if (Running) Send(new StageMessage(shown));
        else if (shown && !_disposed && Stopped is null)
            // The engine is off while there is nothing to do on it, so coming back is what starts it.
            System.Threading.Tasks.Task.Run(() => EnsureStarted("the Stream page on screen again"));
        IdleCheck();
    }

    /// <summary>
    /// Change the canvas size and re-place the layers for it, using the sizes the sources last reported.
    /// </summary>
    public void ChangeCanvas(int width, int height)
    {
        var w = Math.Clamp(width, 640, 5120) & ~1;
        var h = Math.Clamp(height, 360, 2160) & ~1;
        // Learned sizes carry over exactly as saved: an engine's report of what its source measured.
        Dictionary<string, (int, int)> known;
        // This copy is taken under the lock and holds only sources that reported a nonzero size.
        // Reshape gets null for every other source.
        lock (_states) known = _states.Where(kv => kv.Value.Width > 0 && kv.Value.Height > 0).ToDictionary(kv => kv.Key, kv => (kv.Value.Width, kv.Value.Height));
        var oldWidth = Collection.Canvas.Width;
        var oldHeight = Collection.Canvas.Height;
        Update(c =>
        {
            Layout.Reshape(c, w, h, id => known.TryGetValue(id, out var s) ? s : null);
        });
        _s.Log.Log($"studio: canvas {oldWidth}x{oldHeight} -> {w}x{h}, layers re-placed");
    }

    private void CheckGame()
    {
        if (!Running) return;
        // The first known game that is running; the engine is told only when that changes.
        var name = ""; int pid = 0;
        try
        {
            foreach (var g in _s.GamesNow())
            {
                if (g.ProcessName.Length == 0) continue;
                var pids = _s.Proc.PidsOf(g.ProcessName);
                // The first listed game with a running process wins, using its first process id.
                if (pids.Count > 0) { name = g.ProcessName; pid = pids[0]; break; }
            }
        }
        catch { }
        // The pid is part of the key, so a game that was restarted is sent again.
        var key = name + "|" + pid;
        if (key == _gameKey) return;
        _gameKey = key;
        Send(new GameMessage(name, pid));
    }

    private bool _disposed;

    public void Dispose()
    {
        // The flag is set first, under _gate, so exits, idle stops and starts that race with
        // Dispose do nothing further.
        lock (_gate) _disposed = true;
        _gameTimer.Dispose();
        lock (_idleGate) _idleTimer?.Dispose();
        _saveTimer?.Dispose();
        // Write what the debounce still held, now that its timer is gone.
        SaveNow();
        try { _pipe?.Dispose(); } catch { }
        // The engine gets 2 seconds to exit before it is killed.
        try { if (_engine is { HasExited: false } p && !p.WaitForExit(2000)) p.Kill(); } catch { }
        _job.Dispose();
    }
}
