using System.Diagnostics;
using LorsaLor.Gpu;
using LorsaLor.Media;
using LorsaLor.Sources;
using SynoNia.Core.Studio;

namespace LorsaLor;

// `--webcam-layer-test`: one camera as a webcam source, asked for a size, rate and format, printing its events and every
// change of its state for the given number of seconds. Returns 0 when the source ends up running.
public static class WebcamLayerTest
{
    public static int Run(int camera, int w, int h, int fps, string format, double seconds)
    {
        // The index counts cameras listed with these Read arguments.
        CameraInfo cam = CameraList.Read(false, true)[camera];
        using var gpu = GpuDevice.Create(false);
        var src = new StudioSource { Id = "test", Kind = SourceKind.Webcam, Name = cam.Name };
        src.Settings["camera"] = cam.Id;
        src.Settings["name"] = cam.Name;
        src.Settings["width"] = w.ToString();
        src.Settings["height"] = h.ToString();
        src.Settings["fps"] = fps.ToString();
        src.Settings["format"] = format;
        using var webcam = new WebcamSource(gpu, src, camerasAllowed: true);
        // A "controls:" event carries JSON after the prefix; it is printed as one line of name,
        // range and value.
        webcam.Event += e => Console.WriteLine(e.StartsWith("controls:")
            ? "  controls: " + string.Join(", ", System.Text.Json.JsonSerializer.Deserialize<List<CameraControlInfo>>(e["controls:".Length..])!
                .Select(c => $"{c.Name} {c.Min}..{c.Max} = {c.Value}{(c.Auto ? " (auto)" : "")}"))
            : "  event: " + e);
        var clock = Stopwatch.StartNew();
        string last = "";
        webcam.Shown();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            // A line is built from state, reason and size, and printed only when it changes.
            string line = $"{webcam.Status.State} {webcam.Status.Reason} {(webcam.Width > 0 ? $"({webcam.Width}x{webcam.Height})" : "")}".Trim();
            if (line != last) { Console.WriteLine($"{clock.Elapsed.TotalSeconds,5:F1} s  {line}"); last = line; }
            Thread.Sleep(250);
        }
        // Only the state at the end counts, not whether it ran earlier.
        return webcam.Status.State == "running" ? 0 : 1;
    }
}
