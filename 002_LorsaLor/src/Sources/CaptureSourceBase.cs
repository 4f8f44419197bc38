using System.Diagnostics;
using LorsaLor.Capture;
using LorsaLor.Gpu;
using Vortice.Direct3D11;

namespace LorsaLor.Sources;

/// <summary>Shared by the sources that capture a monitor or a window: opens the capture off the engine thread,
/// shows its newest frame, closes it when the target is gone or the source has been hidden for a while, and
/// retries every 2 seconds while there is nothing to show.</summary>
public abstract class CaptureSourceBase : IStudioSource, IReportsStatus, IShowAware
{
    /// <summary>How long after Hidden a source still holds its capture.</summary>
    private static readonly TimeSpan OffAfter = TimeSpan.FromSeconds(10);

    /// <summary>When the capture is due to close after Hidden, or 0. Shown clears it; Tick acts on it.</summary>
    private long _offAt;

    /// <summary>
    /// Volatile because Shown can be called from a thread other than the one that runs Tick.
    /// </summary>
    private volatile bool _shown;

    protected readonly GpuDevice Gpu;
    protected WgcCapture? Capture;

    private bool _tried;
    private readonly Stopwatch _sinceTry = Stopwatch.StartNew();

    /// <summary>The pending TryOpen, run off the engine thread and taken up by Tick.</summary>
    private Task<WgcCapture?>? _opening;

    /// <summary>
    /// Null until a capture is open; the 0x0 size tells the compositor there is nothing to draw.
    /// </summary>
    public ID3D11ShaderResourceView View => Capture?.View!;
    public int Width => Capture?.Width ?? 0;
    public int Height => Capture?.Height ?? 0;
    public long CaptureFrames => Capture?.Frames ?? 0;

    /// <summary>What a screen using this source is doing, and why when it is showing nothing.</summary>
    public SourceStatus Status { get; protected set; } = SourceStatus.Waiting("starting");

    protected CaptureSourceBase(GpuDevice gpu) => Gpu = gpu;

    /// <summary>The capture target is still there and still this source's. False makes Tick close the capture.</summary>
    protected virtual bool StillRight() => true;

    public void Shown()
    {
        _offAt = 0;
        _shown = true;
    }

    /// <summary>
    /// The deadline is kept as a Stopwatch timestamp: 10 s times the tick frequency, added to now.
    /// </summary>
    public void Hidden() => Interlocked.Exchange(ref _offAt,
        Stopwatch.GetTimestamp() + (long)(OffAfter.TotalSeconds * Stopwatch.Frequency));

    public void Tick(long frame)
    {
        // Once the deadline Hidden set has passed, the source stops showing and releases its capture.
        var deadline = Interlocked.Read(ref _offAt);
        if (deadline != 0 && Stopwatch.GetTimestamp() >= deadline)
        {
            // Clearing the deadline means only a new Hidden can start another countdown.
            Interlocked.Exchange(ref _offAt, 0);
            _shown = false;
        }
        if (!_shown)
        {
            // The capture is disposed on the thread pool so that releasing it never stalls the
            // frame; _tried is reset so that showing the source again reopens at once.
            if (Capture is { } off) { Capture = null; _tried = false; Task.Run(off.Dispose); }
            Status = SourceStatus.Waiting("off: not in the live scene"); return;
        }
        if (Capture is { } cap)
        {
            if (cap.Closed || !StillRight())
            {
                // Released off the engine thread.
                Capture = null;
                _tried = false;
                Task.Run(cap.Dispose);
            }
        }
        if (_opening is { IsCompleted: true } opening)
        {
            _opening = null;
            if (opening.IsCompletedSuccessfully)
            {
                Capture = opening.Result;
                // Keeps any "running" status that TryOpen set itself, such as the game's monitor
                // notice.
                if (Capture is not null && Status.State != "running")
                    Status = SourceStatus.Running;
            }
            else
            {
                Capture = null;
                // A TryOpen that throws ends up here; a null result just means TryOpen's own
                // waiting status stays.
                Status = SourceStatus.Failed("Windows refused the capture: " + opening.Exception?.InnerException?.Message);
            }
        }
        // The first attempt is made at once, then one every 2 s, and never while one is still in
        // flight.
        if (Capture is null && _opening is null && (!_tried || _sinceTry.Elapsed >= TimeSpan.FromSeconds(2)))
        {
            _tried = true;
            _sinceTry.Restart();
            _opening = Task.Run(TryOpen);
        }
        Capture?.Tick(frame);
    }

    /// <summary>Opens the capture, or sets Status and returns null. Runs off the engine thread.</summary>
    protected abstract WgcCapture? TryOpen();

    public virtual void Dispose()
    {
        Capture?.Dispose();
        Capture = null;
        // An open that is still running is left to finish, and whatever capture it produces is
        // disposed so that it is not leaked.
        _opening?.ContinueWith(static x => { if (x.IsCompletedSuccessfully) x.Result?.Dispose(); });
        _opening = null;
    }
}
