using System.Diagnostics;
using System.Globalization;
using LorsaLor.Gpu;
using LorsaLor.Media;
using SynoNia.Core.Studio;

namespace LorsaLor;

// `--camera-probe`: tries every mode of every camera, each in its own child process, so that one mode that fails cannot
// spoil the ones after it. A child that neither answers nor exits in time is reported as a hang and killed.
public static class CameraProbe
{
    // `seconds` is how long each mode is watched; the time limits are derived from it.
    public static int Run(double seconds)
    {
        string exe = Environment.ProcessPath!;
        // The children are started with `--studio` when this process was.
        bool studio = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault() == "--studio";
        // The camera index passed to the child is this position in the list, so the child must
        // read the list with the same arguments.
        foreach ((CameraInfo cam, int i) in CameraList.Read(true, false).Select((c, i) => (c, i)))
        {
            Console.WriteLine($"{cam.Name}: {cam.Modes.Count} modes offered");
            // Modes other than H264 first, in the camera's order; then H264 by size.
            foreach (int k in Enumerable.Range(0, cam.Modes.Count)
                         .OrderBy(i => cam.Modes[i].Format.Equals("H264", StringComparison.OrdinalIgnoreCase))
                         .ThenBy(i => cam.Modes[i].Format.Equals("H264", StringComparison.OrdinalIgnoreCase)
                             ? cam.Modes[i].Width * cam.Modes[i].Height
                             : 0))
            {
                CameraMode mode = cam.Modes[k];
                var startInfo = new ProcessStartInfo(exe)
                {
                    RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
                };
                if (studio) startInfo.ArgumentList.Add("--studio");
                // Indices and seconds are formatted so the child can parse them back; seconds uses
                // the invariant culture.
                foreach (string arg in new[] { "--camera-probe-one", i.ToString(), k.ToString(), seconds.ToString(CultureInfo.InvariantCulture) }) startInfo.ArgumentList.Add(arg);
                using var p = Process.Start(startInfo)!;
                // Output is read asynchronously so a child writing a lot cannot block before it
                // exits.
                var reading = p.StandardOutput.ReadToEndAsync();
                // The limit is the watch time plus 12 s, beyond the child's own 4 s wait for a
                // first picture.
                string outcome = p.WaitForExit(TimeSpan.FromSeconds(seconds + 12)) ? reading.Result.Trim() :
                    "HANG no picture and no error within the time limit";
                // A child still running after the time limit has no reason to outlive the run.
                if (!p.HasExited) try { p.Kill(entireProcessTree: true); } catch { }
                Console.WriteLine($"  {mode.Width}x{mode.Height} {mode.Fps} fps {mode.Format} -> {outcome}");
                // A camera that is no longer listed cannot be probed any further.
                if (CameraList.Read(false, true).All(c => c.Id != cam.Id))
                {
                    Console.WriteLine("  the camera dropped off; stopping here (unplug it and plug it in again)");
                    return 1;
                }
            }
        }
        return 0;
    }

    public static int RunOne(int camera, int mode, double seconds)
    {
        CameraInfo cam = CameraList.Read(true, false)[camera];
        CameraMode chosen = cam.Modes[mode];
        using var gpu = GpuDevice.Create(false);
        var clock = Stopwatch.StartNew();
        try
        {
            using var reader = MfReader.OpenCamera(gpu, cam.Id, chosen);
            double first = -1;
            int images = 0;
            // Until a first picture arrives the limit is seconds plus 4; after it, exactly seconds
            // from that picture.
            double stopAt = clock.Elapsed.TotalSeconds + seconds + 4; // nothing by then is a hang, not a slow camera
            while (clock.Elapsed.TotalSeconds < stopAt)
            {
                using MfPacket p = reader.Read();
                if (p.Kind == MfPacketKind.End) break;
                if (p.Kind != MfPacketKind.Video) continue;
                if (first < 0) { first = clock.Elapsed.TotalSeconds; stopAt = first + seconds; }
                images++;
            }
            // Intervals, not images, are counted: 31 images in 1 s give 30 fps. The 1 ms floor
            // avoids dividing by zero.
            double rate = first < 0 ? 0 : (images - 1) / Math.Max(0.001, clock.Elapsed.TotalSeconds - first);
            // A mode passes only with a picture at the asked size and at least 85% of the asked rate.
            bool ok = first >= 0 && reader.Width == chosen.Width && reader.Height == chosen.Height &&
                      rate >= chosen.Fps * 0.85;
            Console.WriteLine(
                $"{(ok ? "OK  " : "BAD ")} got {reader.Width}x{reader.Height} at {rate:F1} fps, " +
                $"first picture after {(first < 0 ? "never" : $"{first:F2} s")}");
        }
        catch (Exception ex) // one bad mode is a FAIL line, not the end of the report
        {
            // Only the first line of the message is kept so each mode stays one report line.
            Console.WriteLine($"FAIL 0x{ex.HResult:X8} {ex.Message.Split('\n')[0]}");
        }
        // Always 0; the verdict is in the printed line, read by the parent.
        return 0;
    }
}
