/*
 * Builds a load string for the stream view by comparing FFmpeg's processor time with the previous
 * sample and adding NVENC figures from _s.Gpu, and detaches from service events on disposal. The
 * fields _lastPid, _lastCpu and _lastCpuAt carry the sample between calls.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Streaming;
using SynoNia.ViewModels;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace SynoNia.ViewModels;

public partial class StreamViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// FFmpeg's CPU use since the previous call, as a share of one core, together with the
    /// NVENC utilisation and session count; "–" when neither is known.
    /// </summary>
    private string EncoderLoad(int pid)
    {
        var cpu = "";
        try
        {
            // If the lookup fails, cpu stays empty and the stored sample is kept.
            using var p = Process.GetProcessById(pid);
            var now = DateTime.UtcNow;
            var total = p.TotalProcessorTime;
            // A new pid only records a baseline, so it shows no CPU figure yet.
            if (_lastPid == pid)
            {
                var dt = now - _lastCpuAt;
                // 500 ms of processor time over 1000 ms prints 50.
                if (dt.TotalSeconds > 0.2)
                    cpu = $"FFmpeg CPU {((total - _lastCpu).TotalMilliseconds / dt.TotalMilliseconds * 100):F0}" +
                          $" % of one core";
            }
            _lastPid = pid;
            _lastCpu = total;
            _lastCpuAt = now;
        }
        catch { /* gone */ }

        var (percent, sessions) = _s.Gpu.ReadEncoder();
        var nvenc = percent is null
            ? ""
            : $"NVENC {percent}" +
              $" %" +
              $"{(sessions is { } n ? $" · {n} session{(n == 1 ? "" : "s")}" : "")}";

        // Empty parts are dropped, giving e.g. "NVENC 40 % · 2 sessions · FFmpeg CPU 50 % of one
        // core".
        return string.Join(" · ", new[] { nvenc, cpu }.Where(x => x.Length > 0)) is { Length: > 0 } s
            ? s
            : "–";
    }

    public void Dispose()
    {
        _timer.Stop();
        _svc.Changed -= OnServiceChanged;
        _svc.Twitch.Changed -= OnServiceChanged;
        _svc.SettingsChanged -= OnSettingsChanged;
        _svc.Engine.Stats -= OnStats;
    }
}
