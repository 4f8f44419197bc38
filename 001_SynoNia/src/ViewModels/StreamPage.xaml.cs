using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Encoding;
using SynoNia.Core.Streaming;
using SynoNia.ViewModels;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;

namespace SynoNia.ViewModels;

public partial class StreamViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Baseline for the next CPU sample; -1 means no process has been sampled yet.
    /// </summary>
    private DateTime _lastCpuAt = DateTime.UtcNow;
    private TimeSpan _lastCpu;
    private int _lastPid = -1;

    [ObservableProperty]
    private string username;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyToGoLive))]
    [NotifyPropertyChangedFor(nameof(NeedsSetUp))]
    private bool isSignedIn;

    [ObservableProperty]
    private string signedInText;

    [ObservableProperty]
    private string channelText;

    [ObservableProperty]
    private string signInError;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string game;

    [ObservableProperty]
    private bool followGame;

    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private DestinationChoice selectedDestination;

    [ObservableProperty]
    private bool isCoStream;

    [ObservableProperty]
    private string linkHint;

    [ObservableProperty]
    private CaptureChoice selectedScreen;

    [ObservableProperty]
    private bool isGameCapture;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditingName))]
    [NotifyPropertyChangedFor(nameof(IsEditingTwitch))]
    [NotifyPropertyChangedFor(nameof(IsEditingYouTube))]
    [NotifyPropertyChangedFor(nameof(IsEditingCustom))]
    [NotifyPropertyChangedFor(nameof(IsEditingSiteOrTalkie))]
    private Destination editFor;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomSize))]
    private SizeChoice selectedSize;

    [ObservableProperty]
    private string customWidth;

    [ObservableProperty]
    private string customHeight;

    [ObservableProperty]
    private int selectedFps;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomBitrate))]
    private BitrateChoice selectedBitrate;

    [ObservableProperty]
    private string customKbps;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCbr))]
    private bool isVbr;

    [ObservableProperty]
    private string outputAdvice;

    [ObservableProperty]
    private string codecText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomCanvas))]
    [NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private SizeChoice selectedCanvas;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private string canvasWidth;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanvasChanged))]
    private string canvasHeight;

    [ObservableProperty]
    private string canvasText;

    /// <summary>
    /// FFmpeg's CPU use since the previous call, as a share of one core, together with the
    /// NVENC utilisation and session count; "–" when neither is known.
    /// </summary>
    private string EncoderLoad(int pid)
    {
        // Stays empty on the first sample, on a short interval, or when the process has exited.
        var cpu = "";
        try
        {
            using var p = Process.GetProcessById(pid);
            var now = DateTime.UtcNow;
            var total = p.TotalProcessorTime;
            // The first sample of a new pid only records a baseline, so CPU times from different
            // processes are never subtracted.
            if (_lastPid == pid)
            {
                var dt = now - _lastCpuAt;
                // Readings less than 0.2 s apart are skipped because the ratio is too noisy, but
                // the baseline below still moves forward. Example: 1500 ms of CPU over 1000 ms
                // gives "150 % of one core", so values above 100 mean more than one core is busy.
                if (dt.TotalSeconds > 0.2)
                    cpu = $"FFmpeg CPU {((total - _lastCpu).TotalMilliseconds / dt.TotalMilliseconds * 100):F0}" +
                          $" % of one core";
            }
            _lastPid = pid;
            _lastCpu = total;
            _lastCpuAt = now;
        }
        catch { /* gone */ }

        var (si, sessions) = _s.Gpu.ReadEncoder();
        var nvenc = si is null
            ? ""
            : $"NVENC {si}" +
              $" %" +
              $"{(sessions is { } n ? $" · {n} session{(n == 1 ? "" : "s")}" : "")}";

        // Joins only the parts that have text, and falls back to "–" when both are empty.
        return string.Join(" · ", new[] { nvenc, cpu }.Where(x => x.Length > 0)) is { Length: > 0 } s
            ? s
            : "–";
    }

    /// <summary>
    /// Unhooks every handler so the services neither keep this view model alive nor call into it
    /// after disposal.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _svc.Changed -= OnServiceChanged;
        _svc.Twitch.Changed -= OnServiceChanged;
        _svc.SettingsChanged -= OnSettingsChanged;
        _svc.Engine.Stats -= OnStats;
    }
}
