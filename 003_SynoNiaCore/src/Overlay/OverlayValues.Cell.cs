/*
 * Turns one overlay reading into a display cell. The label comes from the settings' label list,
 * and the values come from the snapshot or the frames report. The fresh CPU sensors, the GPU
 * readings and both loads are pulled out once, before the switch picks the item. Every branch
 * builds its cell through the local Make, so each cell carries the same item and label.
 */
using System.Globalization;
using SynoNia.Core.Frames;
using SynoNia.Core.Telemetry;

namespace SynoNia.Core.Overlay;

public static partial class OverlayValues
{
    /// <summary>
    /// One reading as a cell. Without a frames report the frame readings show <see cref="None"/>;
    /// CPU sensors count only while fresh at <paramref name="now"/>. Temperatures wear Warn and Hot
    /// only when <paramref name="colourByLimits"/> is on.
    /// </summary>
    public static OverlayCell Cell(OverlayItem item, Snapshot snap, FrameReport? frames, bool colourByLimits, DateTimeOffset now)
    {
        // When the label list has no entry for this item, FirstOrDefault gives a default element
        // whose Label is null, so the enum name is shown instead.
        var label = OverlaySettings.Labels.FirstOrDefault(l => l.Item == item).Label ?? item.ToString();
        // Stale sensors are dropped as a whole, so CPU temperature and CPU power both get null
        // rather than an old value.
        var sensors = snap.CpuSensors is { } cs && cs.IsFresh(now) ? cs : null;
        var gpu = snap.Gpu;
        double? cpuTemp = sensors?.PackageTempC, gpuTemp = gpu?.TemperatureC;
        // CPU load is null whenever the counters are unavailable, even if CpuTotal holds a number.
        double? cpuLoad = snap.CountersAvailable ? snap.CpuTotal : null, gpuLoad = gpu?.LoadPercent;

        OverlayCell Make(string shortName, string value, Level level = Level.Normal, double? fraction = null)
            => new(item, label, shortName, value, level, fraction);

        // Usage fractions divide the percent by 100 and clamp the result to 0..1, so 130% fills
        // the bar and a null load gives no bar. Any item without its own case gets None with an
        // empty short name.
        return item switch
        {
            OverlayItem.FrameGen => frames is null ? Make("FG", None)
                : frames.FrameGen ? Make("FG", "On", Level.Accent) : Make("FG", "Off"),
            OverlayItem.Fps => Make("FPS", Whole(frames?.Fps)),
            OverlayItem.FgFps => Make("FG FPS", Whole(frames?.FgFps)),
            OverlayItem.Frametime => Make("", frames?.FrametimeMs is double ms
                ? $"{ms.ToString("0.0", CultureInfo.InvariantCulture)} ms" : None),
            OverlayItem.CpuTemp => Make("CPU", Degrees(cpuTemp), colourByLimits ? Heat(cpuTemp, CpuWarn, CpuHot) : Level.Normal),
            OverlayItem.GpuTemp => Make("GPU", Degrees(gpuTemp), colourByLimits ? Heat(gpuTemp, GpuWarn, GpuHot) : Level.Normal),
            OverlayItem.CpuPower => Make("CPU", Watts(sensors?.PackagePowerWatts)),
            OverlayItem.GpuPower => Make("GPU", Watts(gpu?.PowerWatts)),
            OverlayItem.CpuUsage => Make("CPU", Percent(cpuLoad), fraction: cpuLoad / 100 is double c ? Math.Clamp(c, 0, 1) : null),
            OverlayItem.GpuUsage => Make("GPU", Percent(gpuLoad), fraction: gpuLoad / 100 is double g ? Math.Clamp(g, 0, 1) : null),
            OverlayItem.Ram => Make("RAM", Memory(snap.RamUsedBytes, snap.RamTotalBytes), fraction: Fill(snap.RamUsedBytes, snap.RamTotalBytes)),
            OverlayItem.Vram => Make("VRAM", Memory(snap.VramUsedBytes, snap.VramTotalBytes), fraction: Fill(snap.VramUsedBytes, snap.VramTotalBytes)),
            OverlayItem.Bound => frames?.Bound switch
            {
                Bound.Gpu => Make("", "GPU-bound", Level.Accent2),
                Bound.Cpu => Make("", "CPU-bound", Level.Accent2),
                Bound.Limited => Make("", "Limited", Level.Accent2),
                _ => Make("", None),
            },
            _ => Make("", None),
        };
    }
}
