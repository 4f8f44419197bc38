using SynoNia.Core.Frames;
using SynoNia.Core.Overlay;

namespace SynoNia.Tests;

public class OverlayTests
{
    /// <summary>
    /// Readings are timed at Now, so they count as fresh unless a test moves the clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 7, 12, 20, 0, 0, TimeSpan.Zero);

    [Fact]
    public void CellsFollowTheChosenItemsWithTheirReadings()
    {
        var s = new OverlaySettings { Items = [OverlayItem.FrameGen, OverlayItem.Fps, OverlayItem.Frametime, OverlayItem.CpuTemp, OverlayItem.CpuUsage, OverlayItem.Ram, OverlayItem.Bound] };
        var cells = OverlayValues.From(OverlayValues.SampleSnapshot(Now), OverlayValues.SampleFrames(Now), s, Now);
        Assert.Equal(s.Items, cells.Select(c => c.Item));
        // Values follow the order of Items, not the order of the enum.
        Assert.Equal(["On", "72", "7.1 ms", "61°C", "38%", "21.4 / 64 GB", "GPU-bound"], cells.Select(c => c.Value));
        Assert.Equal(Level.Accent, cells[0].Level);
        // 38% is kept as a fraction of 0.38, compared to 3 places.
        Assert.Equal(0.38, cells[4].Fraction!.Value, 3);
        Assert.Equal("CPU temperature", cells[3].Label);
    }

    [Fact]
    public void MissingOrStaleReadingsShowNone()
    {
        var snap = OverlayValues.SampleSnapshot(Now) with { CountersAvailable = false };
        Assert.Equal(OverlayValues.None, OverlayValues.Cell(OverlayItem.Fps, snap, null, true, Now).Value);
        Assert.Equal(OverlayValues.None, OverlayValues.Cell(OverlayItem.Bound, snap, null, true, Now).Value);
        Assert.Equal(OverlayValues.None, OverlayValues.Cell(OverlayItem.CpuUsage, snap, null, true, Now).Value);
        // Sensors read six seconds ago are stale.
        Assert.Equal(OverlayValues.None, OverlayValues.Cell(OverlayItem.CpuTemp, snap, null, true, Now.AddSeconds(6)).Value);
    }

    [Fact]
    public void TemperaturesColourOnlyByLimitsWhenAsked()
    {
        var snap = OverlayValues.SampleSnapshot(Now);
        snap = snap with { Gpu = snap.Gpu! with { TemperatureC = 87 } };
        // With limits on, 87 °C is Hot and 80 °C is Warn. With limits off, the level stays Normal
        // at any temperature.
        Assert.Equal(Level.Hot, OverlayValues.Cell(OverlayItem.GpuTemp, snap, null, true, Now).Level);
        Assert.Equal(Level.Normal, OverlayValues.Cell(OverlayItem.GpuTemp, snap, null, false, Now).Level);
        snap = snap with { Gpu = snap.Gpu! with { TemperatureC = 80 } };
        Assert.Equal(Level.Warn, OverlayValues.Cell(OverlayItem.GpuTemp, snap, null, true, Now).Level);
    }

    [Fact]
    public void ClampKeepsEachItemOnceAndNewItemsAreOfferedOnce()
    {
        // The list has a duplicate and an undefined item (99), the size is out of range, and the
        // theme is null.
        var s = new OverlaySettings { Items = [OverlayItem.Fps, OverlayItem.Fps, (OverlayItem)99], SizePercent = 900, Theme = null! };
        s.Clamp();
        Assert.Equal([OverlayItem.Fps], s.Items);
        // A size of 900% is cut down to 200%.
        Assert.Equal(200, s.SizePercent);
        Assert.Equal("", s.Theme);
        // Removing Bound from Known makes it new again. AddNewItems reports it once, and the
        // second call finds nothing. Bound is offered but not switched on.
        s.Known.Remove(OverlayItem.Bound);
        Assert.True(s.AddNewItems());
        Assert.False(s.AddNewItems());
        Assert.False(s.Shows(OverlayItem.Bound));
    }

    [Fact]
    public void FramesReportRoundTripsAndBadFilesReadAsNothing()
    {
        // NaN cannot be written as a JSON number, so FgFps comes back null. The graph comes back
        // rounded to 2 places.
        var sent = OverlayValues.SampleFrames(Now) with { FgFps = double.NaN, Note = "idle" };
        var back = FramesJson.Parse(FramesJson.Serialize(sent))!;
        Assert.Equal((72.0, (double?)null, Bound.Gpu, "Preview", Now, "idle"), (back.Fps!.Value, back.FgFps, back.Bound, back.Process, back.At, back.Note));
        Assert.Equal(sent.Graph.Select(g => Math.Round(g, 2)), back.Graph);
        // A file that lacks the report's fields reads as nothing, just like a file that is not
        // JSON.
        Assert.Null(FramesJson.Parse("{\"pid\":1}"));
        Assert.Null(FramesJson.Parse("not json"));
    }

    [Fact]
    public void PlaceThenSnapGivesBackAnchorAndOffsetsOnAScaledMonitor()
    {
        // This monitor sits right of and above the primary, at x 1920 and y -200.
        var bounds = new PixelRect(1920, -200, 3840, 2160);
        foreach (var anchor in Enum.GetValues<OverlayAnchor>())
        {
            var (x, y) = OverlayLayout.Place(anchor, 24, 17, 301, 121, bounds, 1.5);
            // Snap undoes Place for every anchor, even with the rounding at 1.5 scale.
            Assert.Equal((anchor, 24, 17), OverlayLayout.Snap(new PixelRect(x, y, 301, 121), bounds, 1.5));
        }
        // At 1.5 scale the offsets grow: 24 becomes 36, and 17 becomes 25.5, which rounds to 26.
        Assert.Equal((1920 + 36, -200 + 26), OverlayLayout.Place(OverlayAnchor.TopLeft, 24, 17, 301, 121, bounds, 1.5));
    }
}
