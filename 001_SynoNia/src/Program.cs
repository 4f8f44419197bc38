/*
 * Main chooses a mode from its first argument, trying each check in turn so the first match wins.
 * "--studio" runs LorsaLor.Program.Main on its own thread and returns that exit code. The
 * "--migrate-test" and "--teb-*" modes print to the parent console and return a status code
 * without any GUI. Anything else, including a known flag with too few or unparsable arguments,
 * falls through and starts the WPF App.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;

namespace SynoNia;

public static class Program
{
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId); // for --studio and --migrate-test output

    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--studio")
        {
            // The Studio runs in this process, on a thread of its own, and
            // WPF is never started.
            var rest = args[1..];
            // The "--pipe" form gets no console attached, so its output does not reach the
            // launching shell.
            if (rest.FirstOrDefault() != "--pipe") AttachConsole(-1);
            var code = 0;
            // Main is STAThread, so the studio needs a new thread to run as MTA; code is read only
            // after Join, so the thread's result is set by then.
            var studioThread = new Thread(() => code = LorsaLor.Program.Main(rest)) { Name = "studio" };
            studioThread.SetApartmentState(ApartmentState.MTA);
            studioThread.Start();
            studioThread.Join();
            return code;
        }
        // Migration check on a copy of the data folder, with no GUI.
        if (args.Length > 1 && args[0] == "--migrate-test")
        {
            AttachConsole(-1);
            var source = Path.GetFullPath(args[1]);
            // Both paths lose trailing backslashes and are compared case-insensitively, so
            // "C:\Data\" matches "c:\data" and exits 2.
            if (string.Equals(source.TrimEnd('\\'), Path.GetFullPath(Core.Storage.DataFolders.Resolve()).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("migrate-test: refused, that is the real data folder; give it a copy");
                return 2;
            }
            // Only major, minor and build are passed on; a missing assembly version becomes 0.0.0.
            var v = typeof(Program).Assembly.GetName().Version ?? new Version(0, 0, 0);
            var errs = Storage.MigrationCheck.Run(source,
                new Version(v.Major, v.Minor, v.Build), Console.WriteLine);
            return errs.Count == 0 ? 0 : 1;
        }
        // `--teb-probe <file>`
        if (args.Length > 1 && args[0] == "--teb-probe")
        {
            AttachConsole(-1);
            return Services.TwitchEnhancedClient.Probe(Path.GetFullPath(args[1]), Console.WriteLine);
        }
        // `--teb-selftest <arg>`
        if (args.Length > 1 && args[0] == "--teb-selftest")
        {
            AttachConsole(-1);
            return Services.TwitchEnhancedClient.SelfTest(args[1], Console.WriteLine);
        }
        // `--teb-bwtest <minutes> <out> [arg]`, minutes held to 5..120.
        if (args.Length > 2 && args[0] == "--teb-bwtest" && int.TryParse(args[1], out var bwTestMinutes))
        {
            AttachConsole(-1);
            // Minutes are held to 5..120, so 3 becomes 5 and 200 becomes 120; the fourth argument
            // is null when absent.
            return Services.TwitchEnhancedClient.BandwidthTest(
                Math.Clamp(bwTestMinutes, 5, 120), Path.GetFullPath(args[2]),
                args.Length > 3 ? args[3] : null, Console.WriteLine);
        }
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
