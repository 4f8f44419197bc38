/*
 * A single-instance WPF tray application whose startup either runs one self-contained test, bench
 * or snapshot and exits, or becomes the running copy. Launches that find the named mutex already
 * taken pass on any link through a request file, set the named show event and shut down; "--exit"
 * only sets the named exit event. The running copy settles the data folder, opens the store,
 * builds the static Services, runs the update check behind the loading screen, then creates the
 * main window and the tray and starts two background threads that wait for the show and exit
 * events. Static members such as Services, Updates, DataDir and the popup and notice state are
 * shared with the rest of the program through App. OnExit saves the window's place, disposes the
 * updater, hotkeys and tray, stops the services and releases the mutex.
 */
using System.Diagnostics;

using System.Text.Json;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Input;

using System.Windows.Media;

using System.Windows.Media.Imaging;

using Wpf.Ui.Appearance;

using SynoNia.Core.Games;

using SynoNia.Core.Notifications;

using SynoNia.Core.Startup;

using SynoNia.Core.Storage;

using SynoNia.Core.Streaming;

using SynoNia.Core.Studio;

using SynoNia.Core.Talkie;

using SynoNia.Services;

using SynoNia.Storage;

using SynoNia.ViewModels;

using SynoNia.Views;

using H.NotifyIcon;

using System.IO;



namespace SynoNia;



/// <summary>

/// MELVITRA HQ Beta: one application, no background helper or Windows service.

/// The tray offers "Show MELVITRA HQ", "Pause pinning", "Stop stream" (while live)

/// and "Exit", and a left-click brings the window forward.

///

/// A second launch brings the running copy forward. "--exit" asks the running

/// copy to close (the installer uses this so it can replace the files).

/// </summary>

public partial class App : System.Windows.Application

{

    /// <summary>

    /// The data folder; resolved again once the data folder move has run.

    /// </summary>

    public static string DataDir { get; private set; } = DataFolders.Resolve();



    // What happened while the data folder was being worked out (moving settings,

    // tidying up, opening the store); written to the log once the services exist.

    private static readonly System.Collections.Generic.List<string> _moveLog = new();



    /// <summary>
    /// Created with initiallyOwned set, so only the launch that really created it owns it; that
    /// copy holds it until OnExit releases it.
    /// </summary>
    private Mutex? _mutex;

    /// <summary>
    /// An auto-reset named event shared by all launches: each Set by a later launch wakes the
    /// show-signal thread once and resets itself, so every later launch brings the window forward
    /// exactly one time.
    /// </summary>
    private EventWaitHandle? _showEvent;

    /// <summary>
    /// Null until CreateTray runs, and it stays null on the test, snapshot and second-launch paths;
    /// SetTrayDot and ShowPopup do nothing while it is null.
    /// </summary>
    private TaskbarIcon? _tray;

    /// <summary>
    /// Overwritten by every ShowPopup call, including calls with no action, so a click on an older
    /// balloon runs whatever the newest popup left here.
    /// </summary>
    private static Action? _popupClicked; // what the last popup does when it is clicked

    /// <summary>
    /// Stays null in snapshot mode, because ShowScreenNotice returns before it would create the
    /// window.
    /// </summary>
    private static ScreenNoticeWindow? _screenNotices; // the one stack, made on first use

    /// <summary>
    /// The plain tray icon, loaded from the resources the first time SetTrayDot runs; later calls
    /// reuse it.
    /// </summary>
    private System.Drawing.Icon? _trayIcon;

    /// <summary>
    /// The same icon with the unread dot drawn on it, built in the same first SetTrayDot call and
    /// swapped in whenever there is something unread.
    /// </summary>
    private System.Drawing.Icon? _trayIconDot;

    /// <summary>
    /// Created only by the copy that owns the mutex; an "--exit" launch opens it by name and sets
    /// it, which wakes the exit-signal thread.
    /// </summary>
    private EventWaitHandle? _exitEvent;

    /// <summary>
    /// Every Step call on it goes through ?., so on launches without a loading screen, and after
    /// the close callback sets it back to null, those calls do nothing.
    /// </summary>
    private SplashWindow? _splash; // until the window is open and its content has drawn



    /// <summary>
    /// Set once in OnStartup after the data folder is settled, or in RunSnapshotAsync; until then
    /// it is null despite its type, and the handlers and threads below only start after it is set.
    /// </summary>
    public static AppServices Services { get; private set; } = null!;

    /// <summary>The key combinations. Null until the service comes up or when creating it failed.</summary>

    public static SynoNia.Services.HotkeyService? Hotkeys { get; private set; }

    /// <summary>
    /// Set in OnStartup and RunSnapshotAsync; it stays null on launches that return early, which is
    /// why ShowMainWindow and OnExit read it through ?..
    /// </summary>
    public static UpdateService Updates { get; private set; } = null!;

    /// <summary>
    /// Set to true by ExitGracefullyAsync just before Shutdown.
    /// </summary>
    public static bool IsShuttingDown { get; set; }

    /// <summary>
    /// Turned on at the start of RunSnapshotAsync; ShowScreenNotice checks it and shows nothing
    /// while it is set.
    /// </summary>
    public static bool IsSnapshot { get; private set; }



    /// <summary>
    /// The order matters: test switches come first and end the process, snapshot mode follows, then
    /// "--exit", then the single-instance check, then the data folder move before any store is
    /// opened, then Services, then the update check before any window exists, and only then the
    /// window, the tray, start arguments, the loading screen close and the signal threads.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)

    {

        // Here DataDir is still the value resolved when the type was first used, before any move;
        // the test modes below write beneath it.
        Directory.CreateDirectory(DataDir);



        // Self-test: runs against its own file and exits with its result.

        if (e.Args.Contains("--selftest"))

        {

            // The self-test file's path comes from the data layout; its folder is created first so
            // the test can write there.
            var path = new DataLayout(DataDir).SelfTest;

            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // Environment.Exit ends the process with the test's result as its code, so nothing
            // below runs and no window is ever made.
            System.Environment.Exit(SelfTest.Run(path));

        }

        // Test harness for the loading-screen download: downloads, writes the

        // verdict to a file and exits.

        var stdl = Array.IndexOf(e.Args, "--startup-download-test");

        // Four values must follow the switch: with the switch at index 0, Length must be at least
        // 5 so that the fourth value, the verdict file, exists. The second value is parsed as a
        // long, and a non-number throws before anything is downloaded.
        if (stdl >= 0 && stdl + 4 < e.Args.Length)

        {

            // A loading screen is shown so the progress callback below has something to draw into.
            var testSplash = new SplashWindow("Starting MELVITRA HQ Beta");

            testSplash.Show();

            // The download goes to a fixed name in a temp subfolder and is deleted once its size
            // has been written to the verdict file.
            var p = Path.Combine(Path.GetTempPath(), "melvitra-startup-download-test", "setup.exe");

            var dl = UpdateService.DownloadOnLoadingScreenAsync(e.Args[stdl + 1], p,

                long.Parse(e.Args[stdl + 2]), e.Args[stdl + 3], "test", (t, pct) => testSplash.Step(t, pct));

            // PushFrame runs a nested dispatcher loop on the UI thread, so the loading screen
            // keeps drawing while the code waits. The continuation runs on the thread pool
            // (TaskScheduler.Default) and clears Continue when the task ends, whether it succeeded
            // or failed, which leaves the loop.
            var frame = new System.Windows.Threading.DispatcherFrame();

            dl.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);

            System.Windows.Threading.Dispatcher.PushFrame(frame);

            // The verdict is "ok " followed by the file's length in bytes, or "failed " followed
            // by the innermost exception message.
            File.WriteAllText(e.Args[stdl + 4], dl.IsCompletedSuccessfully

                ? "ok " + new FileInfo(p).Length : "failed " + dl.Exception?.GetBaseException().Message);

            // Deleting the download is best effort; a failure is ignored.
            try { File.Delete(p); } catch { }

            // The exit code is 0 on success and failure alike; only the verdict file tells them
            // apart.
            System.Environment.Exit(0);

        }

        // Game Mode rules test; its result is the exit code.

        int gmt;

        // One value must follow the switch; the test's result becomes the exit code.
        if ((gmt = Array.IndexOf(e.Args, "--game-mode-test")) >= 0 && gmt + 1 < e.Args.Length)

        {

            System.Environment.Exit(GameModeTest.Run(e.Args[gmt + 1]));

        }

        // Game Mode bench; its result is the exit code.

        int gmb;

        // Two values must follow the switch. The first is parsed with the invariant culture, so
        // "1.5" reads the same on every regional setting; the second is passed on as written.
        if ((gmb = Array.IndexOf(e.Args, "--game-mode-bench")) >= 0 && gmb + 2 < e.Args.Length)

        {

            System.Environment.Exit(GameModeBench.Run(

                double.Parse(e.Args[gmb + 1], System.Globalization.CultureInfo.InvariantCulture),

                e.Args[gmb + 2]));

        }

        // The same bench's CPU noise measurement.

        int cnz;

        // One number must follow, parsed with the invariant culture like the bench's.
        if ((cnz = Array.IndexOf(e.Args, "--cpu-noise")) >= 0 && cnz + 1 < e.Args.Length)

        {

            System.Environment.Exit(GameModeBench.Noise(

                double.Parse(e.Args[cnz + 1], System.Globalization.CultureInfo.InvariantCulture)));

        }

        // Both the page name and the output file must follow "--snapshot"; if either is absent,
        // startup goes on as a normal launch.
        var snap = Array.IndexOf(e.Args, "--snapshot");

        if (snap >= 0 && snap + 2 < e.Args.Length)

        {

            // Snapshot mode: "--snapshot page file" draws that page into the file

            // (or writes its report next to it) and exits.

            base.OnStartup(e);

            // The task is discarded because RunSnapshotAsync ends the process itself with
            // Environment.Exit. Returning here means no mutex, tray or signal thread is created,
            // so a snapshot can run next to a running copy.
            _ = RunSnapshotAsync(e.Args[snap + 1], e.Args[snap + 2]);

            return;

        }



        // Checked before the mutex is created, so an "--exit" launch never becomes the running
        // copy itself.
        if (e.Args.Contains("--exit"))

        {

            try

            {

                // TryOpenExisting returns false when no copy is running, and then nothing is
                // signalled; any error is swallowed and this launch just ends.
                if (EventWaitHandle.TryOpenExisting("Local\\VellaVo.Exit", out var ev))

                {

                    ev.Set();

                    ev.Dispose();

                }

            }

            catch { }

            // Shutdown ends this launch without a window.
            Shutdown();

            return;

        }



        // The link is null when the switch or its value is absent, or when AppLink.Parse returns
        // null for the value.
        int linkArg = Array.IndexOf(e.Args, "--link");

        AppLink? link = linkArg >= 0 && linkArg + 1 < e.Args.Length ? AppLink.Parse(e.Args[linkArg + 1]) : null;



        // The name uses the Local\ namespace, so the single-instance rule holds within one Windows
        // session. `first` is true only for the launch that created the mutex.
        _mutex = new Mutex(true, "Local\\VellaVo", out bool first);

        // Created, or opened if it already exists, before the branch below, so a second launch can
        // Set the event that the first copy waits on.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\VellaVo.Show");

        // Another copy already owns the mutex: this launch only hands over its link, signals and
        // leaves.
        if (!first)

        {

            // An event carries no data, so the link travels in a file that the running copy reads
            // in ConsumeLinkRequest once the event below wakes it.
            if (link is not null)

            {

                try

                {

                    // The file is written before the event is set, so the running copy finds it
                    // when it wakes; failures are swallowed and only the bring-forward then
                    // happens.
                    Directory.CreateDirectory(Path.GetDirectoryName(LinkRequestFile)!);

                    File.WriteAllText(LinkRequestFile, link.ToUri());

                }

                catch { }

            }

            // Wakes the running copy's show-signal thread.
            _showEvent.Set();

            // OnExit still runs after this; its ReleaseMutex call throws for a mutex this launch
            // does not own, and the catch there takes it.
            Shutdown();

            return;

        }



        // Created only after this copy owns the mutex, so only the running copy ever waits on it.
        _exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\VellaVo.Exit");



        // The dark theme and Mica backdrop are applied before any window, the loading screen
        // included, is created.
        Wpf.Ui.Appearance.ApplicationThemeManager.Apply(

            Wpf.Ui.Appearance.ApplicationTheme.Dark,

            Wpf.Ui.Controls.WindowBackdropType.Mica,

            true);



        // Decide up front whether this launch will show the window: only then does

        // the loading screen appear. A --link follow always leaves the window open,

        // and so does the restart after an update that left a page to resume.

        bool updatedStart = e.Args.Contains("--updated");

        // Read once through a read-only store from the folder as it is before the move; it is used
        // only to decide on the loading screen and its theme.
        SynoNia.Services.AppSettings settingsAtStart;

        // True only on the restart after an update ("--updated") when the store holds a "resume"
        // document.
        bool resumeWindow;

        {

            // The using declaration closes the read-only store at the end of this block, before
            // the data folder move below touches any files.
            using var settingsDocsAtStart = SynoNia.Storage.DataStore.OpenReadOnly(DataDir);

            settingsAtStart = new SynoNia.Services.SettingsStore(settingsDocsAtStart).Load();

            resumeWindow = updatedStart && settingsDocsAtStart.Read("resume") is not null;

        }

        // The loading screen appears when a link is followed, when a page is to be resumed, or
        // when StartupDecision says this launch shows the window; otherwise _splash stays null.
        if (link is not null || resumeWindow

            || StartupDecision.ShowsWindow(e.Args, settingsAtStart.OpenWindowAtStartup, false))

        {

            // The theme from the stored settings is applied before the loading screen is created,
            // so it opens in that theme.
            ThemeService.Apply(settingsAtStart.Theme);

            // The shown version comes from the assembly, or 0.0.0 when the assembly has none.
            var shownVersion = SynoNia.Core.Edition.DisplayVersion(

                typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0));

            // After an update the loading screen names the new version; otherwise it shows the
            // plain starting text.
            _splash = new SplashWindow(updatedStart

                ? "MELVITRA HQ Beta is updated to " + shownVersion

                : "Starting MELVITRA HQ Beta");

            _splash.Show();

            // The loading screen's percentages rise through startup: 5 here, then 10, 15, 25, 42,
            // 55, 68 and 84 at the later steps.
            _splash.Step("Getting ready…", 5);

        }



        // Data folder move, before the first read: settings left in the legacy

        // folder move to the new one.



        try

        {

            // The move is looked up under the local application data folder.
            var lad = SynoNia.Core.Storage.DataFolders.LocalAppData;

            // Legacy returns null when there is no legacy folder, and then no move runs.
            var legacy = SynoNia.Core.Storage.DataFolders.Legacy(lad);

            // The move is skipped when the running program itself lies inside the legacy folder.
            // The appended backslash keeps a sibling folder whose name only begins with the legacy
            // path from counting as inside: for a legacy folder D:\A, a program in D:\AB\bin does
            // not match.
            if (legacy is not null && !AppContext.BaseDirectory.StartsWith(legacy + "\\", StringComparison.OrdinalIgnoreCase))

            {

                // This step only shows on the loading screen when a move actually runs.
                _splash?.Step("Moving your settings to their new folder…", 10);

                // The move gets the legacy and new folders, a callback, a 20-second bound and
                // _moveLog.Add as its log, because the real log does not exist yet.
                SynoNia.Core.Storage.DataFolderMove.Run(legacy,

                    SynoNia.Core.Storage.DataFolders.New(lad),

                    SynoNia.Services.LeftoverBrowsers.End,

                    null, TimeSpan.FromSeconds(20), _moveLog.Add);

            }

            var old = SynoNia.Core.Storage.DataFolders.Old(lad);

        }

        catch (Exception ex) { _moveLog.Add("data folder: the move failed: " + ex.Message); }



        // Resolved again now that the move has run.

        DataDir = SynoNia.Core.Storage.DataFolders.Resolve();

        // DataDir is re-resolved after the move so that everything from here on uses the settled
        // folder, and that folder is created if it does not exist.
        Directory.CreateDirectory(DataDir);



        // It gets the loading screen, possibly null, and writes its notes to the same startup log
        // list.
        BetaStart.OfferCopy(DataDir, _splash, _moveLog.Add);



        _splash?.Step("Tidying up your settings…", 15);

        var ver = typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0);

        try { SynoNia.Core.Storage.LayoutMove.Run(DataDir, new Version(ver.Major, ver.Minor, ver.Build), SynoNia.Services.LeftoverBrowsers.End, _moveLog.Add); }

        catch (Exception ex) { _moveLog.Add("tidy-up: failed: " + ex.Message); }

        // This variable holds either the opened store or the folder-based fallback below.
        DataStore.Opened settings;

        // When it works, DataStore.Open may still add its own notes to the startup log.
        try { settings = DataStore.Open(DataDir, _moveLog.Add); }

        catch (Exception ex)

        {

            // A locked or unusable store must never keep the app from starting:

            // it works from the .json files in the data folder this time.

            _moveLog.Add("settings: could not be opened, the .json files are used this time: " + ex.Message);

            // The notice text given here is shown later as a tray popup, once the tray exists.
            settings = new DataStore.Opened(new FolderDocs(DataDir), "MELVITRA HQ could not open its settings file this time. It starts with what it has and tries again at the next start.");

        }



        // base.OnStartup runs only after the store is settled, and it is skipped entirely on the
        // test and "--exit" paths.
        base.OnStartup(e);

        _splash?.Step("Loading your games and settings…", 25);

        // Services reads the settings again from the settled folder, so the theme is applied a
        // second time in case the move or tidy-up changed it.
        Services = AppServices.Create(DataDir, settings.Docs);

        ThemeService.Apply(Services.Settings.Theme);



        // The data folder moving ran before this service existed (and must, see above);

        // its notes and the store's verdict land in the same log now.

        foreach (var line in _moveLog) Services.Log.Log(line);



        // The three handlers are attached only once Services exists, because each of them logs
        // through it.
        DispatcherUnhandledException += (_, ex) =>

        {

            Services.Log.Log("UNHANDLED: " + ex.Exception);

            // Marking it handled keeps the dispatcher, and with it the tray, running after a UI
            // exception.
            ex.Handled = true; // do not tear the tray app down because the stream page threw once

        };

        // An await that failed without anything watching it: logged, and marked

        // observed only after the log line.

        TaskScheduler.UnobservedTaskException += (_, ex) =>

        {

            // GetBaseException unwraps the task's AggregateException down to the innermost
            // exception, so the log line names the real failure.
            Services.Log.Log("UNOBSERVED: " + ex.Exception?.GetBaseException());

            ex.SetObserved();

        };

        // A fatal exception gets one line in the log before the process ends.

        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>

        {

            // The log call is wrapped because logging can itself throw while the process is going
            // down, and nothing more can be done then.
            try { Services.Log.Log("FATAL: " + ex.ExceptionObject); } catch { }

        };



        // GPU priority with the CPU plan's mask; none while Game Mode has the

        // other die asleep.

        try

        {

            // GpuPriority is given a function rather than a value, so the mask is read again each
            // time it is asked for: 0 while Game Mode has the other die asleep, otherwise the CPU
            // plan's mask. Any failure is logged and startup continues.
            SynoNia.Win32.GpuPriority.Start(Services.Log.Log, () =>

                Services.GameMode.OtherDieAsleep ? 0UL : Services.CpuPlan.MelvitraMask);

        }

        catch (Exception ex) { Services.Log.Log("gpu: priority not set: " + ex.Message); }



        _splash?.Step("Starting the pinning and the sensors…", 42);

        // Services.Start runs after the exception handlers are attached, so failures from what it
        // starts reach the log.
        Services.Start();

        StartupClock.Mark("pinning and sensors running");



        _splash?.Step("Looking for updates…", 55);

        // The updater is created only after Services.Start.
        Updates = new UpdateService(Services);

        // BeginInvoke queues the popup on the UI thread whichever thread calls Notify. The page
        // source right after uses Invoke instead, because it must wait for the answer; it reports
        // "talkie" while there is no main window or view model.
        Updates.Notify = (title, body) => Current.Dispatcher.BeginInvoke(() => ShowPopup(title, body));

        // The updater asks which page is on screen; read on the dispatcher.

        Updates.SetPageSource(() => Current.Dispatcher.Invoke(() =>

            (MainWindow as MainWindow)?.ViewModel is var vm && vm is not null

                ? (vm.IsTalkie ? "talkie" : vm.IsDiscord ? "discord" : vm.ActivePage) : "talkie"));



        // On the restart after an update the check at startup is skipped.
        if (!updatedStart)

        {

            // This is decided again from Services.Settings, which are read from the settled
            // folder, rather than from the settings read before the move.
            var openWindowNow = link is not null

                || StartupDecision.ShowsWindow(e.Args, Services.Settings.OpenWindowAtStartup, false);

            // An update found at startup is handled from the loading screen; when

            // the new copy is starting, this one leaves.

            var startTask = Updates.UpdateAtStartupAsync(openWindowNow,

                (text, pct) => _splash?.Step(text, pct));

            // The same nested dispatcher loop as in the download test keeps the loading screen
            // drawing while the update check runs.
            var frame = new System.Windows.Threading.DispatcherFrame();

            startTask.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);

            System.Windows.Threading.Dispatcher.PushFrame(frame);

            // A true result means a newer copy is starting: OnStartup returns with no window, tray
            // or signal threads in this copy.
            if (startTask.IsCompletedSuccessfully && startTask.Result) return; // the new copy is starting

        }



        // Regular update checks start only once the check at startup has finished or been skipped.
        Updates.Start();



        // Started after the updater and before the hotkeys and the window.
        Services.HelperSetup.Start();



        // If the hotkey service cannot be created, Hotkeys stays null and the failure is logged,
        // so the app still starts.
        try { Hotkeys = new SynoNia.Services.HotkeyService(Services); }

        catch (Exception ex) { Services.Log.Log("hotkeys unavailable: " + ex.Message); }



        _splash?.Step("Opening MELVITRA HQ…", 68);

        // MainWindow is assigned before the tray and the start arguments, because ShowMainWindow,
        // Follow and ConsumeLinkRequest all find the window through it.
        var main = new MainWindow();

        MainWindow = main;

        // CreateTray reads Services.Settings and subscribes to Services.Stream, so it must run
        // after Services exists.
        CreateTray();



        // "--open" picks the game whose process name matches, ignoring case; an unknown name opens
        // nothing.
        int openIdx = Array.IndexOf(e.Args, "--open");

        if (openIdx >= 0 && openIdx + 1 < e.Args.Length)

        {

            var game = Services.Doc.Games.FirstOrDefault(x => x.ProcessName.Equals(e.Args[openIdx + 1], StringComparison.OrdinalIgnoreCase));

            if (game is not null) main.ViewModel.ShowGame(game);

        }

        // Only "cpu", "settings", "stream" and "talkie" are acted on; any other value is ignored.
        int pageIdx = Array.IndexOf(e.Args, "--page");

        if (pageIdx >= 0 && pageIdx + 1 < e.Args.Length)

        {

            if (e.Args[pageIdx + 1] == "cpu") main.ViewModel.ShowCpuInfo();

            else if (e.Args[pageIdx + 1] == "settings") main.ViewModel.ShowSettings();

            else if (e.Args[pageIdx + 1] == "stream") main.ViewModel.ShowStream();

            else if (e.Args[pageIdx + 1] == "talkie") main.ViewModel.ShowTalkie();

        }

        // It runs after "--open" and "--page", so the link's page is the last one asked for.
        if (link is not null) Follow(main, link);



        // The window comes back after an update to the page it was on.

        var resumePage = UpdateService.PageToResume(Services.Docs);

        // A page left to resume after an update takes precedence; any unknown value opens the home
        // page, and the window is always shown in this case.
        if (resumePage is not null)

        {

            Services.Log.Log("update: back on the " + resumePage + " page");

            switch (resumePage)

            {

                case "cpu": main.ViewModel.ShowCpuInfo(); break;

                case "overlay": main.ViewModel.ShowOverlay(); break;

                case "stream": main.ViewModel.ShowStream(); break;

                case "games": main.ViewModel.ShowGames(); break;

                case "settings": main.ViewModel.ShowSettings(); break;

                case "checkup": main.ViewModel.ShowCheckup(); break;

                case "discord": main.ViewModel.ShowDiscord(); break;

                default: main.ViewModel.ShowHome(); break;

            }

            // Shown regardless of the open-at-startup setting, so the user lands back where they
            // were.
            ShowMainWindow();

        }

        else if (StartupDecision.ShowsWindow(e.Args, Services.Settings.OpenWindowAtStartup, link is not null))

        {

            // Otherwise the window shows only when StartupDecision says so, with the link's
            // presence passed in.
            ShowMainWindow();

        }



        // The TALKIE page is built in the background while it waits, so the first

        // click is not its first paint.

        main.StartTalkieInBackground();

        // The Discord app comes up in the background as well when the settings ask for it.

        if (Services.Settings.DiscordInBackground && !Services.Settings.HideDiscord) Services.DiscordView.StartAsync();



        // The loading screen closes once the window is open and its content has

        // drawn (or after twelve seconds, whatever comes first, so nothing is stuck).

        if (_splash is not null)

        {

            // A loading screen only exists when this launch meant to show the window, so the
            // window is shown here if nothing above did, so that its content can draw.
            if (!main.IsVisible) ShowMainWindow();

            // The loading screen stays above the window until it closes.

            _splash.Topmost = true;

            // The window is shown but its content is not yet drawn; wait for that

            // before the splash goes (first render is the signal; the twelve

            // seconds below still bound it).

            _splash.Step(main.ViewModel.IsTalkie ? "Loading TALKIE…" : "Almost ready…", 84);

            // Set by the first ContentRendered event; the close condition below reads it through
            // the lambda's capture.
            bool drawn = false;

            main.ContentRendered += (_, _) => { drawn = true; StartupClock.Mark("window shown"); };

            // The loading screen closes when the content has drawn and, if TALKIE is the current
            // page, that page is live, or after twelve seconds. The close callback clears _splash
            // so later Step calls do nothing, and activates the window if it is visible.
            _splash.CloseWhen(

                () => drawn && (!main.ViewModel.IsTalkie || Services.Talkie.PageIsLive),

                TimeSpan.FromSeconds(12),

                () =>

                {

                    _splash = null;

                    StartupClock.Mark("loading screen closed");

                    if (main.IsVisible) main.Activate();

                });

        }



        // Steam compatibility and the game shortcuts: last, so nothing that matters

        // waits behind them.

        ShortcutRepair.RunInBackground(Services);



        // Set by the fallback above when the store could not be opened, and possibly by
        // DataStore.Open itself.
        var settingsNotice = settings.Notice;

        if (settingsNotice is not null)

        {

            // At idle priority, once the tray icon is up.

            Current.Dispatcher.BeginInvoke(() => ShowPopup("MELVITRA HQ settings", settingsNotice), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        }

        // A non-null result from Repair is logged as the old autostart command; any failure is
        // only logged and never stops startup.
        try

        {

            var oldCommand = SynoNia.Services.StartupRegistration.Repair();

            if (oldCommand is not null) Services.Log.Log("autostart entry brought up to date: " + oldCommand);

        }

        catch (Exception ex) { Services.Log.Log("autostart entry could not be updated: " + ex.Message); }



        // Bring-to-front signals from later launches.

        var signalThread = new Thread(() =>

        {

            // The loop never ends; the thread is a background thread, so it does not keep the
            // process alive at shutdown. Each wake first brings the window forward and then
            // follows a waiting link request, both queued onto the UI thread.
            while (true)

            {

                _showEvent.WaitOne();

                Current.Dispatcher.BeginInvoke(() => { ShowMainWindow(); ConsumeLinkRequest(); });

            }

        }) { IsBackground = true, Name = "show-signal" };

        // Started last, once the window, the tray and Services are in place for what it queues.
        signalThread.Start();



        // The thread waits once: the first Set of the exit event queues the graceful exit on the
        // UI thread, and the thread ends after that.
        var exitThread = new Thread(() =>

        {

            _exitEvent?.WaitOne();

            Current.Dispatcher.BeginInvoke(async () => await ExitGracefullyAsync("exit requested (installer or --exit)"));

        }) { IsBackground = true, Name = "exit-signal" };

        exitThread.Start();



    }



    // Depth first, the first element of the type below parent.

    private static T? FindChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject

    {

        // Pre-order depth-first search: each child is tested before its own descendants and before
        // the next sibling, and the first match found wins; null when nothing below parent has the
        // type.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)

        {

            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T t) return t;

            var found = FindChild<T>(child);

            if (found is not null) return found;

        }

        return null;

    }



    // The studio's idle stop on the real machine: it runs with the Stream page,

    // stops a while after the page goes unless its output runs, and Go live

    // starts it again. The results go to a file.

    private async Task StudioIdleTestAsync(string file)

    {

        // Each result line starts with "ok    " or "FAIL  ", both six characters wide, so the
        // descriptions line up in the file.
        var lines = new List<string>();

        void R(bool ok, string what) => lines.Add((ok ? "ok    " : "FAIL  ") + what);



        // IdleStop is shortened to 3 seconds for the whole process, so the idle stop falls well
        // inside the waits below.
        SynoNia.Services.StudioHost.IdleStop = TimeSpan.FromSeconds(3);

        var studio = Services.Studio;

        // Wait polls every 100 ms up to seconds × 10 times and returns the condition's final
        // value: Wait(ok, 30) gives up after about 300 polls (roughly 30 s) and returns early as
        // soon as ok() is true.
        static async Task<bool> Wait(Func<bool> ok, int seconds)

        {

            for (int i = 0; i < seconds * 10 && !ok(); i++) await Task.Delay(100);

            return ok();

        }



        // Each step checks one rule of the idle stop, and the steps build on each other, so their
        // order must stay.
        studio.SetStageShown(true); // the page is up

        R(await Wait(() => studio.Running, 30), "the engine starts with the Stream page");



        studio.SetStageShown(false); // the page goes

        // 1.5 s is half of the 3-second idle stop, so the engine must still be running at this
        // point.
        await Task.Delay(1500);

        R(studio.Running, "it keeps running right after the page went");

        // The engine should stop within 15 s once the page has gone and no output is running.
        R(await Wait(() => !studio.Running, 15), "it stops a while after the page went");



        studio.SetStageShown(true); // back to the page

        R(await Wait(() => studio.Running, 30), "it starts again when the page comes back");



        // Preparing an output 1280 × 720 at 30 fps stands in for Go live while the page is still
        // shown.
        studio.PrepareOutput(1280, 720, 30); // Go live on, the page still up

        studio.SetStageShown(false);

        // Six seconds is twice the idle stop, so only the running output can explain the engine
        // still running here.
        await Task.Delay(6000);

        R(studio.Running, "it keeps running while its output runs, page or not");

        studio.StopOutput();

        // Once the output stops as well, nothing keeps the engine alive, and it should stop within
        // 15 s.
        R(await Wait(() => !studio.Running, 15), "it stops once the output stopped too");



        // Running is checked right after PrepareOutput returns, with no wait; an exception is
        // recorded as a FAIL line instead of ending the run.
        try { studio.PrepareOutput(1280, 720, 30); R(studio.Running, "Go live while it sleeps starts it again"); }

        catch (Exception ex) { R(false, "Go live while it sleeps: " + ex.Message); }

        studio.StopOutput();



        // The file is written only at the end; if anything above throws, the snapshot's catch
        // writes the error file instead.
        File.WriteAllText(file, string.Join(Environment.NewLine, lines) + Environment.NewLine);

    }



    // The overlay's own cost, measured instead of guessed: sample values pumped

    // ten times a second (none for "idle"), and the process CPU read over twenty

    // seconds once thirty have settled it.

    private async Task OverlayBenchAsync(string style, string file)

    {

        // Sample data is shown first: without it the numbers and the graph are "--"

        // for the first seconds.

        var settings = new SynoNia.Core.Overlay.OverlaySettings

        {

            Style = Enum.TryParse<SynoNia.Core.Overlay.OverlayStyle>(style, true, out var s)

                    ? s : SynoNia.Core.Overlay.OverlayStyle.Card

        };

        // A new overlay view model gets the chosen style and the app's theme before the first
        // values are pumped into it.
        var vm = new ViewModels.OverlayViewModel();

        vm.ApplyLook(settings, Services.Settings.Theme);

        // The fixed seed of 7 gives the same value sequence on every run, so bench runs can be
        // compared.
        var rnd = new Random(7);

        // Pump builds one frame of values: the sample graph loses its first point and gains one in
        // the range 6 to 9, so its length never changes.
        void Pump()

        {

            var now = DateTimeOffset.Now;

            var f = SynoNia.Core.Overlay.OverlayValues.SampleFrames(now);

            // Numbers and graph change with every call, the way a live capture's

            // readouts do.

            var graph = f.Graph.Skip(1).Append(6 + rnd.NextDouble() * 3).ToList();

            // The ranges: Fps 70 to 100, FgFps 140 to 180, frame time 5 to 11 ms, and Low1Fps from
            // 50 to 79, because Next(30) returns 0 to 29.
            f = f with

            {

                Fps = 70 + rnd.NextDouble() * 30,

                FgFps = 140 + rnd.NextDouble() * 40,

                FrametimeMs = 5 + rnd.NextDouble() * 6,

                Low1Fps = 50 + rnd.Next(30),

                Graph = graph

            };

            // The sample snapshot's readouts are changed on each call as well, alongside the frame
            // values.
            var t = SynoNia.Core.Overlay.OverlayValues.SampleSnapshot(now);

            // Next(a, b) excludes b: CPU total 5 to 59, GPU temperature 55 to 74, power 200 to
            // 419, load 80 to 99.
            t = t with

            {

                CpuTotal = rnd.Next(5, 60),

                Gpu = t.Gpu with { TemperatureC = rnd.Next(55, 75), PowerWatts = rnd.Next(200, 420), LoadPercent = rnd.Next(80, 100) },

                CpuSensors = new SynoNia.Core.Telemetry.CpuSensors(now, 60 + rnd.NextDouble() * 15, 60 + rnd.NextDouble() * 50, "bench", null, null)

            };

            // ApplyValues runs on the UI thread both for the first call and for each timer tick,
            // since the DispatcherTimer ticks on the dispatcher.
            vm.ApplyValues(settings, t, f, now);

        }



        // One pump before the window opens, so even the "idle" run shows numbers instead of "--".
        Pump();

        // At -20000 the window lies far outside the desktop, so it is drawn and measured without
        // being seen.
        var overlay = new Views.OverlayWindow(vm) { Left = -20000, Top = -20000 };

        overlay.Show();



        // The timer ticks at Background priority every 100 ms, which is ten times a second.
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)

        {

            Interval = TimeSpan.FromMilliseconds(100)

        };

        // For "idle" the timer still runs but has no handler, so only the overlay's own drawing of
        // the first values is measured.
        if (style != "idle") timer.Tick += (_, _) => Pump();

        timer.Start();



        // The 30 seconds of settling are not counted in the measurement.
        await Task.Delay(30000); // heat and caches settled

        // Refresh is called before each read because a Process object caches its values until it
        // is refreshed.
        var me = Process.GetCurrentProcess();

        // The first CPU reading is taken right before the stopwatch starts, so both measure the
        // same span.
        me.Refresh();

        var cpu0 = me.TotalProcessorTime;

        var clock = Stopwatch.StartNew();

        await Task.Delay(20000);

        me.Refresh();

        // TotalProcessorTime adds up all threads on all cores, so the figure is a share of one
        // core and can pass 100: 400 ms of CPU over 20,000 ms gives 2.00 %.
        double pct = (me.TotalProcessorTime - cpu0).TotalMilliseconds / clock.Elapsed.TotalMilliseconds * 100.0;

        timer.Stop();

        // The report line also gives the overlay's size in device-independent units, rounded to
        // whole numbers.
        File.WriteAllText(file, $"{style}: {pct:F2} % of one core over {clock.Elapsed.TotalSeconds:F0} s ({overlay.ActualWidth:F0} x {overlay.ActualHeight:F0})\n");

    }



    // One overlay style as a PNG: the window drawn over a painted daytime

    // backdrop, where a transparency mistake is plainly visible.

    private async Task SaveOverlayShotAsync(string page, string file)

    {

        // "overlay-list-clear" gives style "list" with background transparency 100, and
        // "overlay-list" gives 25. A style that does not parse uses Card.
        bool clear = page["overlay-".Length..] is var rest && rest.EndsWith("-clear");

        // The range ^"-clear".Length cuts off the last six characters, turning "list-clear" into
        // "list".
        string style = clear ? rest[..^"-clear".Length] : rest;

        var settings = new SynoNia.Core.Overlay.OverlaySettings

        {

            Style = Enum.TryParse<SynoNia.Core.Overlay.OverlayStyle>(style, true, out var st)

                    ? st : SynoNia.Core.Overlay.OverlayStyle.Card,

            BackgroundTransparency = clear ? 100 : 25

        };

        // A fresh view model receives one set of sample values; unlike the bench, nothing updates
        // it afterwards.
        var vm = new ViewModels.OverlayViewModel();

        var now = DateTimeOffset.Now;

        vm.ApplyLook(settings, Services.Settings.Theme);

        vm.ApplyValues(settings, SynoNia.Core.Overlay.OverlayValues.SampleSnapshot(now), SynoNia.Core.Overlay.OverlayValues.SampleFrames(now), now);

        var overlay = new Views.OverlayWindow(vm) { Left = -20000, Top = -20000 };

        // The window opens off the desktop, as in the bench.
        overlay.Show();

        // The 800 ms lets the window lay out and draw before it is copied.
        await Task.Delay(800); // let it render first



        // Sizes are rounded up so no partial pixel at the edge is cut off; at 96 DPI one
        // device-independent unit is one pixel.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(overlay.ActualWidth),

            (int)Math.Ceiling(overlay.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

        bitmap.Render(overlay);



        // The backdrop is 900 × 450 and the overlay is drawn last at 16,16, on top of the sky,
        // sun, hills and ground; anything of the overlay beyond 884 × 434 lies outside the final
        // image.
        var backdrop = new DrawingVisual();

        using (var dc = backdrop.RenderOpen())

        {

            dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(0x5B, 0x7C, 0xA6), Color.FromRgb(0xE8, 0xB0, 0x7A), 90),

                null, new Rect(0, 0, 900, 450)); // a daytime sky

            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0xF6, 0xD8, 0x8E)), null, new Point(690, 150), 42, 42);

            var hills = Geometry.Parse("M0,300 L120,230 L230,280 L350,200 L480,285 L600,215 L740,290 L900,235 L900,450 L0,450 Z");

            dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(0x4A, 0x5B, 0x73)), null, hills);

            var ground = Geometry.Parse("M0,350 L160,310 L320,345 L500,300 L690,350 L900,320 L900,450 L0,450 Z");

            dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(0x2F, 0x4A, 0x36)), null, ground);

            dc.DrawImage(bitmap, new Rect(16, 16, bitmap.PixelWidth, bitmap.PixelHeight));

        }



        // The final image matches the backdrop's 900 × 450 size.
        var shot = new RenderTargetBitmap(900, 450, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

        shot.Render(backdrop);

        var encoder = new PngBitmapEncoder();

        encoder.Frames.Add(BitmapFrame.Create(shot));

        // File.Create replaces any file of that name.
        using var stream = File.Create(file);

        encoder.Save(stream);

    }



    // The window as the screen shows it, copied off the desktop, decorations

    // and popups included.

    private static void SaveComposedWindow(Window window, string file)

    {

        // The window's rectangle in screen pixels; if it cannot be read, no file is written.
        if (!GetWindowRect(new System.Windows.Interop.WindowInteropHelper(window).Handle, out var r)) return;

        // Width and height come from the rectangle's edges, because GetWindowRect reports right
        // and bottom rather than a size.
        int w = r.Right - r.Left, h = r.Bottom - r.Top;

        // The capture copies what the screen shows in that rectangle, so anything covering the
        // window ends up in the picture; the pages saved this way are moved to 0,0 and made
        // topmost first.
        var desktop = GetDC(IntPtr.Zero);

        var mem = CreateCompatibleDC(desktop);

        var bmp = CreateCompatibleBitmap(desktop, w, h);

        // The previous object selected into the memory DC is kept so it can be put back before the
        // bitmap is deleted.
        var old = SelectObject(mem, bmp);

        BitBlt(mem, 0, 0, w, h, desktop, r.Left, r.Top, 0x00CC0020 /* SRCCOPY */);

        // The bitmap is taken back out of the memory DC before it is deleted, following the GDI
        // rule that an object still selected into a DC must not be deleted.
        SelectObject(mem, old);

        // The BitmapSource is made before the bitmap and the DCs are freed in the lines below.
        var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(

            bmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

        DeleteObject(bmp);

        DeleteDC(mem);

        ReleaseDC(IntPtr.Zero, desktop);

        var encoder = new PngBitmapEncoder();

        encoder.Frames.Add(BitmapFrame.Create(source));

        using var stream = File.Create(file);

        encoder.Save(stream);

    }



    /// <summary>
    /// Used by NativeHitTest to ask the window directly what lies under a point.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]

    private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);



    // What Windows thinks lies under a screen point of the window: 1 is the

    // client area, 2 the caption (a drag from there moves the window), 0 is

    // nothing, and anything else is a border.

    private static IntPtr NativeHitTest(IntPtr hwnd, int screenX, int screenY)

    {

        // The point is packed into one value with y in the high 16 bits: x = 100 and y = 50 give
        // 0x00320064. The & 0xFFFF keeps a negative x, from a screen to the left of the main one,
        // out of the y half; -10 becomes 0xFFF6.
        IntPtr lParam = (IntPtr)((screenY << 16) | (screenX & 0xFFFF));

        // The window answers with its hit-test code, which the bar check below compares with 1.
        return SendMessage(hwnd, 0x0084 /* WM_NCHITTEST */, IntPtr.Zero, lParam);

    }



    /// <summary>
    /// Gives the window's outer rectangle in screen pixels, which SaveComposedWindow uses for its
    /// capture.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32")]

    private static extern bool GetWindowRect(IntPtr hwnd, out WinRect rect);



    /// <summary>
    /// Used only to push the popup snapshot pages to the bottom of the z-order.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32")]

    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);



    /// <summary>
    /// Copies a block of pixels from one DC to another with the given raster operation.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32")]

    private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, uint rop);



    /// <summary>
    /// With a zero handle this returns the DC of the whole screen.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32")]

    private static extern IntPtr GetDC(IntPtr hwnd);



    /// <summary>
    /// Releases a DC obtained from GetDC; it must get the same window handle that was passed to
    /// GetDC.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32")]

    private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);



    /// <summary>
    /// A memory DC compatible with the screen, for the bitmap to be selected into.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32")]

    private static extern IntPtr CreateCompatibleDC(IntPtr dc);



    /// <summary>
    /// It is made compatible with the screen DC, not the memory DC, so it has the screen's colour
    /// format.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32")]

    private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int w, int h);



    /// <summary>
    /// Returns the object that was selected before, which the caller keeps to put back later.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32")]

    private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);



    /// <summary>
    /// Frees the bitmap once it has been converted.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32")]

    private static extern bool DeleteObject(IntPtr obj);



    /// <summary>
    /// Frees the memory DC; the screen DC is released with ReleaseDC instead.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32")]

    private static extern bool DeleteDC(IntPtr dc);



    /// <summary>
    /// Four ints in the order left, top, right, bottom, laid out sequentially as a C# struct is by
    /// default, matching what GetWindowRect writes.
    /// </summary>
    private struct WinRect { public int Left, Top, Right, Bottom; }



    // A link followed from inside a page: Go live opens its card, anything else

    // is followed like a --link start.

    public static void FollowFromPage(string uri)

    {

        // Nothing happens when the link does not parse or there is no main window yet.
        var link = AppLink.Parse(uri);

        if (link is null || Current?.MainWindow is not MainWindow main) return;

        // Only from inside a page does Go live open its card; the same kind arriving through
        // Follow lands in its default case.
        if (link.Kind == AppLinkKind.GoLive) main.ViewModel.OpenGoLive(link.Slug);

        else Follow(main, link);

    }

    /// <summary>
    /// Any kind not named below, Go live included, opens the Stream page for a co-stream with the
    /// link's slug.
    /// </summary>
    private static void Follow(MainWindow main, AppLink link)

    {

        switch (link.Kind)

        {

            case AppLinkKind.Talkie: main.ViewModel.ShowTalkie(); break;

            case AppLinkKind.TalkieJoin: main.ViewModel.ShowTalkieJoin(link.Slug); break;

            default: main.ViewModel.ShowStreamForCoStream(link.Slug); break;

        }

    }



    // On-screen notices go to one stack window, made on first use; none in

    // snapshot mode. Opening a notice brings the main window forward first.

    public static void ShowScreenNotice(SynoNia.Views.NoticeItem item)

    {

        // Snapshots never show on-screen notices, so none can appear over a captured page.
        if (IsSnapshot) return;

        // The ??= creates the stack window on the first notice and reuses it afterwards.
        _screenNotices ??= new SynoNia.Views.ScreenNoticeWindow();

        // The copy made with `with` wraps Open; the lambda calls the original item's Open, not the
        // copy's, so there is no recursion, and the window is brought forward before that action
        // runs.
        _screenNotices.Add(item with

        {

            Open = () =>

            {

                (System.Windows.Application.Current as App)?.ShowMainWindow();

                item.Open();

            }

        });

    }



    /// <summary>Clears the on-screen stack.</summary>

    public static void ClearScreenNotices() => _screenNotices?.Stack.Clear();



    /// <summary>

    /// A tray balloon; a click on it brings the window forward and runs <paramref name="clicked"/>.

    /// </summary>

    public static void ShowPopup(string title, string body, Action? clicked = null)

    {

        // Stored before the balloon is shown, so the balloon click handler in CreateTray finds it.
        _popupClicked = clicked;

        // An empty body is sent as a single space. Without a tray nothing is shown, and errors
        // from the notification are swallowed.
        try { (Current as App)?._tray?.ShowNotification(title, body.Length > 0 ? body : " ", H.NotifyIcon.Core.NotificationIcon.None); }

        catch { }

    }



    public void SetTrayDot(bool unread)

    {

        // Nothing happens before the tray exists.
        if (_tray is null) return;

        try

        {

        // Both icons are built once, on the first call. The dot is drawn on a 32 × 32 copy of the
        // icon: a dark 16 px circle at 16,16 fills the lower right quarter, and a 12 px red circle
        // at 18,18 sits inside it, leaving a 2 px ring around the dot.
        if (_trayIcon is null)

        {

            using var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/icon.ico")).Stream;

            _trayIcon = new System.Drawing.Icon(iconStream, 32, 32);

            // The drawing is done on a bitmap copy, so the plain icon itself stays unchanged.
            using var dotted = _trayIcon.ToBitmap();

            using (var g = System.Drawing.Graphics.FromImage(dotted))

            {

                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                using var ring = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 11, 14, 22));

                using var dot = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 237, 66, 69));

                g.FillEllipse(ring, 16, 16, 16, 16);

                g.FillEllipse(dot, 18, 18, 12, 12);

            }

            // The dotted icon is made from the bitmap's icon handle and kept for all later calls.
            _trayIconDot = System.Drawing.Icon.FromHandle(dotted.GetHicon());

        }

        // Later calls only swap between the two cached icons.
        _tray.Icon = unread ? _trayIconDot : _trayIcon;

        }

        catch (Exception ex) { Services.Log.Log("tray: the unread dot could not be drawn: " + ex.Message); } // an icon problem must never reach the caller that is also flipping the setting

    }



    /// <summary>
    /// The path is computed from DataDir on every read, so it follows DataDir after it is
    /// re-resolved at startup.
    /// </summary>
    private static string LinkRequestFile => new DataLayout(DataDir).LinkRequest;



    // Left by a second launch that carried a --link: followed when it is less

    // than a minute old, dropped otherwise.

    private void ConsumeLinkRequest()

    {

        try

        {

            // Without a request file there is nothing to follow.
            if (!File.Exists(LinkRequestFile)) return;

            // A request older than 60 seconds counts as stale: one written 90 seconds ago is
            // deleted and not followed.
            bool fresh = DateTime.UtcNow - File.GetLastWriteTimeUtc(LinkRequestFile) < TimeSpan.FromSeconds(60);

            var uri = File.ReadAllText(LinkRequestFile);

            // The file is read and deleted before the age check, so a stale request is removed as
            // well and cannot be followed on a later wake.
            File.Delete(LinkRequestFile);

            if (!fresh) return;

            var link = AppLink.Parse(uri);

            // The link is followed only when a main window exists; any error, such as the file
            // going away between checks, is swallowed.
            if (link is not null && MainWindow is MainWindow main) Follow(main, link);

        }

        catch { }

    }



    /// <summary>

    /// Stops a running stream (waiting at most four seconds for it) and ends the app.

    /// </summary>

    private async Task ExitGracefullyAsync(string why)

    {

        // Waits for whichever comes first, the stream stopping or four seconds passing; any
        // exception is ignored so Shutdown always runs.
        try

        {

            Services.Log.Log(why);

            if (Services.Stream.Engine.IsBusy)

                await Task.WhenAny(Services.Stream.StopAsync(), Task.Delay(4000));

        }

        catch { }

        // Set before Shutdown, so code running during the shutdown can see it.
        IsShuttingDown = true;

        Shutdown();

    }



    // Snapshot mode: one page or test on a window off the screen, saved as a PNG

    // or a text report next to the given file. Exits 1 when it threw (the

    // exception goes to file.error.txt).

    private async Task RunSnapshotAsync(string page, string file)

    {

        // Stays 0 unless the catch sets it to 1; several pages below leave earlier with their own
        // Environment.Exit call.
        int exitCode = 0;

        try

        {

            // Set first, before anything that could raise an on-screen notice.
            IsSnapshot = true;

            Wpf.Ui.Appearance.ApplicationThemeManager.Apply(

                Wpf.Ui.Appearance.ApplicationTheme.Dark,

                Wpf.Ui.Controls.WindowBackdropType.Mica,

                true);

            // Services are built on a read-only store and an optional pretend processor; no data
            // folder move, no Services.Start and no mutex are involved in this mode.
            Services = AppServices.Create(DataDir, DataStore.OpenReadOnly(DataDir), PretendCpu(System.Environment.GetCommandLineArgs()));

            var args = System.Environment.GetCommandLineArgs();

            // "--theme" followed by a name overrides the stored theme for this snapshot.
            int themeIdx = Array.IndexOf(args, "--theme");

            ThemeService.Apply(themeIdx < 0 || themeIdx + 1 >= args.Length ? Services.Settings.Theme : args[themeIdx + 1]);

            // The updater is created but never started, so the pages that use it find it set.
            Updates = new UpdateService(Services);



            // SavePng always writes to the file named on the command line.
            void SavePng(BitmapSource source)

            {

                var encoder = new PngBitmapEncoder();

                encoder.Frames.Add(BitmapFrame.Create(source));

                using var stream = File.Create(file);

                encoder.Save(stream);

            }



            // Any page starting with "splash" draws the loading screen; only "splash-updated" gets
            // the updated text.
            if (page.StartsWith("splash"))

            {

                var splash = new SplashWindow(page == "splash-updated"

                    ? "MELVITRA HQ Beta is updated to " + SynoNia.Core.Edition.DisplayVersion(typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0))

                    : "Starting MELVITRA HQ Beta")

                {

                    ShowInTaskbar = false,

                    ShowActivated = false,

                    WindowStartupLocation = WindowStartupLocation.Manual,

                    Left = -20000,

                    Top = -20000

                };

                splash.Show();

                splash.Step("Loading TALKIE…", 84);

                // 700 ms lets the loading screen lay out and draw before it is copied.
                await Task.Delay(700);

                // The size is cast down to whole pixels here, while other snapshots round it up.
                var splashShot = new RenderTargetBitmap((int)splash.ActualWidth, (int)splash.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

                splashShot.Render(splash);

                SavePng(splashShot);

                System.Environment.Exit(0);

            }

            // The idle test writes its own results file and exits with 0 whatever those results
            // are.
            if (page == "studio-idle")

            {

                await StudioIdleTestAsync(file);

                System.Environment.Exit(0);

            }

            // This check comes before the plain "overlay-" one, because every bench page name also
            // starts with "overlay-".
            if (page.StartsWith("overlay-bench-"))

            {

                await OverlayBenchAsync(page.Substring("overlay-bench-".Length), file);

                System.Environment.Exit(0);

            }

            // Any other "overlay-" page becomes a still image of that style.
            if (page.StartsWith("overlay-"))

            {

                await SaveOverlayShotAsync(page, file);

                System.Environment.Exit(0);

            }

            // Two sample notices in a stack inside a 408-wide borderless window off the desktop,
            // captured after 600 ms.
            if (page == "screen-notice")

            {

                var stack = new NoticeStack { Margin = new Thickness(24) };

                stack.Add(new NoticeItem(NoticeSource.Talkie, "TALKIE · Mira", "Ready when you are 🎮 Squad in 5?", () => { }, false), false);

                stack.Add(new NoticeItem(NoticeSource.Talkie, "@ TALKIE · Dex mentioned you", "#general · MELVITRA Gaming · @Nightowl you up for Squad at 9? Bring the new map", () => { }, true), false);

                var noticeHost = new Window

                {

                    Content = stack,

                    Width = 408,

                    SizeToContent = SizeToContent.Height,

                    WindowStyle = WindowStyle.None,

                    ShowInTaskbar = false,

                    ShowActivated = false,

                    Background = new LinearGradientBrush(Color.FromRgb(0x1B, 0x2A, 0x48), Color.FromRgb(0x3A, 0x22, 0x1C), 45),

                    WindowStartupLocation = WindowStartupLocation.Manual,

                    Left = -20000,

                    Top = -20000

                };

                noticeHost.Show();

                await Task.Delay(600);

                var noticeShot = new RenderTargetBitmap((int)noticeHost.ActualWidth, (int)noticeHost.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

                noticeShot.Render(noticeHost);

                SavePng(noticeShot);

                System.Environment.Exit(0);

            }



            // Window sizes by page: "studio-folders" is 1920 wide and all others 1280; pages
            // starting with "streamset" are 2600 tall, "checkup…" and "settings-…" 1400,
            // "studio-effects" 1500, everything else 1000. Plain "settings" has no dash, so it
            // gets 1000.
            var main = new MainWindow

            {

                ShowInTaskbar = false,

                ShowActivated = false,

                WindowStartupLocation = WindowStartupLocation.Manual,

                Left = -20000,

                Top = -20000,

                Width = page == "studio-folders" ? 1920 : 1280,

                Height = page.StartsWith("streamset") ? 2600

                    : page.StartsWith("checkup") || page.StartsWith("settings-") ? 1400

                    : page == "studio-effects" ? 1500 : 1000

            };

            // Set so that ShowMainWindow and FollowFromPage find this window during the snapshot.
            MainWindow = main;



            // This switch only picks the starting page; pages with no case here keep the window's
            // default page and are handled further down.
            switch (page)

            {

                case "games":

                    main.ViewModel.ShowGames();

                    break;

                case "addgame":

                    main.ViewModel.ShowGames();

                    main.ViewModel.ShowAddGame(null);

                    break;

                case "scan":

                    main.ViewModel.ShowGames();

                    main.ViewModel.ShowScan(null);

                    break;

                // These three start on the games page at 0,0; their popup is opened only after the
                // window has drawn, further down.
                case "cpu":

                case "popup-overlay":

                case "popup-overlay-nohelper":

                    main.Left = 0;

                    main.Top = 0;

                    main.ViewModel.ShowGames();

                    break;

                case "settings":

                case "settings-all":

                    main.ViewModel.ShowSettings();

                    break;

                case "settings-talkie":

                case "settings-stream":

                case "settings-discord":

                case "settings-hotkeys":

                case "settings-overlay":

                case "settings-games":

                case "settings-legal":

                case "settings-hq":

                case "settings-feedback":

                    main.ViewModel.ShowSettings();

                    // The section is the text after "settings-": "settings-hotkeys" becomes
                    // "hotkeys". It is set only when the open panel is a SettingsViewModel.
                    if (main.ViewModel.OverlayPanel is SettingsViewModel settingsPage)

                        settingsPage.Section = page.Substring("settings-".Length);

                    break;

                case "streamset":

                case "streamset-own":

                case "streamset-off":

                case "streamset-teb":

                    // Both apps are hidden and AppsSwitched is called so the view model picks up
                    // the changed settings before the stream page opens.
                    if (page == "streamset-off")

                    {

                        Services.Settings.HideTalkie = true;

                        Services.Settings.HideDiscord = true;

                        main.ViewModel.AppsSwitched();

                    }

                    main.ViewModel.ShowStream();

                    main.ViewModel.ShowStreamSettings();

                    if (page == "streamset-teb" && main.ViewModel.OverlayPanel is StreamViewModel teb)

                    {

                        teb.TwitchEnhanced = true;

                        teb.EditFor = Destination.Twitch;

                    }

                    if (page == "streamset-own" && main.ViewModel.OverlayPanel is StreamViewModel own)

                    {

                        // A 3440 × 1440 canvas is applied first, then Twitch editing with a custom
                        // 7500 kbps VBR bitrate, and last the custom canvas entry is selected
                        // without applying it.
                        own.SelectedCanvas = own.CanvasSizes.First(x => x.Size?.Is(3440, 1440) ?? false);

                        own.ApplyCanvasCommand.Execute(null);

                        own.EditFor = Destination.Twitch;

                        own.SelectedBitrate = own.BitrateChoices.First(b => b.IsCustom);

                        own.CustomKbps = "7500";

                        own.IsVbr = true;

                        own.SelectedCanvas = own.CanvasSizes.First(x => x.IsCustom);

                    }

                    break;

                case "talkie":

                case "talkie-signin":

                    main.ViewModel.ShowTalkie();

                    break;

                case "discord":

                    main.ViewModel.ShowDiscord();

                    break;

                case "notice":

                    main.ViewModel.ShowGames();

                    // Sample unread counts: 3 for TALKIE and 12 for Discord.
                    main.ViewModel.TalkieCount = 3;

                    main.ViewModel.DiscordCount = 12;

                    break;

                case "rail-collapsed":

                    main.ViewModel.RailExpanded = false;

                    break;

                case "talkie-golive":

                    main.ViewModel.ShowTalkie();

                    main.ViewModel.OpenGoLive(null, null);

                    break;

                case "checkup":

                case "checkup-admin":

                case "checkup-list":

                case "checkup-cleared":

                case "checkup-drivers":

                    main.ViewModel.ShowCheckup();

                    break;

                case "stream-link":

                    var coStreamSlug = "nobody-live";

                    // The first live channel's slug is used, or the placeholder when none is live
                    // or the call fails.
                    try { coStreamSlug = (await Services.Stream.LiveChannelsAsync()).FirstOrDefault()?.Slug ?? coStreamSlug; }

                    catch { }

                    main.ViewModel.ShowStreamForCoStream(coStreamSlug);

                    break;

                case "guide":

                    await Services.Checkup.RefreshAsync();

                    main.ViewModel.ShowCleanGuide();

                    break;

                case "game":

                    // The first game whose process is running is shown, otherwise the first game;
                    // with no games at all, no game page opens.
                    var gamesNow = Services.GamesNow();

                    var shownGame = gamesNow.FirstOrDefault(g => g.ProcessName.Length > 0 && Services.Proc.PidsOf(g.ProcessName).Count > 0)

                        ?? gamesNow.FirstOrDefault();

                    if (shownGame is not null) main.ViewModel.ShowGame(shownGame);

                    break;

                case "stream":

                case "stream-twitch":

                case "stream-twitch-test":

                case "stream-youtube":

                case "stream-costream":

                case "stream-costream-asks":

                case "stream-live":

                case "stream-game":

                case "stream-cpu":

                case "stream-10k":

                case "stream-pip":

                case "stream-pip-swapped":

                case "stream-pip-hidden":

                case "studio-talkie":

                case "studio-talkie-folded":

                case "studio-webcam":

                case "studio-webcam-card":

                case "studio-alerts":

                case "studio-layer":

                case "studio-video":

                case "studio-effects":

                case "studio-discord":

                case "studio-both":

                case "studio-folders":

                case "studio-filters":

                case "studio-chat":

                case "studio-web":

                case "studio-background":

                case "studio-background-on":

                    main.ViewModel.ShowStream();

                    break;

                case "studio-live":

                case "studio-soon":

                case "studio-live-shape":

                case "studio-add":

                case "studio-live-health":

                    // These pages are copied off the screen with SaveComposedWindow, so the window
                    // is put at 0,0 and kept above all others.
                    main.Left = 0;

                    main.Top = 0;

                    main.Topmost = true;

                    main.ViewModel.ShowStream();

                    break;

            }



            // The window is shown only after its starting page has been chosen.
            main.Show();

            // The popup pages are pushed to the bottom of the z-order without moving, resizing or
            // activating the window.
            bool popupPage = page is "cpu" or "popup-overlay" or "popup-overlay-nohelper";

            if (popupPage)

                SetWindowPos(new System.Windows.Interop.WindowInteropHelper(main).Handle, new IntPtr(1) /* HWND_BOTTOM */, 0, 0, 0, 0, 0x0013 /* NOSIZE | NOMOVE | NOACTIVATE */);

            // 2.5 s for the window to load and draw before the steps below change it.
            await Task.Delay(2500);

            if (popupPage)

            {

                if (page == "cpu") main.ViewModel.ShowCpuInfo();

                else main.ViewModel.ShowOverlay();

                // After the overlay card has opened, the helper setup is told to act as if the
                // helper were not there.
                if (page == "popup-overlay-nohelper") Services.HelperSetup.PretendForSnapshot(false, false);

                await Task.Delay(1000);

            }



            // The studio's add menu is a popup: only the desktop copy shows it.

            if (page == "studio-add" && main.ViewModel.CurrentPage is StudioViewModel)

            {

                // The add menu is found through the studio page's "AddButton"; its placement
                // target and data context are set by hand before IsOpen so it opens at the button
                // and binds to the button's data. If either cannot be found, the window is copied
                // without the menu.
                if (FindChild<StudioPage>(main)?.FindName("AddButton") is Button addButton && addButton.ContextMenu is { } addMenu)

                {

                    addMenu.PlacementTarget = addButton;

                    addMenu.DataContext = addButton.DataContext;

                    addMenu.IsOpen = true;

                }

                await Task.Delay(1200);

                SaveComposedWindow(main, file);

                System.Environment.Exit(0);

            }



            // The `or` patterns belong to `is` and the && applies after them, so this reads "page
            // is one of the three, and the current page is the studio".
            if (page is "stream-twitch" or "stream-youtube" or "stream-twitch-test" && main.ViewModel.CurrentPage is StudioViewModel twitchStudio)

            {

                // YouTube for "stream-youtube", Twitch for both Twitch pages; the test page also
                // turns on the Twitch test flag.
                twitchStudio.Live.GoLiveTo = page == "stream-youtube" ? Destination.YouTube : Destination.Twitch;

                if (page == "stream-twitch-test") twitchStudio.Live.TwitchTest = true;

                await Task.Delay(600);

            }



            if (page is "stream-pip" or "stream-pip-swapped" or "stream-pip-hidden" && main.ViewModel.CurrentPage is StudioViewModel pipStudio)

            {

                // The Twitch player is shown as if live, and the swap and hide toggles each run
                // once for their page.
                pipStudio.Live.PretendTwitchLive = true;

                pipStudio.Live.ShowTwitchPlayer = true;

                if (page == "stream-pip-swapped") pipStudio.TogglePipSwapCommand.Execute(null);

                if (page == "stream-pip-hidden") pipStudio.TogglePipHiddenCommand.Execute(null);

                await Task.Delay(6000);

            }



            if (page == "stream-costream-asks" && main.ViewModel.CurrentPage is StudioViewModel asksStudio)

            {

                // Two sample co-stream requests, one pending and one active.
                asksStudio.Live.PretendCoStreamRequests([

                    new CoStreamRequest("a", "Mira", "mira", "pending", false),

                    new CoStreamRequest("b", "Ivo", "ivo", "active", false)]);

                await Task.Delay(600);

            }



            if (page == "studio-webcam-card" && main.ViewModel.CurrentPage is StudioViewModel camStudio)

            {

                // Four 4K modes come first, then each of the two sizes at 30 and 25 fps adds six
                // modes (NV12, MJPG and H264, each in both orientations): 4 + 2 × 2 × 6 = 28
                // modes, and CameraModes.Usable decides which of them reach the card.
                var modes = new List<CameraMode>

                {

                    new CameraMode(3840, 2160, 30, "H264"),

                    new CameraMode(2160, 3840, 30, "H264"),

                    new CameraMode(3840, 2160, 25, "H264"),

                    new CameraMode(2160, 3840, 25, "H264")

                };

                foreach (var (camW, camH) in new[] { (1920, 1080), (1280, 720) })

                {

                    foreach (var camFps in new[] { 30, 25 })

                    {

                        modes.AddRange([

                            new CameraMode(camW, camH, camFps, "NV12"),

                            new CameraMode(camW, camH, camFps, "MJPG"),

                            new CameraMode(camH, camW, camFps, "NV12"),

                            new CameraMode(camH, camW, camFps, "MJPG"),

                            new CameraMode(camW, camH, camFps, "H264"),

                            new CameraMode(camH, camW, camFps, "H264")]);

                    }

                }

                camStudio.PretendWebcamCard(new CameraInfo("snapshot-osmo", "OsmoAction6", CameraModes.Usable(modes)));

                await Task.Delay(800);

            }



            if (page is "studio-talkie" or "studio-talkie-folded" && main.ViewModel.CurrentPage is StudioViewModel)

            {

                // The voice state is passed through FromPage as the same JSON a page message
                // carries, so the studio shows a connected voice room.
                Services.Talkie.SetVoice(TalkieMessages.FromPage("{\"type\":\"voice\",\"connected\":true,\"room\":\"Squad\",\"server\":\"MELVITRA Gaming\",\"channelId\":7}"));

                if (page == "studio-talkie-folded") main.ViewModel.TalkieColumnOpen = false;

                await Task.Delay(800);

            }



            if (page is "studio-discord" or "studio-both" && main.ViewModel.CurrentPage is StudioViewModel)

            {

                if (page == "studio-both")

                    Services.Talkie.SetVoice(TalkieMessages.FromPage("{\"type\":\"voice\",\"connected\":true,\"room\":\"Squad\",\"server\":\"MELVITRA Gaming\",\"channelId\":7}"));

                // "studio-both" sets the TALKIE voice room as well; both pages then pretend a
                // Discord call.
                Services.Discord.PretendCall();

                await Task.Delay(800);

            }



            if (page is "studio-layer" or "studio-video" or "studio-webcam" && main.ViewModel.CurrentPage is StudioViewModel layerStudio)

            {

                // "studio-layer" opens the first layer's card (null when there are no layers),
                // "studio-video" adds a video layer for a temp path, and "studio-webcam" adds a
                // webcam layer through the add choices.
                if (page == "studio-layer") layerStudio.OpenLayerCardCommand.Execute(layerStudio.Layers.FirstOrDefault());

                if (page == "studio-video") layerStudio.AddVideo(Path.Combine(Path.GetTempPath(), "snapshot-intro.mp4"));

                if (page == "studio-webcam") await layerStudio.AddCommand.ExecuteAsync(layerStudio.AddChoices.First(c => c.Key == "webcam"));

                await Task.Delay(1500);

            }



            if (page == "studio-filters" && main.ViewModel.CurrentPage is StudioViewModel filterStudio)

            {

                // The last non-folder layer's card is opened and gets three filters; the first
                // slider of the last filter added is set to 15. Nothing is added when no editor
                // opens.
                filterStudio.OpenLayerCardCommand.Execute(filterStudio.Layers.LastOrDefault(r => !r.IsFolder));

                var editor = filterStudio.LayerEditor;

                if (editor is not null)

                {

                    editor.AddFilter(FilterKind.ChromaKey);

                    editor.AddFilter(FilterKind.Blur);

                    editor.AddFilter(FilterKind.Color);

                    var filters = editor.Filters;

                    filters[filters.Count - 1].Settings.OfType<FilterSliderSetting>().First().Value = 15;

                }

                await Task.Delay(1500);

            }



            if (page == "studio-folders" && main.ViewModel.CurrentPage is StudioViewModel folderStudio)

            {

                // A new folder is made with its rename box closed; the second and third loose
                // layers (Skip(1).Take(2)) are dropped into it. ToList fixes the ids before the
                // loop, because DropLayer changes Layers while the ids are being walked.
                folderStudio.NewFolderCommand.Execute(null);

                var folder = folderStudio.Layers.First(r => r.IsFolder);

                folder.IsRenaming = false;

                foreach (var itemId in folderStudio.Layers.Where(r => !r.IsFolder).Skip(1).Take(2).Select(r => r.ItemId).ToList())

                    folderStudio.DropLayer(itemId, folder.ItemId, "into");

                // The last layer still at the top level shows the "above" drop hint.
                var loose = folderStudio.Layers.LastOrDefault(r => !r.IsFolder && r.Depth == 0);

                if (loose is not null) loose.DropHint = "above";

                await Task.Delay(1500);

            }



            if (page is "studio-web" or "studio-alerts" or "studio-chat" && main.ViewModel.CurrentPage is StudioViewModel webStudio)

            {

                // The add choice's key is the page name after "studio-": "studio-alerts" looks for
                // "alerts". If no choice matches, First throws and the run ends with the error
                // file and exit code 1.
                await webStudio.AddCommand.ExecuteAsync(webStudio.AddChoices.First(c => c.Key == page.Substring("studio-".Length)));

                await Task.Delay(2500);

            }



            if (page is "studio-background" or "studio-background-on" && main.ViewModel.CurrentPage is StudioViewModel bgStudio)

            {

                await bgStudio.AddCommand.ExecuteAsync(bgStudio.AddChoices.First(c => c.Key == "background"));

                // The second background choice is picked; "studio-background-on" also applies it
                // and sends the "Starting soon" scene live, then waits 6 s instead of 1.5 s.
                bgStudio.PickBackgroundCommand.Execute(bgStudio.BackgroundChoices[1]);

                if (page == "studio-background-on")

                {

                    bgStudio.ApplyBackgroundCommand.Execute(null);

                    var bgScene = bgStudio.Scenes.FirstOrDefault(x => x.Name == "Starting soon");

                    if (bgScene is not null) bgStudio.GoLiveSceneCommand.Execute(bgScene);

                    await Task.Delay(6000);

                }

                else

                {

                    await Task.Delay(1500);

                }

            }



            if (page == "studio-effects" && main.ViewModel.CurrentPage is StudioViewModel fxStudio)

            {

                // The effects card opens for the first microphone in the audio list, or with null
                // when there is none.
                fxStudio.OpenEffectsCommand.Execute(fxStudio.Audio.FirstOrDefault(a => a.IsMic));

                await Task.Delay(1500);

            }



            // A real recording to a temp file, the window copied while it runs, and

            // the engine's own figures next to the PNG.

            if (page is "studio-live" or "studio-live-shape" or "studio-live-health" && main.ViewModel.CurrentPage is StudioViewModel liveStudio)

            {

                // A real recording goes to a temp .mkv named after the current time; the stream
                // server is set to "file:" plus that path and the destination to Custom.
                var liveScene = liveStudio.Scenes.FirstOrDefault(s => s.Name == "Starting soon");

                if (liveScene is not null) liveStudio.GoLiveSceneCommand.Execute(liveScene);

                var recording = Path.Combine(Path.GetTempPath(), "melvitra-studio-live-" + DateTime.Now.ToString("HHmmss") + ".mkv");

                Services.Stream.Profile.Server = "file:" + recording;

                liveStudio.Live.GoLiveTo = Destination.Custom;

                if (page == "studio-live-shape")

                {

                    // For the shape page, the canvas is 2560 × 1080 while the output is 1920 ×
                    // 1080 at 30 fps, 6000 kbps VBR, so canvas and output differ in shape.
                    Services.Studio.ChangeCanvas(2560, 1080);

                    var output = Services.Stream.Profile.OutputFor(Destination.Custom);

                    output.Width = 1920;

                    output.Height = 1080;

                    output.Fps = 30;

                    output.VideoKbps = 6000;

                    output.RateControl = RateControl.Vbr;

                    await Task.Delay(800);

                }

                await liveStudio.Live.ToggleLiveCommand.ExecuteAsync(null);

                // The health page records for 25 seconds, the others for 6, before the window is
                // copied.
                await Task.Delay(page == "studio-live-health" ? 25000 : 6000);

                SaveComposedWindow(main, file);

                // The engine's figures are read while it is still live, before StopAsync below.
                var engineState = $"state={Services.Stream.Engine.State} error=\"{liveStudio.Live.ErrorText}\" stats=\"{liveStudio.StatsText}\" bitrate={liveStudio.Live.BitrateText} fps={liveStudio.Live.FpsText} health=\"{liveStudio.Live.HealthHeadline} | {liveStudio.Live.HealthNumbers}\"";

                await Services.Stream.StopAsync();

                await Task.Delay(1500);

                // The recording's size is reported as 0 when no file was written; the recording
                // itself is kept.
                File.WriteAllText(file + ".txt",

                    $"recording: {recording} ({(File.Exists(recording) ? new FileInfo(recording).Length : 0)} bytes)\n{engineState}\n");

                System.Environment.Exit(0);

            }



            if (page == "stream-cpu" && main.ViewModel.CurrentPage is StreamViewModel cpuStream)

            {

                // Selects the x264 encoder entry, or null when there is none.
                cpuStream.SelectedEncoder = cpuStream.Encoders.FirstOrDefault(x => x.Value == StreamEncoder.X264);

                await Task.Delay(600);

            }



            if (page == "stream-costream" && main.ViewModel.CurrentPage is StreamViewModel coStream)

            {

                // After 2.5 s the first destination that has a channel is picked; the current one
                // stays when none has.
                await Task.Delay(2500);

                coStream.SelectedDestination = coStream.Destinations.FirstOrDefault(d => d.Channel is not null) ?? coStream.SelectedDestination;

                await Task.Delay(500);

            }



            string? snapshotRecording = null;

            if (page is "stream-live" or "stream-game" or "stream-10k" && main.ViewModel.CurrentPage is StreamViewModel liveStream)

            {

                if (page == "stream-game") liveStream.SelectedScreen = liveStream.Screens.First(x => x.IsGame);

                if (page == "stream-10k")

                {

                    liveStream.GoLiveTo = Destination.Custom;

                    liveStream.SelectedSize = liveStream.Sizes.First(x => x.Size?.Is(2560, 1440) ?? false);

                    liveStream.SelectedBitrate = liveStream.BitrateChoices.First(b => b.Kbps == 10000);

                }

                // A unique temp file name for the recording; it is deleted after the page has been
                // saved.
                snapshotRecording = Path.Combine(Path.GetTempPath(), "rentatro-snapshot-" + Guid.NewGuid().ToString("N") + ".mkv");

                Services.Stream.Profile.Server = "file:" + snapshotRecording;

                // Going live records into the file, and 6 s of recording pass before the page is
                // drawn.
                await liveStream.ToggleLiveCommand.ExecuteAsync(null);

                await Task.Delay(6000);

            }



            if (page.StartsWith("checkup"))

            {

                // Every checkup page refreshes the results first.
                await Services.Checkup.RefreshAsync();

                if (page == "checkup-admin")

                {

                    var bootTweaks = Services.Checkup.Results.FirstOrDefault(r => r.Id == "boottweaks");

                    if (bootTweaks is not null)

                    {

                        var adminFile = file + ".admin.txt";

                        // The boot tweaks action is run for real, and its result is written to a
                        // side file, or "ok" when the action returns null.
                        File.WriteAllText(adminFile, await Services.Checkup.RunActionAsync(bootTweaks) ?? "ok");

                    }

                }

                await Task.Delay(400);

                if (page is "checkup-list" or "checkup-cleared" && main.ViewModel.CurrentPage is CheckupViewModel checkupPage)

                {

                    // The driver item is looked up again on every use instead of being held in a
                    // variable, so each use sees the current item list.
                    CheckItemViewModel? DriverItem() => checkupPage.Groups.SelectMany(g => g.Items).FirstOrDefault(i => i.Item.Id == "drivercrashes");



                    if (DriverItem() is { } driver) driver.ShowDetails = true;

                    if (page == "checkup-cleared")

                    {

                        DriverItem()?.ClearCommand.Execute(null);

                        await Task.Delay(400);

                        if (DriverItem() is { } cleared) cleared.ShowDetails = true;

                    }

                    await Task.Delay(300);

                    // Scrolls the first scroll viewer whose vertical bar is showing to its end, so
                    // the lower part of the list is in the picture.
                    FindScrollViewer(main)?.ScrollToEnd();

                    await Task.Delay(300);

                }

                // One line per check result: the id padded to 16 characters, the state to 10, then
                // the finding.
                File.WriteAllLines(file + ".txt", Services.Checkup.Results.Select(r => $"{r.Id,-16} {r.State,-10} {r.Finding}"));

            }



            if (page == "dialog")

            {

                // The dialog is placed off the desktop and shown without being awaited; after 1.2
                // s it is painted through a VisualBrush onto a dark fill.
                var box = new Wpf.Ui.Controls.MessageBox

                {

                    Title = "Install 1.21.1 now?",

                    Content = new TextBlock

                    {

                        Text = "You are in a voice room. The app closes for a few seconds and comes back on this page; you have to join the room again.",

                        TextWrapping = TextWrapping.Wrap,

                        Margin = new Thickness(0, 4, 0, 4)

                    },

                    PrimaryButtonText = "Install now",

                    PrimaryButtonAppearance = Wpf.Ui.Controls.ControlAppearance.Primary,

                    CloseButtonText = "Later",

                    MinWidth = 420,

                    WindowStartupLocation = WindowStartupLocation.Manual,

                    Left = -20000,

                    Top = -20000,

                    ShowInTaskbar = false

                };

                _ = box.ShowDialogAsync(true, default);

                await Task.Delay(1200);

                int boxWidth = (int)Math.Ceiling(box.ActualWidth);

                int boxHeight = (int)Math.Ceiling(box.ActualHeight);

                var boxVisual = new DrawingVisual();

                using (var boxDc = boxVisual.RenderOpen())

                {

                    boxDc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x0F, 0x13, 0x18)), null, new Rect(0, 0, boxWidth, boxHeight));

                    boxDc.DrawRectangle(new VisualBrush(box), null, new Rect(0, 0, boxWidth, boxHeight));

                }

                // Math.Max(1, …) keeps a dialog that never laid out, at size zero, from asking for
                // a zero-sized bitmap.
                var boxShot = new RenderTargetBitmap(Math.Max(1, boxWidth), Math.Max(1, boxHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

                boxShot.Render(boxVisual);

                SavePng(boxShot);

                System.Environment.Exit(0);

            }



            if (page == "playtime")

            {

                // Steam playtime is read in, and the games are listed from most to least total
                // minutes, with the last played date or "never".
                Services.ReadSteamPlaytime(false);

                File.WriteAllLines(file + ".txt", Services.Doc.Games.OrderByDescending(g => g.TotalMinutes).Select(g =>

                    $"{g.Name,-40} {SteamPlaytime.Hours(g.TotalMinutes),10}  steam={g.SteamMinutes,6} min  own={g.MinutesPlayed,5} min  last={(g.LastPlayedAt is { } last ? last.LocalDateTime.ToString("yyyy-MM-dd") : "never")}"));

                System.Environment.Exit(0);

            }



            // The bar's buttons: reachable at their centres (for WPF and for

            // Windows), opening their pages, and the cards closing on a click

            // next to them. Exit code 1 when anything failed.

            if (page == "clicks")

            {

                // 700 ms for the window to lay out before its buttons are looked for.
                await Task.Delay(700);

                var report = new System.Text.StringBuilder();

                // Starts true; every check below can only turn it false, and the verdict line and
                // exit code come from it.
                bool allGood = true;

                // Each bar button found, with its tag, in the order the visual tree walk meets
                // them.
                var buttons = new List<(string Tag, FrameworkElement El)>();



                // Every visible button of the bar by its tag ("menu" for the untagged menu button).

                void Collect(DependencyObject node)

                {

                    // Walks the whole visual tree, descending into buttons as well, and keeps
                    // every visible WPF-UI button that has a tag.
                    int n = VisualTreeHelper.GetChildrenCount(node);

                    for (int i = 0; i < n; i++)

                    {

                        var child = VisualTreeHelper.GetChild(node, i);

                        if (child is Wpf.Ui.Controls.Button b && b.IsVisible)

                        {

                            var tag = b.Tag as string;

                            // The menu button has no tag, so it is recognised by its name and
                            // recorded as "menu".
                            if (string.IsNullOrEmpty(tag) && b == main.FindName("MenuButton")) tag = "menu";

                            if (!string.IsNullOrEmpty(tag)) buttons.Add((tag, b));

                        }

                        Collect(child);

                    }

                }

                // The walk starts at the window itself.
                Collect(main);



                // The element lying at each button's visual centre: when something

                // else sits in the way, the button still draws and gets clicked by nothing.

                foreach (var (tag, el) in buttons)

                {

                    // The button's centre in window coordinates; the hit test there returns the
                    // topmost visual at that point.
                    var center = el.TranslatePoint(new Point(el.ActualWidth / 2, el.ActualHeight / 2), main);

                    var hit = VisualTreeHelper.HitTest(main, center);

                    bool reached = false;

                    // The button counts as reached when the hit visual is the button or lies
                    // inside it, found by walking up its parents.
                    for (var node = hit?.VisualHit; node is not null; node = VisualTreeHelper.GetParent(node))

                    {

                        if (node == el) { reached = true; break; }

                    }

                    allGood &= reached;

                    report.AppendLine($"{tag,-10} at {center.X,4:F0},{center.Y,3:F0}  {(reached ? "nothing lies over it" : "BROKEN: another element lies over it")}");

                }



                // Without a window handle the Windows-level check is skipped and does not fail the
                // run.
                var hwnd = new System.Windows.Interop.WindowInteropHelper(main).Handle;

                if (hwnd != IntPtr.Zero)

                {

                    foreach (var (tag, el) in buttons)

                    {

                        var center = el.TranslatePoint(new Point(el.ActualWidth / 2, el.ActualHeight / 2), main);

                        var screen = main.PointToScreen(center);

                        // The screen point is rounded to whole pixels before the message is sent.
                        int code = (int)NativeHitTest(hwnd, (int)Math.Round(screen.X), (int)Math.Round(screen.Y));

                        string where = code switch

                        {

                            1 => "the inside of the window",

                            2 => "the caption (a click drags the window)",

                            0 => "nothing",

                            _ => "border/edge " + code

                        };

                        // Only code 1, the client area, passes; the caption, the borders and
                        // nothing all fail the run.
                        bool inside = code == 1;

                        allGood &= inside;

                        report.AppendLine($"{tag,-10} Windows says: {where}{(inside ? "" : "   <-- the click never reaches the button")}");

                    }

                }

                else

                {

                    report.AppendLine("no window handle: the Windows-level check was skipped");

                }



                // Each of the six page buttons is pressed through its command, and the page it
                // opened is compared with the expected name.
                foreach (var (name, expected) in new[] { ("stream", "stream"), ("games", "games"), ("overlay", "overlay"), ("cpu", "cpu"), ("talkie", "talkie"), ("discord", "discord") })

                {

                    // When no button has the tag, FirstOrDefault yields a tuple with a null
                    // element, and the `as` cast gives null.
                    var button = buttons.FirstOrDefault(b => b.Tag == name).El as Wpf.Ui.Controls.Button;

                    if (button is null)

                    {

                        report.AppendLine($"{name,-10} is not in the bar");

                        allGood = false;

                        continue;

                    }

                    button.Command?.Execute(button.CommandParameter);

                    await Task.Delay(250);

                    bool opened = main.ViewModel.ActivePage == expected;

                    allGood &= opened;

                    report.AppendLine($"{name,-10} press  -> {(opened ? "opens " + expected : "NOTHING HAPPENED (page is " + main.ViewModel.ActivePage + ")")}");

                    // The open panel is closed after each press, so the next press starts from the
                    // same state.
                    main.ViewModel.ClosePanelCommand.Execute(null);

                    await Task.Delay(100);

                }



                // Only when the studio is available must the Stream page open the studio with no
                // card over it.
                if (Services.Studio.Available)

                {

                    main.ViewModel.ShowStream();

                    await Task.Delay(300);

                    bool studioOpen = main.ViewModel.CurrentPage is StudioViewModel && !main.ViewModel.HasPanel;

                    allGood &= studioOpen;

                    report.AppendLine($"{"stream",-10} page  -> {(studioOpen ? "opens the studio page" : "DID NOT OPEN THE STUDIO PAGE")}");

                }



                // Each card must open as a card, and a left press raised on the dark area behind
                // it must close it; & is used, so both results are evaluated every time.
                if (main.FindName("PanelVeil") is UIElement veil)

                {

                    var cards = new (string Name, Action Open)[]

                    {

                        ("streamset", new Action(main.ViewModel.ShowStreamSettings)),

                        ("cpu", new Action(main.ViewModel.ShowCpuInfo)),

                        ("overlay", new Action(main.ViewModel.ShowOverlay)),

                        ("checkup", new Action(main.ViewModel.ShowCheckup)),

                        ("settings", new Action(main.ViewModel.ShowSettings))

                    };

                    foreach (var (cardName, open) in cards)

                    {

                        // The view model method opens the card directly, not a button.
                        open();

                        await Task.Delay(250);

                        bool asCard = main.ViewModel.HasPanel;

                        var click = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)

                        {

                            RoutedEvent = UIElement.MouseLeftButtonDownEvent,

                            Source = veil

                        };

                        veil.RaiseEvent(click);

                        await Task.Delay(150);

                        bool closes = !main.ViewModel.HasPanel;

                        allGood &= asCard & closes;

                        report.AppendLine($"{cardName,-10} card  -> {(asCard ? "opens as a card" : "DID NOT OPEN AS A CARD")}, {(closes ? "a click next to it closes it" : "STAYS OPEN after a click next to it")}");

                    }

                }

                else

                {

                    allGood = false;

                    report.AppendLine("the dark area behind the cards is missing");

                }



                // An empty bar fails the run even though no check above failed.
                if (buttons.Count == 0)

                {

                    allGood = false;

                    report.AppendLine("no buttons found in the bar at all");

                }

                report.AppendLine(allGood ? "the whole bar works" : "PROBLEM: see the lines above");

                File.WriteAllText(file + ".txt", report.ToString());

                // The exit code is 0 only when every check passed, and 1 otherwise.
                System.Environment.Exit(allGood ? 0 : 1);

            }



            // The "Starting soon" scene is sent live, and after 3 s the window is copied off the
            // screen.
            if (page == "studio-soon" && main.ViewModel.CurrentPage is StudioViewModel soonStudio)

            {

                var startingSoon = soonStudio.Scenes.FirstOrDefault(s => s.Name == "Starting soon");

                if (startingSoon is not null) soonStudio.GoLiveSceneCommand.Execute(startingSoon);

                await Task.Delay(3000);

                SaveComposedWindow(main, file);

                System.Environment.Exit(0);

            }



            // The window's content drawn on the app's dark background.

            var content = (FrameworkElement)main.Content;

            // The size of the window's content, rounded up to whole pixels.
            int width = (int)Math.Ceiling(content.ActualWidth);

            int height = (int)Math.Ceiling(content.ActualHeight);

            // The dark fill is drawn first and the content over it, so transparent parts show the
            // app's background rather than black.
            var composed = new DrawingVisual();

            using (var shotDc = composed.RenderOpen())

            {

                shotDc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x0F, 0x13, 0x18)), null, new Rect(0, 0, width, height));

                // No stretch, a top-left alignment and an absolute viewbox of the content's own
                // size draw the content at exactly one unit per pixel.
                shotDc.DrawRectangle(new VisualBrush(content)

                {

                    Stretch = Stretch.None,

                    AlignmentX = AlignmentX.Left,

                    AlignmentY = AlignmentY.Top,

                    ViewboxUnits = BrushMappingMode.Absolute,

                    Viewbox = new Rect(0, 0, width, height)

                }, null, new Rect(0, 0, width, height));

                // For the sign-in page, the TALKIE host is switched to its sign-in view and laid
                // out again before the image is taken.
                if (page == "talkie-signin" && FindChild<TalkieHost>(main) is { } talkieHost)

                {

                    talkieHost.ShowSignInForSnapshot();

                    talkieHost.UpdateLayout();

                }

                // Two sample notices are laid out 340 wide and drawn 22 px from the right and 40
                // px from the bottom: in a 1280-wide window they start at x = 918.
                if (page == "notice")

                {

                    var notices = new NoticeStack();

                    notices.Add(new NoticeItem(NoticeSource.Talkie, "TALKIE · Peter", "Are you on tonight? Squad is at 9.", () => { }, false), false);

                    notices.Add(new NoticeItem(NoticeSource.Discord, "DISCORD · New message", "A new direct message or mention", () => { }, false), false);

                    notices.Measure(new Size(340, double.PositiveInfinity));

                    notices.Arrange(new Rect(0, 0, 340, notices.DesiredSize.Height));

                    notices.UpdateLayout();

                    int noticeHeight = (int)Math.Ceiling(notices.DesiredSize.Height);

                    var noticeBitmap = new RenderTargetBitmap(340, Math.Max(1, noticeHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

                    noticeBitmap.Render(notices);

                    shotDc.DrawImage(noticeBitmap, new Rect(width - 340 - 22, height - noticeHeight - 40, 340, noticeHeight));

                }

            }

            // The finished drawing is rendered at the content's size and saved.
            var pageShot = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

            pageShot.Render(composed);

            SavePng(pageShot);



            // Only the "stream-live", "stream-game" and "stream-10k" pages started a recording; it
            // is stopped and then deleted, ignoring a failed delete.
            if (snapshotRecording is not null)

            {

                await Services.Stream.StopAsync();

                await Task.Delay(500);

                try { File.Delete(snapshotRecording); } catch { }

            }

        }

        catch (Exception ex)

        {

            // Any exception from the page ends up here: the exit code becomes 1 and the full
            // exception goes to file.error.txt.
            exitCode = 1;

            try { File.WriteAllText(file + ".error.txt", ex.ToString()); } catch { }

        }

        // Pages that did not exit earlier end here, with 0 or 1.
        System.Environment.Exit(exitCode);

    }



    // "--pretend-cpu 5950x|plain|x3d": a made-up processor for snapshots.

    private static SynoNia.Core.Topology.Topology? PretendCpu(string[] args)

    {

        // Returns null when "--pretend-cpu" or its value is absent.
        int at = Array.IndexOf(args, "--pretend-cpu");

        if (at < 0 || at + 1 >= args.Length) return null;

        // "5950x" gives two 32 MiB caches over bits 0–15 (0xFFFF) and 16–31 (0xFFFF0000), 16 cores
        // and 32 as the last figure. In 3UL << c * 2 the multiply binds first, so core c owns bits
        // 2c and 2c + 1: core 5 gets bits 10 and 11.
        if (args[at + 1] == "5950x")

        {

            return SynoNia.Core.Topology.CpuTopology.Build(

                [(32L * 1024 * 1024, 0xFFFFUL), (32L * 1024 * 1024, 0xFFFF0000UL)],

                Enumerable.Range(0, 16).Select(c => 3UL << c * 2).ToList(), 32);

        }

        // "plain" gives one 32 MiB cache; any other value, "x3d" included, gives 96 MiB.
        long cache = args[at + 1] == "plain" ? 32L * 1024 * 1024 : 96L * 1024 * 1024;

        // Eight cores with two bits each, all under the one 0xFFFF cache, and 16 as the last
        // figure.
        var cores = Enumerable.Range(0, 8).Select(c => 3UL << c * 2).ToList();

        return SynoNia.Core.Topology.CpuTopology.Build([(cache, 0xFFFFUL)], cores, 16);

    }



    // The first scroll viewer below root whose vertical bar is showing.

    private static ScrollViewer? FindScrollViewer(DependencyObject root)

    {

        // The same pre-order depth-first walk as FindChild, except that a scroll viewer only
        // matches while its vertical bar is visible.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)

        {

            var child = VisualTreeHelper.GetChild(root, i);

            if (child is ScrollViewer sv && sv.ComputedVerticalScrollBarVisibility == Visibility.Visible) return sv;

            var found = FindScrollViewer(child);

            if (found is not null) return found;

        }

        return null;

    }



    /// <summary>
    /// The tray menu has five entries: show, pause pinning, stop stream (hidden until live), a
    /// separator and exit.
    /// </summary>
    private void CreateTray()

    {

        var menu = new ContextMenu();

        var show = new MenuItem { Header = "Show MELVITRA HQ" };

        show.Click += (_, _) => ShowMainWindow();

        // The pause item starts checked when the stored settings say pinning is paused, and each
        // click passes the item's checked state to SetPaused.
        var pause = new MenuItem { Header = "Pause pinning", IsCheckable = true, IsChecked = Services.Settings.Paused };

        pause.Click += (_, _) => Services.SetPaused(pause.IsChecked);

        var exit = new MenuItem { Header = "Exit" };

        exit.Click += async (_, _) => await ExitGracefullyAsync("exit from the tray menu");

        var stopStream = new MenuItem { Header = "Stop stream", Visibility = Visibility.Collapsed };

        stopStream.Click += async (_, _) => await Services.Stream.StopAsync();

        // Changes to the stream can be raised off the UI thread, so the update is queued with
        // BeginInvoke; while live, the stop item shows and the tooltip says LIVE.
        Services.Stream.Changed += () => Dispatcher.BeginInvoke(() =>

        {

            stopStream.Visibility = Services.Stream.IsLive ? Visibility.Visible : Visibility.Collapsed;

            if (_tray is not null) _tray.ToolTipText = Services.Stream.IsLive ? "MELVITRA HQ Beta · LIVE" : "MELVITRA HQ Beta";

        });

        menu.Items.Add(show);

        menu.Items.Add(pause);

        menu.Items.Add(stopStream);

        menu.Items.Add(new Separator());

        menu.Items.Add(exit);



        // The tray uses the beta icon; SetTrayDot later swaps in icons built from the plain icon
        // resource.
        _tray = new TaskbarIcon

        {

            ToolTipText = "MELVITRA HQ Beta",

            IconSource = new BitmapImage(new Uri("pack://application:,,,/Assets/icon-beta.ico")),

            ContextMenu = menu

        };

        // A left click on the icon brings the window forward.
        _tray.TrayLeftMouseUp += (_, _) => ShowMainWindow();

        // A balloon click brings the window forward, then runs the last popup's action; an
        // exception from that action is swallowed.
        _tray.TrayBalloonTipClicked += (_, _) =>

        {

            ShowMainWindow();

            MainWindow?.Activate();

            var clicked = _popupClicked;

            if (clicked is not null)

            {

                try { clicked(); } catch { }

            }

        };

        // Creates the tray icon right away instead of waiting for it to be shown.
        _tray.ForceCreate(false);

    }



    /// <summary>
    /// Does nothing without a main window; otherwise it tells the updater the window is opening,
    /// shows it, restores it from minimized and activates it.
    /// </summary>
    public void ShowMainWindow()

    {

        if (MainWindow is null) return;

        Updates?.CheckWhenTheWindowOpens();

        MainWindow.Show();

        if (MainWindow.WindowState == WindowState.Minimized) MainWindow.WindowState = WindowState.Normal;

        MainWindow.Activate();

    }



    /// <summary>
    /// The window's place is remembered first, while the window still exists; the mutex is released
    /// last, and a failure to release it, as in a second launch that never owned it, is swallowed.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)

    {

        (MainWindow as MainWindow)?.RememberPlace();

        Updates?.Dispose();

        Hotkeys?.Dispose();

        _tray?.Dispose();

        Services?.Stop();

        try { _mutex?.ReleaseMutex(); } catch { }

        base.OnExit(e);

    }

}
