/*
 * Benchmarks the engine headless: ffmpeg is started reading raw NV12 frames from a named pipe, and
 * each frame a test pattern is rendered through the compositor and pushed down that pipe by the
 * output pump. A frame clock sharing the pump's start timestamp paces the loop. Afterwards the CPU
 * load of both processes is measured and ffprobe counts the packets in the written file. The run
 * passes or fails on fixed thresholds.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using LorsaLor.Gpu;
using LorsaLor.Sources;
using SynoNia.Core.Studio;

namespace LorsaLor;

// The engine alone: headless software sources through the real compositor, readback and NVENC pipe, at the studio's real
// resolution and rate. No window, no webcam, no virtual cable.
public static class Bench
{
    // Returns 0 when the run passed, 4 otherwise.
    public static int Run(int w, int h, int fps, int seconds, string ffmpeg, string outFile, bool gpuPriority)
    {
        using var gpu = GpuDevice.Create(gpuPriority);
        var pipeName = "lorsalor-bench-" + Environment.ProcessId;
        // The pipe's out buffer is w*h*3 bytes, two NV12 frames of w*h*3/2 each; at 1920x1080 that
        // is 6,220,800 bytes.
        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.None, 0, w * h * 3);
        // NV12 goes down the pipe whole (bt709 limited, B-frames off).
        var psi = new ProcessStartInfo(ffmpeg)
        {
            ArgumentList =
            {
                "-hide_banner", "-loglevel", "warning", "-f", "rawvideo", "-pix_fmt", "nv12", "-video_size",
                $"{w}x{h}", "-framerate", fps.ToString(CultureInfo.InvariantCulture), "-color_range", "tv",
                "-colorspace", "bt709", "-i", @"\\.\pipe\" + pipeName, "-c:v", "h264_nvenc", "-preset", "p5",
                "-tune", "hq", "-rc", "cbr", "-b:v", "8000k", "-maxrate", "8000k", "-bufsize", "16000k",
                "-g", (fps * 2).ToString(CultureInfo.InvariantCulture), "-bf", "0",
                "-y", outFile
            },
            UseShellExecute = false
        };
        // stderr is drained asynchronously so ffmpeg never stalls on a full stderr pipe; the
        // handler runs on another thread, hence the lock around the list.
        psi.RedirectStandardError = true;
        var proc = Process.Start(psi)!;
        var ffErrors = new List<string>();
        proc.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 } s) lock (ffErrors) ffErrors.Add(s); };
        proc.BeginErrorReadLine();

        // Blocks until ffmpeg opens the pipe, so ffmpeg must already be started by this point.
        pipe.WaitForConnection();

        using var comp = new Compositor(gpu, w, h);
        using var pattern = new TestPatternSource(gpu, 512, 288);
        var scene = new Scene { Items = { new SceneItem { SourceId = "p", Width = w, Height = h } } };

        // The pump and the clock share one epoch.
        long t0 = Stopwatch.GetTimestamp();
        using var pump = new OutputPump(gpu, w, h, w, h, fps, pipe, t0);
        using var clock = new FrameClock(fps, t0);

        var self = Process.GetCurrentProcess();
        var cpu0 = self.TotalProcessorTime;
        double renderSum = 0, renderMax = 0;
        // The cast to long comes before the multiply so a long run cannot overflow int; 10 s at 60
        // fps gives 600 frames.
        long n = (long)seconds * fps;
        for (long i = 0; i < n; i++)
        {
            // The timing covers tick, render and push only; the wait for the next frame slot is
            // left out.
            long staged = Stopwatch.GetTimestamp();
            pattern.Tick(i);
            comp.Render(scene, _ => pattern);
            pump.Push(comp.Canvas);
            double ms = Stopwatch.GetElapsedTime(staged).TotalMilliseconds;
            renderSum += ms;
            renderMax = Math.Max(renderMax, ms);
            clock.WaitNext();
        }

        pump.Finish();
        double elapsed = clock.Seconds;
        self.Refresh(); // move the process's CPU counters forward to now
        // CPU seconds over wall seconds gives cores in use: 3 s of CPU over 10 s is 0.30.
        double engineCpu = (self.TotalProcessorTime - cpu0).TotalSeconds / elapsed;
        // Closing the write end is what tells ffmpeg its input has ended, so it can finish the
        // file and exit.
        pipe.Dispose();
        proc.WaitForExit(30000);
        double ffCpu = proc.TotalProcessorTime.TotalSeconds / elapsed;

        long outFrames = CountFrames(ffmpeg, outFile);
        // With n = 600, n/200 is 3: at most 3 repeats after the first 2 s and 3 late frames.
        // Written must be within 2 of n, and packets within 2 of written. Both processes together
        // must use under one core.
        bool pass = Math.Abs(pump.Written - n) <= 2 && pump.RepeatedSteady <= n / 200 && clock.Late <= n / 200 &&
                    engineCpu + ffCpu < 1.0 && Math.Abs(outFrames - pump.Written) <= 2;
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"bench: {w}x{h}@{fps} {seconds}s gpuPriority={gpu.GpuPriority} frames={n} written={pump.Written} " +
            $"repeated={pump.Repeated} (after 2 s: {pump.RepeatedSteady}) dropped={pump.Dropped} " +
            $"late={clock.Late} render+readback avg={renderSum / n:F2}ms max={renderMax:F2}ms " +
            $"write avg={pump.AvgWriteMs:F2}ms max={pump.MaxWriteMs:F2}ms " +
            $"cpu engine={engineCpu:F2} ffmpeg={ffCpu:F2} cores out={outFrames} frames => {(pass ? "PASS" : "FAIL")}"));
        // The error handler may still be adding lines, so the list is read under the same lock.
        lock (ffErrors)
            foreach (var e in ffErrors.Take(5))
                Console.WriteLine("ffmpeg: " + e);
        return pass ? 0 : 4;
    }

    // Counts the video packets of the written file with ffprobe; -1 when the answer is not a number.
    private static long CountFrames(string ffmpeg, string file)
    {
        // When ffmpeg is a bare name, the directory is empty and this first tries ffprobe.exe in
        // the current directory.
        string probe = Path.Combine(Path.GetDirectoryName(ffmpeg) ?? "", "ffprobe.exe");
        if (!File.Exists(probe)) probe = "ffprobe"; // from PATH
        var psi = new ProcessStartInfo(probe)
        {
            ArgumentList =
            {
                "-v", "error", "-select_streams", "v:0", "-count_packets", "-show_entries", "stream=nb_read_packets",
                "-of", "csv=p=0", file
            },
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        var p = Process.Start(psi)!;
        // stdout is read to the end before waiting, so a full output pipe cannot deadlock the
        // wait.
        string text = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit(30000);
        return long.TryParse(text, out long v) ? v : -1;
    }
}
