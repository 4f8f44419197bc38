using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorsaLor.Audio;
using LorsaLor.Gpu;
using LorsaLor.Media;
using LorsaLor.Sources;
using LorsaLor.Web;
using SynoNia.Core.Studio;
using SynoNia.Core.Streaming;

namespace LorsaLor;

/// <summary>LorsaLor: per-scene overlays, browser overlays, audio mixing and effects.
/// Pumps the pipe from its own thread.</summary>
public sealed class Server : IDisposable
{
    private readonly ConcurrentQueue<StudioMessage> _inbox = new();
    private readonly NamedPipeClientStream _pipe;
    private readonly StreamWriter _out;
    private readonly GpuDevice _gpu = GpuDevice.Create(true);
    private readonly Mixer _mixer = new();
    private volatile bool _closed;

    // Sources by id, with the key they were built from.
    private readonly Dictionary<string, (string key, IStudioSource? source)> _sources = new();
    private readonly Dictionary<string, (string key, MixerChannel channel)> _audio = new();
    private readonly Dictionary<string, (SourceStatus state, int w, int h)> _sentStates = new();
    private readonly Dictionary<string, AlertMaker> _alertMakers = new();
    private readonly Dictionary<string, string> _chatSettingsSent = new();
    private readonly HashSet<string> _shownIds = new();
    private StudioCollection _c = StudioDefaults.Create(1920, 1080, 60);
    private Compositor? _comp;
    private PreviewShare? _preview;
    private int _previewW = 1280, _previewH = 720, _previewEvery = 2, _previewFps = 30;
    private readonly bool _camerasAllowed;
    private string _programId = "";
    private Scene? _fadeFrom;
    private long _fadeStart;
    private RunningGame? _game;
    private int _appPid;
    private OutputPump? _pump;
    private GpuOutput? _gpuOut;
    private readonly List<NamedPipeServerStream> _trackPipes = new();
    private bool _gpuStarted;
    private NamedPipeServerStream? _videoPipe, _audioPipe;
    private OutputMessage? _output;
    private Task? _videoConnect;
    private long _outStart;
    private long _lastStats = Stopwatch.GetTimestamp(), _frames, _lastStatsFrames;
    private double _renderMsSum;
    private readonly BlockingCollection<StudioMessage> _sendQueue = new(4096);
    private Thread? _sender;
    private int _talkiePid, _overlayPid, _discordPid;
    private bool _stageShown = true;

    // Why the stream skips: where the frame's time goes. Written on the render
    // thread, read with the stats on the same thread.
    private readonly double[] _phaseSum = new double[6], _phaseMax = new double[6];
    private string _slowSource = "";
    private double _slowSourceMs;
    private static readonly string[] PhaseNames = ["sources", "draw", "preview", "output", "flush", "frame"];
    private int _renderFailures;

    private Server(string pipeName, bool camerasAllowed)
    {
        _camerasAllowed = camerasAllowed;
        _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        _pipe.Connect(10000);
        _out = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var reader = new Thread(ReadLoop) { IsBackground = true, Name = "studio commands" };
        reader.Start();
        _mixer.Meters += m => Send(new MetersMessage(new(m)));
    }

    public static int Run(string pipeName, bool camerasAllowed = true)
    {
        using var server = new Server(pipeName, camerasAllowed);
        return server.Loop();
    }

    private void ReadLoop()
    {
        try
        {
            using var reader = new StreamReader(_pipe, new UTF8Encoding(false), false, 64 * 1024, leaveOpen: true);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var m = StudioWire.Decode(line);
                if (m != null) _inbox.Enqueue(m);
            }
        }
        catch { }
        _closed = true;
    }

    private void Send(StudioMessage m)
    {
        // Once the app has gone, messages are dropped. The sender thread starts on the first send,
        // and the double-checked lock makes sure only one is started.
        if (_closed) return;
        if (_sender == null)
            lock (_outGate)
            {
                if (_sender == null)
                {
                    _sender = new Thread(SendLoop) { IsBackground = true, Name = "studio to app" };
                    _sender.Start();
                }
            }
        // A backlog of meters means the app stopped reading; more behind the cap is noise.
        if (m is MetersMessage && _sendQueue.Count > 64) return;
        // TryAdd fails without blocking when the queue holds 4096 messages, so the render thread
        // is never stalled by a slow app.
        _sendQueue.TryAdd(m);
    }

    private void SendLoop()
    {
        try
        {
            foreach (var m in _sendQueue.GetConsumingEnumerable())
                _out.WriteLine(StudioWire.Encode(m));
        }
        catch
        {
            // The app went away. Nothing above this is listening, so end with it.
            _closed = true;
        }
    }
    private readonly object _outGate = new();

    private int Loop()
    {
        Apply(_c);
        var clock = new FrameClock(_c.Canvas.Fps);
        try
        {
            while (!_closed)
            {
                while (_inbox.TryDequeue(out var m))
                {
                    // Replay the last load, not every one queued behind it
                    if (m is LoadMessage && _inbox.TryPeek(out var next) && next is LoadMessage) continue;
                    try { Handle(m, ref clock); }
                    catch (Exception e) { Send(new ErrorMessage(m.GetType().Name + ": " + e.Message)); }
                }
                long tRender = Stopwatch.GetTimestamp();
                try
                {
                    RenderFrame(clock.Frame);
                    _renderFailures = 0;
                }
                catch (Exception e)
                {
                    // GPU hiccups happen; don't let one kill the stream
                    if (_renderFailures++ == 0) Console.Error.WriteLine("render: " + e.Message);
                    // Up to 30 failed frames in a row are tolerated, and only the first is logged.
                    // The 31st lets the exception end the loop and the process.
                    if (_renderFailures > 30) throw;
                }
                double renderMs = Stopwatch.GetElapsedTime(tRender).TotalMilliseconds;
                _renderMsSum += renderMs;
                _phaseMax[5] = Math.Max(_phaseMax[5], renderMs);

                _frames++;
                if (Stopwatch.GetElapsedTime(_lastStats) >= TimeSpan.FromSeconds(1)) SendStats();
                clock.WaitNext();
            }
        }
        finally { clock.Dispose(); }
        return 0;
    }

    // ---- commands from the UI ---------------------------------------------------------------

    private void Handle(StudioMessage m, ref FrameClock clock)
    {
        switch (m)
        {
            case LoadMessage l:
            {
                var old = _c;
                var c = StudioJson.Normalize(l.Collection);
                // The encoders were built for these. Editing the size of a running stream
                // would stop it.
                bool sizeChanged = c.Canvas.Width != old.Canvas.Width || c.Canvas.Height != old.Canvas.Height;
                bool fpsChanged = c.Canvas.Fps != old.Canvas.Fps;
                if ((sizeChanged || fpsChanged) && _output != null)
                {
                    c.Canvas.Width = old.Canvas.Width;
                    c.Canvas.Height = old.Canvas.Height;
                    c.Canvas.Fps = old.Canvas.Fps;
                    sizeChanged = fpsChanged = false;
                    Send(new ErrorMessage("The canvas size and frame rate change after this stream."));
                }
                string oldProgram = _programId;
                _c = c;
                // A new canvas size needs a new compositor, and the preview is built on the
                // compositor, so both are dropped here. Apply then rebuilds them through
                // EnsureCanvas.
                if (sizeChanged) { _comp?.Dispose(); _comp = null; _preview?.Dispose(); _preview = null; }
                if (fpsChanged)
                {
                    // The clock is passed by ref so the main loop picks up this new instance. The
                    // preview stride is recomputed from the new fps. For example, 60 fps with a 30
                    // fps preview publishes every 2nd frame.
                    clock.Dispose();
                    clock = new FrameClock(_c.Canvas.Fps);
                    // Max(1, …) keeps the stride at least 1 when the preview fps is above the
                    // canvas fps.
                    _previewEvery = Math.Max(1, _c.Canvas.Fps / _previewFps);
                }
                Apply(_c);
                // A transition starts only when the program scene really changes to a scene that
                // exists. It needs no fade on the very first load, when there was no program
                // before.
                if (_c.ProgramSceneId != oldProgram && _c.Scenes.Any(x => x.Id == _c.ProgramSceneId))
                {
                    _programId = _c.ProgramSceneId;
                    if (oldProgram.Length > 0) StartTransition(oldProgram);
                }
                UpdateShown();
                break;
            }
            case SceneMessage sc:
                if (sc.SceneId != _programId && _c.Scenes.Any(x => x.Id == sc.SceneId))
                {
                    string from = _programId;
                    _c.ProgramSceneId = _programId = sc.SceneId;
                    StartTransition(from);
                    UpdateShown();
                }
                break;
            case ListCamerasMessage:
                _ = Task.Run(() =>
                {
                    try { Send(new CamerasMessage(_camerasAllowed ? CameraList.Read(true, true) : new List<CameraInfo>())); }
                    catch (Exception ex)
                    {
                        Send(new ErrorMessage("The cameras could not be listed: " + ex.Message));
                        Send(new CamerasMessage(new List<CameraInfo>()));
                    }
                });
                break;
            case GameMessage g:
                _game = g.ProcessName.Length > 0 ? new RunningGame(g.ProcessName, g.ProcessId) : null;
                ApplyAudio(_c);
                break;
            case OverlayEventMessage o:
                Overlay(o.Event);
                break;
            case ChatPageReady r:
                SendChatSettings(r.SourceId);
                break;
            case AppMessage a:
                _appPid = a.ProcessId;
                _talkiePid = a.TalkiePid;
                _discordPid = a.DiscordPid;
                ApplyAudio(_c);
                break;
            case StageMessage s:
                _stageShown = s.Shown;
                UpdateShown();
                break;
            case PreviewMessage p:
                // Clearing the low bit makes the preview sizes even before they are clamped.
                _previewW = Math.Clamp(p.Width & ~1, 320, 1920);
                _previewH = Math.Clamp(p.Height & ~1, 180, 1080);
                _previewFps = Math.Clamp(p.Fps, 10, 60);
                _previewEvery = Math.Max(1, _c.Canvas.Fps / _previewFps);
                _preview?.Dispose();
                _preview = null;
                break;
            case OutputMessage o:
                if (o.Start) StartOutput(o);
                else StopOutput();
                break;
        }
    }

    // ---- scene: the one cache of layers -----------------------------------------------------

    // Layers are keyed by source, not by scene, so changing scenes can't lose a
    // source's buffers. If reconfiguring throws, the layer keeps what it had.
    private void Apply(StudioCollection c)
    {
        EnsureCanvas();
        var wanted = c.Sources.ToDictionary(s => s.Id);

        // A source nothing lists any more gets its layer released; left alone it keeps
        // decoding behind everything, on every frame. The shared browser is ended once
        // no browser source is left.
        bool hadBrowser = _sources.Values.Any(v => v.source is BrowserSource);
        foreach (string id in _sources.Keys.Where(id => !wanted.ContainsKey(id)).ToList())
        {
            _sources[id].source?.Dispose();
            _sources.Remove(id);
            _sentStates.Remove(id);
        }
        if (hadBrowser && !c.Sources.Any(s => s.Kind == SourceKind.Browser))
            _ = Task.Run(BrowserSource.EndSharedBrowser);

        foreach (var s in c.Sources)
        {
            // A camera's live controls and a browser's overlay settings reach the running
            // source without building a new one.
            var settings = s.Kind switch
            {
                SourceKind.Webcam => s.Settings.Where(kv => kv.Key != "badFormats" && !kv.Key.StartsWith("ctl."))
                    .ToDictionary(kv => kv.Key, kv => kv.Value),
                SourceKind.Browser => s.Settings.Where(kv => kv.Key is not ("alerts" or "chat"))
                    .ToDictionary(kv => kv.Key, kv => kv.Value),
                _ => s.Settings,
            };
            // The key is the kind plus the settings serialized as JSON. Settings excluded above,
            // camera controls and browser alerts or chat, don't change the key, so editing them
            // keeps the running source. Any other change rebuilds it.
            string key = s.Kind + "|" + System.Text.Json.JsonSerializer.Serialize(settings);
            if (_sources.TryGetValue(s.Id, out var existing) && existing.key == key)
            {
                // The same page as before: keep it, and tell it what to do now.
                if (existing.source is WebcamSource w) w.Live(s);
                continue;
            }
            // When the key differs, the old source is disposed before its replacement is built. If
            // Create throws, null is stored, so the entry still exists but draws nothing until its
            // settings change again.
            existing.source?.Dispose();
            IStudioSource? src = null;
            try { src = SourceFactory.Create(_gpu, s, () => _game, _camerasAllowed); }
            catch (Exception e) { Send(new SourceStateMessage(s.Id, "failed", e.Message, 0, 0)); }
            // A source says its own words instead of the app asking every second.
            if (src is IRaisesEvents r) r.Event += e => Send(new SourceEventMessage(s.Id, e));
            if (src is BrowserSource bb && bb.BuiltIn == "chat")
            {
                // The chat page boots with the frame, and a source is applied once, so this
                // is what carries its settings into a page that is alive but not yet loaded.
                string id = s.Id;
                // Loaded can fire off the render thread, so it goes through the inbox. Its
                // settings are then sent on the loop's own thread.
                bb.Loaded += () => _inbox.Enqueue(new ChatPageReady(id));
            }
            // A rebuilt source is a new page and a new show target, so its sent-settings,
            // sent-state and shown records are cleared. The next calls then resend all of them.
            _chatSettingsSent.Remove(s.Id);
            _sources[s.Id] = (key, src);
            _sentStates.Remove(s.Id);
            _shownIds.Remove(s.Id);
        }

        // The program scene falls back to the collection's choice when there is none yet or the
        // current one was removed.
        if (_programId.Length == 0 || c.Scenes.All(x => x.Id != _programId)) _programId = c.ProgramScene?.Id ?? "";
        ApplyAudio(c);
        UpdateShown();
        foreach (var id in _alertMakers.Keys.Where(id => !wanted.ContainsKey(id)).ToList()) _alertMakers.Remove(id);
        SendChatSettings();
    }

    // Sent to the chat pages that are alive when their settings change, and to a page
    // that has just loaded, carried by Loaded above.
    private void SendChatSettings(string? onlyNewPage = null)
    {
        foreach (var (id, v) in _sources)
        {
            if (v.source is not BrowserSource w || w.BuiltIn != "chat") continue;
            var s = _c.Source(id);
            if (s == null) continue;
            string m = OverlayMessages.ChatSettings(ChatSettings.From(s));
            // A page gets settings when they differ from what it was last sent, or when it has
            // just loaded, because a reloaded page lost them.
            if (onlyNewPage == id || !_chatSettingsSent.TryGetValue(id, out var sent) || sent != m)
            {
                _chatSettingsSent[id] = m;
                w.Post(m);
            }
        }
    }

    // ---- overlay events → browser canvases --------------------------------------------------

    private void Overlay(TwitchEvent e)
    {
        foreach (var (id, v) in _sources)
        {
            if (v.source is not BrowserSource w) continue;
            var s = _c.Source(id);
            if (s == null) continue;
            if (w.BuiltIn == "alerts")
            {
                if (!_alertMakers.TryGetValue(id, out var maker)) _alertMakers[id] = maker = new AlertMaker();
                var alert = maker.Make(e, AlertSettings.From(s), DateTime.UtcNow);
                if (alert != null) w.Post(OverlayMessages.Alert(alert));
            }
            else if (w.BuiltIn == "chat")
            {
                string? m = e switch
                {
                    ChatEvent c when ChatSettings.Shows(c, ChatSettings.From(s)) => OverlayMessages.Chat(c),
                    ChatDeleteEvent d => OverlayMessages.ChatDelete(d.MessageId),
                    ChatClearEvent => OverlayMessages.ChatClear(),
                    ChatClearUserEvent u => OverlayMessages.ChatClearUser(u.UserName),
                    _ => null,
                };
                if (m != null) w.Post(m);
            }
        }
    }

    // ---- audio: a feed and a fader per channel ----------------------------------------------

    private void UpdateShown()
    {
        // Sources on the scene going out, and on the one fading away, are shown; the rest
        // are hidden. Cameras count only while the stage is shown or the stream goes out.
        var want = new HashSet<string>();
        bool cameras = _stageShown || _output != null;
        void addScene(Scene? sc)
        {
            if (sc == null) return;
            foreach (var it in sc.Items)
                if (it.Visible && !(!cameras && _c.Source(it.SourceId)?.Kind == SourceKind.Webcam))
                    want.Add(it.SourceId);
        }
        addScene(_c.Scenes.FirstOrDefault(s => s.Id == _programId));
        addScene(_fadeFrom);
        foreach (string id in _shownIds.Where(id => !want.Contains(id)).ToList())
        {
            _shownIds.Remove(id);
            if (_sources.TryGetValue(id, out var v) && v.source is IShowAware h)
                try { h.Hidden(); } catch { }
        }
        foreach (var id in want.Where(id => !_shownIds.Contains(id)).ToList())
        {
            if (_sources.TryGetValue(id, out var v) && v.source != null)
            {
                if (v.source is IShowAware h)
                    try { h.Shown(); } catch { }
                _shownIds.Add(id);
            }
        }
    }

    // A channel is what you told us. If its capture fails the stream goes on without it,
    // and the UI hears why.
    private void ApplyAudio(StudioCollection c)
    {
        var channels = new List<MixerChannel>();
        foreach (var a in c.Audio)
        {
            // This channel's source, when it plays its own sound
            var owner = a.Kind == AudioKind.Source && a.SourceId != null && _sources.TryGetValue(a.SourceId, out var ow) ? ow : default;
            // This key names what the channel captures. When it changes, for example a new process
            // id, the feed is reopened. Volume, mute and effects are changed in place on the
            // existing channel.
            string key = a.Muted ? "muted"
                : a.Kind switch
                {
                    AudioKind.Mic => "mic|" + (a.DeviceId ?? ""),
                    AudioKind.Talkie => "talkie|" + (_talkiePid > 0 ? _talkiePid : _appPid),
                    AudioKind.Overlay => "overlay|" + BrowserSource.BrowserProcessId,
                    AudioKind.Discord => "discord|" + _discordPid,
                    AudioKind.Source => "src|" + a.SourceId + "|" + owner.key,
                    _ => a.GameOnly && _game != null ? "game|" + _game.ProcessId : "pc|" + _appPid,
                };
            if (!_audio.TryGetValue(a.Id, out var held) || held.key != key)
            {
                // On a new key the old feed is disposed first. A failed open still leaves a
                // channel with a null feed, so the mixer keeps its place in the list.
                held.channel?.Feed?.Dispose();
                IAudioFeed? feed = null;
                try
                {
                    feed = a.Muted ? null : a.Kind switch
                    {
                        AudioKind.Mic => new DeviceFeed(a.DeviceId),
                        AudioKind.Talkie => _talkiePid > 0
                            ? new ProcessLoopbackFeed(_talkiePid, true, "Talkie voice")
                            // Without Talkie's own process, its voice is taken from the app's.
                            : (_appPid > 0 ? new ProcessLoopbackFeed(_appPid, true, "Talkie voice") : null),
                        AudioKind.Overlay => BrowserSource.BrowserProcessId > 0
                            ? new ProcessLoopbackFeed(BrowserSource.BrowserProcessId, true, "overlay sound")
                            : null,
                        AudioKind.Discord => _discordPid > 0
                            ? new ProcessLoopbackFeed(_discordPid, true, "Discord voice")
                            : null,
                        AudioKind.Source => owner.source is IHasSound h ? new BorrowedFeed(h.Sound) : null,
                        _ => a.GameOnly && _game != null
                            ? new ProcessLoopbackFeed(_game.ProcessId, true, "the game")
                            : new ProcessLoopbackFeed(_appPid > 0 ? _appPid : Environment.ProcessId, false, "the whole PC"),
                    };
                    Send(new SourceStateMessage(a.Id, a.Muted ? "muted" : feed == null ? "waiting" : "running",
                        a.Muted ? "Muted" : feed == null
                            ? (a.Kind == AudioKind.Discord ? "Open the DISCORD tab first" : "Waiting for MELVITRA HQ") : feed.Name,
                        0, 0));
                }
                catch (Exception e)
                {
                    Send(new SourceStateMessage(a.Id, "failed", "This sound could not be opened: " + e.Message, 0, 0));
                }
                held = (key, new MixerChannel(a.Id, feed, a.VolumeDb, a.Muted, a.Kind == AudioKind.Mic, a.Effects));
                _audio[a.Id] = held;
            }
            else
            {
                held.channel.VolumeDb = a.VolumeDb;
                held.channel.Muted = a.Muted;
                held.channel.Effects.Settings = a.Effects ?? AudioEffects.Off();
            }
            channels.Add(held.channel);
        }
        // Channels that are no longer listed lose their feed, and the mixer receives only the
        // listed ones.
        foreach (var id in _audio.Keys.Where(id => c.Audio.All(a => a.Id != id)).ToList())
        {
            _audio[id].channel.Feed?.Dispose();
            _audio.Remove(id);
        }
        _mixer.SetChannels(channels);
    }

    // ---- render -----------------------------------------------------------------------------

    private void EnsureCanvas()
    {
        if (_comp == null) _comp = new Compositor(_gpu, _c.Canvas.Width, _c.Canvas.Height);
        if (_preview == null)
        {
            _preview = new PreviewShare(_gpu, _comp,
                $"LorsaLorPreview-{Environment.ProcessId}-{Stopwatch.GetTimestamp()}",
                _previewW, _previewH);
            // The preview name adds a timestamp, so a preview rebuilt in the same process gets a
            // fresh name that the app is told about.
            Send(new ReadyMessage(_preview.Name, _previewW, _previewH, Denoiser.Available));
        }
    }

    // A fade is only kept when the transition asks for one and lasts longer than nothing.
    private void StartTransition(string fromId)
    {
        _fadeFrom = _c.Transition.Kind == TransitionKind.Fade && _c.Transition.Ms > 0
            ? _c.Scenes.FirstOrDefault(s => s.Id == fromId)
            : null;
        _fadeStart = Stopwatch.GetTimestamp();
    }

    private void RenderFrame(long frame)
    {
        EnsureCanvas();
        if (_comp == null) return;
        long t0 = Stopwatch.GetTimestamp();
        foreach (var (id, v) in _sources)
        {
            var src = v.source;
            if (src == null) continue;
            long t = Stopwatch.GetTimestamp();
            try { src.Tick(frame); }
            catch (Exception e) { ReportState(id, SourceStatus.Failed(e.Message), 0, 0); continue; }
            double ms = Stopwatch.GetElapsedTime(t).TotalMilliseconds;
            if (ms > _slowSourceMs)
            {
                _slowSourceMs = ms;
                _slowSource = (_c.Source(id)?.Kind.ToString() ?? "?") + " \"" + (_c.Source(id)?.Name ?? id) + "\"";
            }
            ReportState(id, (src as IReportsStatus)?.Status ?? SourceStatus.Running, src.Width, src.Height);
        }

        // The program scene goes on the canvas; during a fade the old scene is blended with
        // the new one until the fade ends.
        long t1 = Stopwatch.GetTimestamp();
        var program = _c.Scenes.FirstOrDefault(s => s.Id == _programId) ?? new Scene();
        if (_fadeFrom is { } from)
        {
            // The fade progress runs from 0 to 1 over Transition.Ms, using Max(1, …) to avoid
            // dividing by zero. For example, 250 ms into a 500 ms fade gives 0.5.
            float p = (float)(Stopwatch.GetElapsedTime(_fadeStart).TotalMilliseconds / Math.Max(1, _c.Transition.Ms));
            // When the fade ends, the old scene is dropped and the shown set is recomputed, so its
            // sources become hidden.
            if (p >= 1) { _fadeFrom = null; UpdateShown(); _comp.Render(program, FindSource); }
            else _comp.RenderFade(from, program, p, FindSource);
        }
        else _comp.Render(program, FindSource);
        long t2 = Stopwatch.GetTimestamp();
        // Once a second, background pages learn whether the game covers them.
        if (frame % Math.Max(1, _c.Canvas.Fps) == 0) CoverBackgrounds(program, FindSource);
        if (_preview != null && frame % _previewEvery == 0) _preview.Publish(frame);
        long t3 = Stopwatch.GetTimestamp();
        // The output begins sending once the reader has connected to the pipe.
        if (_output != null && _pump == null && !_gpuStarted && _videoConnect is { IsCompleted: true })
            BeginSending();
        if (_pump != null)
        {
            try { _pump.Push(_comp.Canvas); }
            catch (Exception e) { Send(new ErrorMessage("The stream output stopped: " + e.Message)); StopOutput(); }
        }
        else if (_gpuStarted && _gpuOut is { } go)
        {
            try { go.Push(_comp.Canvas); }
            catch (Exception e) { Send(new ErrorMessage("The stream output stopped: " + e.Message)); StopOutput(); }
        }
        // The renders above queue GPU work; nothing downstream waits for it, so without
        // this the driver batches them and the frame's cost lands in readbacks.
        long t4 = Stopwatch.GetTimestamp();
        _gpu.Context.Flush();
        long t5 = Stopwatch.GetTimestamp();
        // Phase slots 0 to 4 are sources, draw, preview, output and flush. Slot 5, frame, is the
        // whole render, filled in by Loop.
        Phase(0, t0, t1); Phase(1, t1, t2); Phase(2, t2, t3); Phase(3, t3, t4); Phase(4, t4, t5);
    }

    // A background page is told whether the game covers it in the program scene.
    private void CoverBackgrounds(Scene program, Func<string, IStudioSource?> find)
    {
        foreach (var (id, v) in _sources)
        {
            if (v.source is not BrowserSource b || b.BuiltIn != "background") continue;
            var item = program.Items.FirstOrDefault(i => i.SourceId == id);
            b.SetCovered(item != null
                && StudioBackgrounds.CoveredByGame(program, item, _c.Canvas,
                    _c.Source, sid => find(sid)?.View != null));
        }
    }

    // A state is sent only when it changes.
    private void ReportState(string id, SourceStatus s, int width, int height)
    {
        if (_sentStates.TryGetValue(id, out var prev) && prev == (s, width, height)) return;
        _sentStates[id] = (s, width, height);
        Send(new SourceStateMessage(id, s.State, s.Reason, width, height));
    }

    private IStudioSource? FindSource(string id) => _sources.TryGetValue(id, out var v) ? v.source : null;
    private bool IsProgram(Scene s) => s.Id == _programId;

    private void Phase(int i, long from, long to)
    {
        double ms = (to - from) * 1000.0 / Stopwatch.Frequency;
        _phaseSum[i] += ms;
        _phaseMax[i] = Math.Max(_phaseMax[i], ms);
    }

    // Where the frame's time went since the last stats, and the slowest source.
    private string Breakdown(long frames)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < PhaseNames.Length; i++)
            sb.Append(CultureInfo.InvariantCulture, $"{PhaseNames[i]} {(i < 5 ? _phaseSum[i] / Math.Max(1, frames) : _renderMsSum / Math.Max(1, frames)):F1}/{_phaseMax[i]:F0} ");
        // The GPU scheduling class this process runs under.
        sb.Append("gpu " + GpuDevice.SchedulingClass + " ");
        if (_slowSource.Length > 0) sb.Append(CultureInfo.InvariantCulture, $"slowest source {_slowSource} {_slowSourceMs:F0} ms");
        // The maxima and the slowest source reset with each report, so they cover only the last
        // interval.
        Array.Clear(_phaseSum); Array.Clear(_phaseMax);
        _slowSourceMs = 0; _slowSource = "";
        return sb.ToString().Trim();
    }

    private void SendStats()
    {
        // The browser's process appears when its first page does
        if (_overlayPid != BrowserSource.BrowserProcessId &&
            _c.Audio.Any(a => a.Kind == AudioKind.Overlay)) { _overlayPid = BrowserSource.BrowserProcessId; ApplyAudio(_c); }
        double secs = Stopwatch.GetElapsedTime(_lastStats).TotalSeconds;
        long frames = _frames - _lastStatsFrames;
        double fps = Math.Round(frames / secs, 1), ms = Math.Round(_renderMsSum / Math.Max(1, frames), 2);
        Send(new StatsMessage(fps, ms, _pump?.Written ?? _gpuOut?.Written ?? 0, _pump?.Repeated ?? _gpuOut?.Repeated ?? 0,
            AudioRing.AllGaps, AudioRing.AllDrops, Breakdown(frames)));
        _lastStats = Stopwatch.GetTimestamp();
        _lastStatsFrames = _frames;
        _renderMsSum = 0;
    }

    // ---- output -----------------------------------------------------------------------------

    private void StartOutput(OutputMessage o)
    {
        // On any failure the half-built output is torn down before the error reaches Handle, which
        // sends it to the app.
        try { StartOutputUnsafe(o); }
        catch { StopOutput(); throw; }
    }

    private void StartOutputUnsafe(OutputMessage o)
    {
        StopOutput();
        // Sizes are forced even and clamped. For example, 1921x1079 becomes 1920x1078, and 100x100
        // becomes 320x180.
        int w = Math.Clamp(o.Width & ~1, 320, 5120), h = Math.Clamp(o.Height & ~1, 180, 2160);
        // An fps of 0 or less takes the canvas fps.
        _output = o with { Width = w, Height = h, Fps = o.Fps > 0 ? o.Fps : _c.Canvas.Fps };
        // A running output counts cameras as shown even when the stage is hidden.
        UpdateShown();
        _audioPipe = new NamedPipeServerStream(PipeName(o.AudioPipe), PipeDirection.Out, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 0, 1 << 20);
        string? gpuErr = null;
        if (o.Tracks is { Count: > 0 } gpuTracks)
        {
            try
            {
                EnsureCanvas();
                _gpuOut = new GpuOutput(_gpu, _c.Canvas.Width, _c.Canvas.Height, gpuTracks);
                foreach (var t in gpuTracks)
                    _trackPipes.Add(new NamedPipeServerStream(PipeName(t.Pipe), PipeDirection.Out, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 0, 1 << 20));
                // Only the first track's connection gates the start. The other track pipes are
                // wrapped in LatePipe when sending begins.
                _videoConnect = _trackPipes[0].WaitForConnectionAsync();
                Console.WriteLine("output: encoded on the GPU: " + _gpuOut.Describe);
                Send(new OutputReadyMessage(o.VideoPipe, o.AudioPipe, true));
            }
            catch (Exception e)
            {
                // Encoding on the GPU failed; the stream falls back to raw frames.
                gpuErr = e.Message;
                try { _gpuOut?.Dispose(); } catch { }
                _gpuOut = null;
                foreach (var p in _trackPipes) try { p.Dispose(); } catch { }
                _trackPipes.Clear();
            }
        }
        // This is reached with no tracks, or after the GPU attempt failed. The raw pipe's buffer
        // is one frame at 3 bytes per pixel, for example 1920*1080*3 = 6,220,800.
        if (_gpuOut == null)
        {
            _videoPipe = new NamedPipeServerStream(PipeName(o.VideoPipe), PipeDirection.Out, 1,
                PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 0, w * h * 3);
            _videoConnect = _videoPipe.WaitForConnectionAsync();
            Send(new OutputReadyMessage(o.VideoPipe, o.AudioPipe, false, gpuErr));
        }
    }

    private void BeginSending()
    {
        _outStart = Stopwatch.GetTimestamp();
        if (_gpuOut != null)
        {
            _gpuOut.Start(_trackPipes.Select(p => (Stream)new LatePipe(p)).ToList(), _outStart);
            _gpuStarted = true;
            _mixer.StartOutput(new LatePipe(_audioPipe!), _outStart);
            return;
        }
        _pump = new OutputPump(_gpu, _c.Canvas.Width, _c.Canvas.Height, _output!.Width, _output.Height, _output.Fps, _videoPipe!, _outStart);
        _mixer.StartOutput(new LatePipe(_audioPipe!), _outStart);
    }

    private void StopOutput()
    {
        _mixer.StopOutput();
        try { _pump?.Dispose(); } catch { }
        _pump = null;
        try { _gpuOut?.Dispose(); } catch { }
        _gpuOut = null;
        _gpuStarted = false;
        foreach (var p in _trackPipes) try { p.Dispose(); } catch { }
        _trackPipes.Clear();
        try { _videoPipe?.Dispose(); } catch { }
        try { _audioPipe?.Dispose(); } catch { }
        _videoPipe = _audioPipe = null;
        _videoConnect = null;
        _output = null;
        UpdateShown();
    }

    private static string PipeName(string path)
        => path.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase) ? path[9..] : path;

    public void Dispose()
    {
        StopOutput();
        _mixer.Dispose();
        foreach (var v in _sources.Values) v.source?.Dispose();
        LorsaLor.Sources.BrowserSource.EndSharedBrowser();
        _preview?.Dispose();
        _comp?.Dispose();
        _gpu.Dispose();
        try { _pipe.Dispose(); } catch { }
    }

    // A chat page that has loaded and is waiting for its settings.
    private sealed record ChatPageReady(string SourceId) : StudioMessage;
}
