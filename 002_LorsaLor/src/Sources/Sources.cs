using LorsaLor.Capture;
using LorsaLor.Gpu;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Streaming;
using Vortice.Direct3D11;

namespace LorsaLor.Sources;

/// <summary>The thing a scene layer is made of: GPU pixels it publishes each frame, its size, and whether it
/// covers what is below it. Everything a scene draws - a monitor, a game, a picture, a generated test pattern - is
/// one of these, and Studio needs nothing else to render a scene.</summary>
public interface IStudioSource : IDisposable
{
    /// <summary>The GPU texture this source currently shows.</summary>
    ID3D11ShaderResourceView View { get; }

    int Width { get; }
    int Height { get; }

    /// <summary>Pull the source's newest frame.</summary>
    void Tick(long frame);

    /// <summary>Declares the source painted: replaces the backdrop instead of being blended over what is below.</summary>
    bool Opaque => false;
}

/// <summary>Builds the right live source for a profile entry. An image that cannot be found, or a kind this
/// factory does not know, yields null.</summary>
public static class SourceFactory
{
    /// <summary>
    /// Any kind not listed here, including one added to SourceKind later, yields null rather than
    /// throwing, so callers must allow a missing source.
    /// </summary>
    public static IStudioSource? Create(GpuDevice gpu, StudioSource s,
        Func<RunningGame?>? currentGame = null, bool camerasAllowed = true) => s.Kind switch
        {
            SourceKind.Display => new DisplaySource(gpu, s),
            SourceKind.Window => new WindowSource(gpu, s),
            SourceKind.Game => new GameSource(gpu, s, currentGame ?? (() => null)),
            SourceKind.Image => ImageSource.TryLoad(gpu, s.Get("path")),
            SourceKind.Text => new TextSource(gpu, s),
            SourceKind.Webcam => new WebcamSource(gpu, s, camerasAllowed),
            SourceKind.Browser => new BrowserSource(gpu, s, Web.WebHost.ProfileFolder),
            SourceKind.Video => new VideoSource(gpu, s),
            SourceKind.TestPattern => new TestPatternSource(gpu, s.GetInt("width", TestPatternSource.Block * 32),
                s.GetInt("height", 144), s.Get("frozen") == "1"),
            _ => null,
        };
}

/// <summary>A running game process.</summary>
public sealed record RunningGame(string ProcessName, int ProcessId);

/// <summary>A still picture loaded from a file.</summary>
public sealed class ImageSource : IStudioSource
{
    private readonly ID3D11Texture2D _tex;

    private ImageSource(ID3D11Texture2D tex, ID3D11ShaderResourceView view, int w, int h)
    { _tex = tex; View = view; Width = w; Height = h; }

    public ID3D11ShaderResourceView View { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// Returns null for a blank path or a file that does not exist; a file that exists but cannot
    /// be decoded throws from WIC instead.
    /// </summary>
    public static unsafe ImageSource? TryLoad(GpuDevice gpu, string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        using var wic = new Vortice.WIC.IWICImagingFactory();
        using var decoder = wic.CreateDecoderFromFileName(path, FileAccess.Read, Vortice.WIC.DecodeOptions.CacheOnDemand);
        // Only the first frame is used, so an animated or multi-page file shows as its first
        // picture.
        using var frame = decoder.GetFrame(0);
        using var converter = wic.CreateFormatConverter();
        // Converting to premultiplied BGRA makes the bytes match the B8G8R8A8 texture and the
        // premultiplied alpha D2D uses for text.
        converter.Initialize(frame, Vortice.WIC.PixelFormat.Format32bppPBGRA);
        var w = converter.Size.Width;
        var h = converter.Size.Height;
        // Four bytes a pixel with no row padding: a 100x50 picture gives a 400-byte stride and a
        // 20000-byte buffer.
        int stride = w * 4;
        var px = new byte[stride * h];
        converter.CopyPixels((uint)stride, px);
        ID3D11Texture2D tex;
        // The array is pinned only while the immutable texture is created, because an immutable
        // texture takes its contents at creation and cannot be updated after.
        fixed (byte* p = px)
        {
            tex = gpu.Device.CreateTexture2D(new Texture2DDescription(Vortice.DXGI.Format.B8G8R8A8_UNorm,
                (uint)w, (uint)h, 1, 1, BindFlags.ShaderResource, ResourceUsage.Immutable), new SubresourceData((nint)p, (uint)stride, 0));
        }
        return new ImageSource(tex, gpu.Device.CreateShaderResourceView(tex), w, h);
    }

    /// <summary>
    /// A still picture has nothing to pull, so each frame leaves the texture as it is.
    /// </summary>
    public void Tick(long frame) { }
    public void Dispose() { View?.Dispose(); _tex.Dispose(); }
}

/// <summary>A whole monitor, chosen by its index.</summary>
public sealed class DisplaySource : CaptureSourceBase
{
    private StudioSource _s;

    public DisplaySource(GpuDevice gpu, StudioSource s) : base(gpu) => _s = s;

    protected override WgcCapture? TryOpen()
    {
        var mon = CaptureTargets.MonitorByIndex(_s.GetInt("display", 0));
        if (mon is null) { Status = SourceStatus.Waiting("No monitor found"); return null; }
        // The cursor is drawn unless the entry sets "cursor" to something other than "1".
        return WgcCapture.ForMonitor(Gpu, mon.Handle, _s.Get("cursor", "1") == "1");
    }
}

/// <summary>A window the operator named, found by its process.</summary>
public sealed class WindowSource : CaptureSourceBase
{
    private StudioSource _s;
    private nint _hwnd;

    public WindowSource(GpuDevice gpu, StudioSource s) : base(gpu) => _s = s;

    protected override WgcCapture? TryOpen()
    {
        var process = _s.Get("process");
        var window = GameWindows.Find(process);
        if (window is null)
        {
            // An empty process name means nothing was chosen; otherwise the message uses the saved
            // title and falls back to the process name.
            Status = SourceStatus.Waiting(process.Length == 0 ? "No window chosen" : $"{_s.Get("title", process)} is not open");
            return null;
        }
        _hwnd = (nint)window.WindowHandle;
        // Unlike a monitor, a window leaves out the cursor unless "cursor" is set to "1".
        return WgcCapture.ForWindow(Gpu, _hwnd, _s.Get("cursor") == "1");
    }

    /// <summary>The window behind _hwnd may have closed.</summary>
    protected override bool StillRight() => CaptureTargets.IsAlive(_hwnd);
}

/// <summary>The game the machine is running: its window, or the monitor it is exclusive-fullscreen on when
/// <see cref="GameCaptureRules"/> decides the window shows nothing.</summary>
public sealed class GameSource : CaptureSourceBase
{
    private StudioSource _s;
    private Func<RunningGame?> _currentGame;
    private nint _hwnd;
    private string _process;
    private bool _onMonitor;
    /// <summary>
    /// Volatile because StillRight writes it on the engine thread and TryOpen reads it on a pool
    /// thread.
    /// </summary>
    private volatile bool _wantMonitor;

    public GameSource(GpuDevice gpu, StudioSource s, Func<RunningGame?> currentGame) : base(gpu)
    {
        _s = s;
        _currentGame = currentGame;
        _process = string.Empty;
    }

    protected override WgcCapture? TryOpen()
    {
        var game = _currentGame();
        if (game is null) { Status = SourceStatus.Waiting("Waiting for a game"); return null; }
        var window = GameWindows.Find(game.ProcessName);
        if (window is null) { Status = SourceStatus.Waiting($"{game.ProcessName} has no window yet"); return null; }
        var hwnd = (nint)window.WindowHandle;

        // The monitor only when StillRight asked for it, the window is still the same game's, and it is in front;
        // otherwise the window itself is captured.
        if (_wantMonitor && hwnd == _hwnd
            && string.Equals(game.ProcessName, _process, StringComparison.OrdinalIgnoreCase)
            && CaptureTargets.IsInFront(hwnd))
        {
            var monitor = WgcCapture.ForMonitor(Gpu, CaptureTargets.MonitorOf(hwnd), _s.Get("cursor") == "1");
            _onMonitor = true;
            Status = new SourceStatus("running", "The game runs in exclusive fullscreen: showing its monitor");
            return monitor;
        }
        // The request is cleared here so that a failed monitor attempt falls back to the window
        // and does not repeat.
        _wantMonitor = false;
        var wgc = WgcCapture.ForWindow(Gpu, hwnd, _s.Get("cursor") == "1");
        _process = game.ProcessName;
        _hwnd = hwnd;
        _onMonitor = false;
        return wgc;
    }

    protected override bool StillRight()
    {
        var game = _currentGame();
        // A different game, or no game, closes the capture so that TryOpen picks up whatever is
        // running now.
        if (game is null || !string.Equals(game.ProcessName, _process, StringComparison.OrdinalIgnoreCase)) return false;
        if (!CaptureTargets.IsAlive(_hwnd)) return false;

        // Silence alone never drops a window capture: it only asks GameCaptureRules whether the monitor should be
        // shown instead, or whether a monitor capture should go back to the window.
        var silence = Capture?.SinceLastFrame ?? TimeSpan.Zero;
        // A window capture that is still getting frames skips the foreground and size checks on
        // every tick.
        if (!_onMonitor && silence <= GameCaptureRules.SilentFor) return true;

        switch (GameCaptureRules.Decide(_onMonitor, silence,
                    CaptureTargets.IsInFront(_hwnd), CaptureTargets.CoversItsMonitor(_hwnd),
                    CaptureTargets.IsMinimized(_hwnd)))
        {
            // Returning false makes the base class close this capture; the next TryOpen then reads
            // the flag set here.
            case GameCaptureRules.Step.ToMonitor: _wantMonitor = true; return false;
            case GameCaptureRules.Step.ToWindow: _wantMonitor = false; return false;
            default:                                 return true;
        }
    }
}
