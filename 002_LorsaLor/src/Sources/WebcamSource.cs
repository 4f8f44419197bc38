using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using LorsaLor.Gpu;
using LorsaLor.Media;
using SynoNia.Core.Studio;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace LorsaLor.Sources;

/// <summary>
/// A camera the performer can show on the stage. One Media Foundation reader, kept open, holding the
/// most recent picture on the card. A camera is connected only while the current scene shows it, and
/// is let go a short while after the scene stops showing it.
/// </summary>
public sealed class WebcamSource : IStudioSource, IDisposable, IReportsStatus, IShowAware, IRaisesEvents
{
    private static readonly TimeSpan FirstPictureWithin = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan OffAfter = TimeSpan.FromSeconds(10);

    public event Action<string>? Event;

    public SourceStatus Status { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>Whether the camera delivers its picture as 32-bit RGB.</summary>
    public bool Opaque => _rgb32;

    /// <summary>The formats that gave this camera no picture, so they are not tried again.</summary>
    private readonly HashSet<string> _avoid;

    private readonly GpuDevice _gpu;
    private readonly string _link;
    private readonly string _name;
    private readonly CameraMode _mode;
    private readonly bool _allowed;
    private readonly HashSet<string> _suspect = new();
    private readonly Dictionary<string, string> _ctl;
    private readonly object _settingsGate = new();

    private readonly object _gate = new();
    private ID3D11Texture2D? _front, _back;
    private ID3D11ShaderResourceView? _frontView, _backView;
    private Thread? _thread;
    private volatile bool _stop;
    private volatile IMFMediaSource? _live;     // the reader that is open now, for a change made while it runs
    private long _offAt;                        // when to stop, 0 while the scene shows it
    private bool _rgb32;
    private Format _format;

    public ID3D11ShaderResourceView? View { get { lock (_gate) return _frontView; } }

    public WebcamSource(GpuDevice gpu, StudioSource s, bool camerasAllowed)
    {
        _gpu = gpu;
        _allowed = camerasAllowed;
        _link = s.Get("camera", "");
        _name = s.Get("name", "the camera");
        _mode = new CameraMode(s.GetInt("width", 1280), s.GetInt("height", 720), s.GetInt("fps", 30), s.Get("format", ""));
        _avoid = CameraModes.ParseFormats(s.Get("badFormats", ""));
        _ctl = s.Settings.Where(kv => kv.Key.StartsWith("ctl.")).ToDictionary(kv => kv.Key[4..], kv => kv.Value);

        if (!_allowed)
        {
            GreyCard();
            Status = SourceStatus.Waiting("camera not used in this test run");
        }
        else
        {
            Status = SourceStatus.Waiting("camera off: not in the live scene");
        }
    }

    /// <summary>Connect when the current scene shows the camera, carrying on from where it was opened last time.</summary>
    public void Shown()
    {
        if (!_allowed) return;
        lock (_gate)
        {
            _offAt = 0;
            // A thread that is already running is kept. Showing the camera again within the grace
            // period only cancels the pending switch-off; a thread told to stop carries on instead.
            if (_thread is not null)
            {
                if (_stop) { _stop = false; Status = _live is null ? SourceStatus.Waiting($"starting {_name}") : SourceStatus.Running; }
                return;
            }
            _stop = false;
            Status = SourceStatus.Waiting($"starting {_name}");
            _thread = new Thread(Capture) { IsBackground = true, Name = "webcam " + _name };
            _thread.Start();
        }
    }

    /// <summary>Leave it connected for a moment, so a scene that goes back and forth to one it shows again does not start it each time.</summary>
    public void Hidden()
    {
        // This only arms the timer while a capture thread exists; Tick does the stopping. Calling
        // Shown again before the deadline clears it.
        lock (_gate)
            if (_thread is not null) _offAt = Stopwatch.GetTimestamp() + (long)(OffAfter.TotalSeconds * Stopwatch.Frequency);
    }

    /// <summary>Called with the node graph's frame count, whether or not anything is on air.</summary>
    public void Tick(long frame)
    {
        lock (_gate)
        {
            // Zero means the scene shows the camera, or no switch-off is due. Past the deadline,
            // the thread is only told to stop and stays in the field until it exits, so a Shown
            // before then lets it carry on rather than starting a second one.
            if (_offAt == 0 || Stopwatch.GetTimestamp() < _offAt) return;
            _offAt = 0;
            _stop = true;
            // The old thread may still be running after this. The last lines of Capture clear the
            // field and keep the "off" status, or start a fresh thread if Shown came meanwhile.
            Status = SourceStatus.Waiting("camera off: not in the live scene");
        }
    }

    private void Capture()
    {
        if (_link.Length == 0)
        {
            Status = SourceStatus.Waiting("no camera chosen");
            lock (_gate) if (_thread == Thread.CurrentThread) _thread = null;
            return;
        }

        do
        {
            var camera = CameraList.Read(withModes: true, filtered: false).FirstOrDefault(c => c.Id == _link);
            if (camera is null) { Status = SourceStatus.Waiting($"{_name} is not connected (waiting for it)"); Pause(3); continue; }

            // Formats that failed before are left out; if that leaves nothing, only the saved ones are.
            var modes = CameraModes.Usable(camera.Modes);
            string[] avoiding; lock (_settingsGate) avoiding = _avoid.ToArray();
            var exclude = avoiding.Concat(_suspect).ToList();
            // The first pick leaves out both the saved formats and the ones that failed in this
            // run; if that leaves nothing, only the saved formats are left out, so formats that
            // failed in this run can be tried again.
            var mode = CameraModes.PickAvoiding(modes, _mode.Width, _mode.Height, _mode.Fps, _mode.Format, exclude) ?? CameraModes.PickAvoiding(modes, _mode.Width, _mode.Height, _mode.Fps, _mode.Format, avoiding);
            if (mode is null) { Status = SourceStatus.Failed($"{_name} offers no mode MELVITRA HQ can use"); Pause(5); continue; }
            // The pick had to fall back to a format that failed in this run, so those marks are
            // cleared and every format gets a fresh chance.
            if (_suspect.Contains(mode.Format)) _suspect.Clear();

            // Open the chosen mode; a format that gives no picture in time is set aside and another is tried.
            var attempt = new Attempt(this, mode);
            attempt.Start();
            // This waits for whichever comes first, a picture or the end of the try. Only a
            // timeout with no stop asked for counts as "no picture in time"; a try that ended
            // early is sorted out below by its error.
            if (WaitHandle.WaitAny([attempt.FirstPicture, attempt.Ended], FirstPictureWithin) == WaitHandle.WaitTimeout && !_stop)
            {
                attempt.GiveUp();
                _suspect.Add(mode.Format);
                Status = SourceStatus.Waiting($"{_name} gave no picture in {mode.Format} · trying another format");
                continue;
            }

            // A zero wait only reads the event. FirstPicture stays set once the try has ended, so
            // a run that worked and then stopped still lands here.
            if (attempt.FirstPicture.WaitOne(0))
            {
                // It worked, so the formats that failed before are saved as ones to avoid.
                foreach (var f in _suspect.ToList().Where(f => f != mode.Format))
                {
                    lock (_settingsGate) _avoid.Add(f);
                    Event?.Invoke($"badformat:{f}");
                }
                _suspect.Clear();
                // This blocks until the reader ends, whether from a stop, the end of the stream or
                // an error. After that the loop pauses and opens the camera again.
                attempt.Ended.WaitOne();
            }
            else if (attempt.Error is { } error && !_stop)
            {
                // A camera that is busy or gone waits longer before the next try; any other error sets the format aside.
                var gone = (uint)error.HResult is 0x80070005 or 0x80070490 or 0xC00D36D5 or 0xC00DABE4;
                if (!gone) _suspect.Add(mode.Format);
                Status = SourceStatus.Failed(Explain(error) + " · trying again");
                if (gone) Pause(5);
                continue;
            }

            // This is reached after a good run ends, or after an error while stopping. The pause
            // stops a camera that keeps dropping out from being reopened in a tight loop.
            if (!_stop) Pause(3);
        }
        while (!_stop);

        lock (_gate)
        {
            // After Dispose the field is null. A Shown that came after the loop ended starts a fresh thread.
            if (_thread is null) Status = SourceStatus.Waiting("camera off: not in the live scene");
            else if (_thread == Thread.CurrentThread)
            {
                if (_stop) { _thread = null; Status = SourceStatus.Waiting("camera off: not in the live scene"); }
                else { _thread = new Thread(Capture) { IsBackground = true, Name = "webcam " + _name }; _thread.Start(); }
            }
        }
    }

    /// <summary>
    /// One try at running the camera in one mode, on a thread of its own: the reader is opened, read
    /// and closed there, and the source it reports is the one the controls use while it runs. The
    /// capture thread waits for it and can give up, shutting that source down.
    /// </summary>
    private sealed class Attempt
    {
        private readonly WebcamSource _owner;
        private readonly CameraMode _mode;
        public readonly ManualResetEvent FirstPicture = new(false), Ended = new(false);  // manual, not auto: "did it ever give a picture" and "is it done" are separate questions, and an auto-reset event answers the second one to whichever wait comes first
        public Exception? Error { get; private set; }
        private volatile IMFMediaSource? _source;
        private volatile bool _givenUp;
        public Attempt(WebcamSource owner, CameraMode mode) => (_owner, _mode) = (owner, mode);
        public void Start() => new Thread(Run) { IsBackground = true, Name = "webcam attempt " + _mode.Format }.Start();
        public void GiveUp() { _givenUp = true; try { _source?.Shutdown(); } catch { } Ended.WaitOne(TimeSpan.FromSeconds(3)); }

        private void Run()
        {
            MfReader? reader = null;
            try
            {
                // The callback gets the media source before the first frame, so GiveUp can shut it
                // down even while the open or the first read is blocked.
                reader = MfReader.OpenCamera(_owner._gpu, _owner._link, _mode, s => _source = s);
                _owner._rgb32 = reader.IsRgb32;
                var first = true;
                while (!_owner._stop && !_givenUp)
                {
                    using var packet = reader.Read();
                    if (packet.Kind == MfPacketKind.End)
                    {
                        if (!first) _owner.Status = SourceStatus.Waiting($"{_owner._name} stopped sending pictures · trying again");
                        break;
                    }
                    // Packets that are neither a frame nor the end are skipped. A frame that
                    // arrives after a stop or give-up is dropped, so it is never copied into a
                    // card being released.
                    if (packet.Kind != MfPacketKind.Video || _owner._stop || _givenUp) continue;

                    // The card is rebuilt only when the size or pixel format changes. CPU-memory
                    // frames are assumed to be B8G8R8A8.
                    _owner.Make(reader.Width, reader.Height, packet.Texture?.Description.Format ?? Format.B8G8R8A8_UNorm);
                    var ctx = _owner._gpu.Context;
                    if (packet.Texture is not null)
                        ctx.CopySubresourceRegion(_owner._back!, 0, 0, 0, 0, packet.Texture, packet.Subresource,
                            new Vortice.Mathematics.Box(0, 0, 0, _owner.Width, _owner.Height, 1));
                    else if (packet.Data != 0)
                        ctx.UpdateSubresource(_owner._back!, 0, null, packet.Data, (uint)(packet.Pitch > 0 ? packet.Pitch : _owner.Width * 4), 0);
                    // Back and front are swapped under the lock, so the View getter never returns
                    // a view whose texture is still being written.
                    lock (_owner._gate)
                    {
                        (_owner._front, _owner._back) = (_owner._back!, _owner._front!);
                        (_owner._frontView, _owner._backView) = (_owner._backView!, _owner._frontView!);
                    }
                    if (first)
                    {
                        first = false;
                        _owner.Status = SourceStatus.Running;
                        FirstPicture.Set();
                        // Controls are applied only once a picture has arrived, because the source
                        // is known to be running by then.
                        if (_source is { } live) _owner.Started(live);
                    }
                }
            }
            catch (Exception ex)
            {
                // An error that comes from a give-up or stop is expected, so it is not kept. That
                // way Capture does not set the format aside or report it.
                if (!_givenUp && !_owner._stop) Error = ex;
            }
            finally
            {
                // This only clears the field if it still holds this try's source. A newer try that
                // has already started is left alone.
                if (_owner._live == _source) _owner._live = null;   // it has gone, and the controls must not reach for a stopped source
                try { reader?.Dispose(); } catch { }
                // This is set last, after the reader is closed, so anything waiting on Ended knows
                // the device has been let go.
                Ended.Set();
            }
        }
    }

    // ---- the processing controls, while the device runs ---------------------

    /// <summary>
    /// Apply the camera's saved adjustments once it is running, and say what it offers so the
    /// performer is not typing ranges: each control's range, step and default, and the "auto" where
    /// the camera has one.
    /// </summary>
    private void Started(IMFMediaSource source)
    {
        _live = source;
        try
        {
            KeyValuePair<string, string>[] saved;
            lock (_settingsGate) saved = _ctl.ToArray();
            foreach (var kv in saved) Apply(source, kv.Key, kv.Value);
            Event?.Invoke("controls:" + JsonSerializer.Serialize(CameraControls.Read(source)));
        }
        catch { /* a camera without one, or one that will not say */ }
    }

    /// <summary>Takes changed settings from the control panel: formats to avoid, and control values.</summary>
    public void Live(StudioSource s)
    {
        var now = s.Settings.Where(kv => kv.Key.StartsWith("ctl.")).ToDictionary(kv => kv.Key[4..], kv => kv.Value);
        List<KeyValuePair<string, string>> changed; lock (_settingsGate)
        {
            foreach (var f in CameraModes.ParseFormats(s.Get("badFormats", ""))) _avoid.Add(f);
            changed = now.Where(kv => !_ctl.TryGetValue(kv.Key, out var v) || v != kv.Value).ToList();
            // A control missing from the new settings is dropped from the saved ones and reset on
            // the device to its default.
            foreach (var gone in _ctl.Keys.Except(now.Keys).ToList()) { _ctl.Remove(gone); changed.Add(new KeyValuePair<string, string>(gone, "default")); }
            foreach (var c in changed) if (c.Value != "default") _ctl[c.Key] = c.Value;
        }

        // Controls that changed, or went back to their default, are applied to the running source.
        var source = _live;
        if (source is not null) foreach (var c in changed) Apply(source, c.Key, c.Value);
    }

    private static void Apply(IMFMediaSource source, string id, string value)
    {
        try
        {
            if (value == "auto")
            {
                CameraControls.Set(source, id, 0, automatic: true);
                return;
            }
            if (value == "default")
            {
                var control = CameraControls.Read(source).FirstOrDefault(x => x.Id == id);
                if (control is not null) CameraControls.Set(source, id, control.Default, control.CanAuto);
                return;
            }
            if (int.TryParse(value, out var number)) CameraControls.Set(source, id, number, automatic: false);
        }
        catch { /* a value the device will not take is left where it is */ }
    }

    /// <summary>
    /// The pause sleeps in 100 ms steps, so a stop is noticed within about a tenth of a second; 5
    /// seconds is 50 steps.
    /// </summary>
    private void Pause(double seconds) { for (var i = 0; i < seconds * 10 && !_stop; i++) Thread.Sleep(100); }

    private string Explain(Exception e) => (uint)e.HResult switch
    {
        0x80070005 or 0xC00DABE4 => $"{_name} is used by another program (close it there)",
        0xC00D3704 => $"{_name} did not start: close other programs that use it, or unplug it and plug it in again",
        0x80070490 or 0xC00D36D5 => $"{_name} is not connected",
        _ => $"{_name} did not start: {e.Message}"
    };

    // ---- the card -----------------------------------------------------------

    private void Make(int w, int h, Format format)
    {
        lock (_gate)
        {
            // The textures are reused while the size, format and back texture stay the same. Any
            // change frees both cards and their views first.
            if (Width == w && Height == h && _format == format && _back is not null) return;
            Release();
            Width = w; Height = h; _format = format;
            _front = _gpu.Device.CreateTexture2D(new(format, (uint)w, (uint)h, 1, 1, BindFlags.ShaderResource));
            _back = _gpu.Device.CreateTexture2D(new(format, (uint)w, (uint)h, 1, 1, BindFlags.ShaderResource));
            _frontView = _gpu.Device.CreateShaderResourceView(_front);
            _backView = _gpu.Device.CreateShaderResourceView(_back);
        }
    }

    private void GreyCard()
    {
        // This 160x90 card is only made when cameras are not allowed, so View is never null in a
        // test run. 160*4 bytes is one row.
        Width = 160; Height = 90;
        var px = new byte[160 * 90 * 4];
        for (var i = 0; i < px.Length; i += 4) { px[i] = 90; px[i + 1] = 90; px[i + 2] = 90; px[i + 3] = 255; }
        unsafe
        {
            fixed (byte* p = px)
                _front = _gpu.Device.CreateTexture2D(new(Format.B8G8R8A8_UNorm, 160, 90, 1, 1, BindFlags.ShaderResource),
                                                     new SubresourceData((nint)p, 160 * 4));
        }
        _frontView = _gpu.Device.CreateShaderResourceView(_front);
    }

    private void Release()
    {
        _frontView?.Dispose(); _backView?.Dispose(); _front?.Dispose(); _back?.Dispose();
        _frontView = _backView = null; _front = _back = null;
    }

    public void Dispose()
    {
        Thread? t;
        lock (_gate) { _stop = true; t = _thread; _thread = null; }
        // The join is bounded to 2 seconds, so disposing cannot hang on a camera that will not
        // close. Only the thread still in the field is joined.
        t?.Join(2000);
        lock (_gate) Release();
    }
}
