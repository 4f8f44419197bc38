/*
 * Dispatches on the first command-line argument to either the pipe server or one of many developer
 * self-tests and probes, and each handler returns the process exit code. The switch picks a
 * handler by the literal first token. Later arguments are read by position or by whether a flag is
 * present, and Arg fetches the value that follows a named flag. Any exception thrown while parsing
 * or running is caught at the top level, printed to standard error and turned into exit code 1.
 */
using System.Globalization;
using System.Linq;
using LorsaLor.Gpu;

namespace LorsaLor;

/// <summary>Entry point. <c>--pipe &lt;name&gt; [--no-camera]</c> runs the server; the rest are
/// developer self-tests. Exit codes: 0 success, 1 failure, 2 usage, 3 self-test comparison out of
/// tolerance.</summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // A missing positional argument throws IndexOutOfRangeException and a malformed number
        // throws FormatException from int.Parse or double.Parse. Both land in the catch below and
        // exit 1, not the usage code 2.
        try
        {
            // An empty argument list becomes the empty string, which matches no case and falls
            // through to Usage, so running with no arguments exits 2. For --bench the size token
            // is split on 'x' twice, so "1280x720" yields width 1280 and height 720. GPU priority
            // stays on unless --no-gpu-priority appears anywhere in the arguments.
            return (args.FirstOrDefault() ?? "") switch
            {
                // Print version, adapter and GPU priority, then exit.
                "--version" =>
                    RunVersion(),

                // Render the synthetic testsrc pattern to a checkpoint PNG. --reference compares
                // against a known-good PNG and exits 3 when the mean pixel difference exceeds 3.0.
                "--selftest" => SelfTest.Run(args.ElementAtOrDefault(1) ?? "selftest.png", Arg(args, "--reference")),

                // Render the real composited output: background source + positioned sources.
                "--selftest-frame" => SelfTest.RunFrame(args.ElementAtOrDefault(1) ?? "selftest-frame.png", Arg(args, "--reference")),

                // Encode a WxH pattern at FPS for SECONDS and stream it into <ffmpeg>.
                "--bench" =>
                    Bench.Run(int.Parse(args[1].Split('x')[0]), int.Parse(args[1].Split('x')[1]),
                        int.Parse(args[2]), int.Parse(args[3]), args[4], args[5], !args.Contains("--no-gpu-priority")),

                "--capture-test" =>
                    CaptureTest.Run(args[1], args[2]),

                "--synctest" => SyncTest.Run(args[1], args[2], false),

                "--synctest-gpu" => SyncTest.Run(args[1], args[2], true),

                // Windowed without --test-run, which also turns off the camera.
                "--pipe" => RunPipe(args),

                "--camera-list" =>
                    CameraListTest(modes: args.Contains("--modes")),

                // --camera-probe [seconds]
                "--camera-probe" =>
                    CameraProbe.Run(double.Parse(args.ElementAtOrDefault(1) ?? "3", CultureInfo.InvariantCulture)),

                "--picture-test" or "--filter-test" => PictureTest.Run(),

                "--camera-controls-debug" => CameraControlsDebug.Run(int.Parse(args[1])),
                "--webcam-test" => WebcamLayerTest.Run(int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), args.ElementAtOrDefault(5) ?? "", double.Parse(args.ElementAtOrDefault(6) ?? "25", CultureInfo.InvariantCulture)),

                "--camera-probe-one" =>
                    CameraProbe.RunOne(int.Parse(args[1]), int.Parse(args[2]), double.Parse(args[3], CultureInfo.InvariantCulture)),

                "--gpu-encode-test" =>
                    GpuEncodeTest.Run(args[1], int.Parse(args.ElementAtOrDefault(2) ?? "6")),

                "--gpu-stress" =>
                    LoadTest.Stress(int.Parse(args[1]), int.Parse(args.ElementAtOrDefault(2) ?? "400")),

                "--load-test" =>
                    LoadTest.Run(args[1], int.Parse(args.ElementAtOrDefault(2) ?? "20"), int.Parse(args.ElementAtOrDefault(3) ?? "400"), args.Contains("--with-screen")),

                "--alerts-test" => AlertsTest.Run(),

                "--web-test" => WebTest.Run(),

                "--video-test" => VideoTest.Run(args[1]),

                "--letterbox-test" => LetterboxTest.Run(),

                "--denoise-test" => DenoiseTest.Run(),

                "--audio-test" =>
                    AudioTest.Run(int.Parse(args.ElementAtOrDefault(1) ?? "3")),

                "--preview-demo" => PreviewDemo.Run(args[1], int.Parse(args[2])),

                _ => Usage(),
            };
        }
        catch (Exception e)
        {
            // ToString on the exception prints its type, message and stack trace, not just the
            // message.
            Console.Error.WriteLine("LorsaLor failed: " + e);
            return 1;
        }
    }

    /// <summary>
    /// Creates a GPU device, allowing the WARP adapter, only to report which adapter was chosen and
    /// its priority. The device is disposed when the method returns.
    /// </summary>
    private static int RunVersion()
    {
        using GpuDevice gpu = GpuDevice.Create(allowWarp: true);
        Console.WriteLine($"LorsaLor {typeof(Program).Assembly.GetName().Version} on {gpu.AdapterName}, GPU priority {gpu.GpuPriority}");
        return 0;
    }

    private static int RunPipe(string[] args)
    {
        // The test profile flag is set before Server.Run is entered, so it is already in place
        // while the server runs.
        Web.WebHost.TestProfile = args.Contains("--test-run");
        // args[1] is the pipe name, so a bare --pipe throws and exits 1. The camera is enabled
        // only when neither --no-camera nor --test-run is present.
        return Server.Run(args[1], !args.Contains("--no-camera") && !args.Contains("--test-run"));
    }

    private static int CameraListTest(bool modes)
    {
        // The modes flag decides whether each camera's mode list is printed. The second argument
        // is passed as given.
        List<SynoNia.Core.Studio.CameraInfo> cameras = Media.CameraList.Read(modes, false);
        // An empty list prints a single explanatory line instead of the header. Otherwise each
        // camera is numbered by its list index, and with --modes its modes are indented beneath it
        // with their own indices.
        Console.WriteLine(cameras.Count == 0
            ? "cameras: none (Media Foundation lists no camera; a DirectShow-only virtual camera does not show here)"
            : "cameras:" + string.Concat(cameras.Select((c, ci) => Environment.NewLine + "  " + ci + " " + c.Name + (modes
                ? string.Concat(c.Modes.Select((m, mi) => Environment.NewLine + $"    {mi}: {m.Width}x{m.Height} {m.Fps} fps {m.Format}"))
                : ""))));
        return 0;
    }

    private static int Usage()
    {
        Console.Error.WriteLine("usage: LorsaLor --version | --selftest <out.png> [--reference <png>] | --bench <WxH> <fps> <seconds> <ffmpeg> <out.mp4> [--no-gpu-priority] | --preview-demo <name> <seconds>");
        // Exit code 2 marks a usage error, distinct from 1 for a thrown exception and 3 for a
        // failed comparison.
        return 2;
    }

    /// <summary>
    /// Returns the value following the first occurrence of a flag, wherever the flag sits in the
    /// argument list.
    /// </summary>
    internal static string? Arg(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        // Null covers both an absent flag and a flag that is the last argument with nothing after
        // it. For ["--selftest", "a.png", "--reference", "b.png"], i is 2 and the result is
        // "b.png"; for ["--selftest", "--reference"], i + 1 equals the length, so the result is
        // null.
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }
}
