using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace LorsaLor.Web;

/// <summary>
/// The web page, made and kept on a thread of its own.
///
/// The thread gets a DispatcherQueue of its own, because the page is composed onto a
/// visual that can be captured, and both belong to the thread they are made on.
///
/// One page, one thread, the whole life of the web source: the page is made, kept and
/// changed on the same thread it is made on.
/// </summary>
public sealed class WebHost : IDisposable
{
    private readonly Thread _thread;
    private readonly string _profile;
    private int _width, _height;
    private uint _threadId;
    private DispatcherQueueSync? _sync;
    private object? _queueController;               // keeps the dispatcher alive
    private Windows.UI.Composition.Compositor? _compositor;
    private Windows.UI.Composition.ContainerVisual? _root;
    private IntPtr _hwnd;
    private CoreWebView2Environment? _env;
    private CoreWebView2CompositionController? _composition;
    private CoreWebView2Controller? _controller;

    /// <summary>The add-on folders, as one host on every page — relative links between
    /// a page and its script keep working, and so does putting the media beside the file.</summary>
    public const string OverlayHost = "melvitra-overlay.local";
    public const string MediaHost = "melvitra-media.local";
    /// <summary>One page's own folder, put on this host while that page is being used —
    /// so a page opened straight from a file reads what is beside it.</summary>
    private string? _fileHost;

    public Windows.Graphics.Capture.GraphicsCaptureItem? Item { get; private set; }
    public CoreWebView2? Page => _controller?.CoreWebView2;

    /// <summary>Why the page could not be made, if it could not.</summary>
    public string? Problem { get; private set; }

    /// <summary>The Chromium browser process that draws the web page, 0 when there is none.</summary>
    public int BrowserProcessId { get; private set; }

    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public WebHost(int width, int height, string profileFolder)
    {
        _width = width;
        _height = height;
        _profile = profileFolder;
        _thread = new Thread(Run) { IsBackground = true, Name = "studio web" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    /// <summary>Waits until the page is made, at most this long. False when it was not.</summary>
    public bool WaitReady(TimeSpan timeout) => _ready.Task.Wait(timeout) && Problem == null;

    /// <summary>Runs work on the page's own thread and tells when it is done.</summary>
    public Task<T> Invoke<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Before Run has made the queue there is nowhere to post to, so the caller gets a failed
        // task instead of work that would never run.
        if (_sync == null) { done.SetException(new InvalidOperationException("the web host is not running")); return done.Task; }
        // The work runs inside the posted callback, so the page is only touched from its own
        // thread; a failure in the work becomes the returned task's failure instead of being lost
        // on the queue.
        _sync.Post(async _ =>
        {
            try { done.SetResult(await work()); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
    }

    /// <summary>
    /// The action form wraps the work in an already-finished task so it shares the one path, and
    /// its failures reach the caller the same way.
    /// </summary>
    public Task Invoke(Action work) => Invoke(() => { work(); return Task.FromResult(true); });

    private void Run()
    {
        try
        {
            // Kept for Dispose, which posts the quit message to this thread by its id; while it is
            // still 0 nothing is posted.
            _threadId = GetCurrentThreadId();
            int err = CreateDispatcherQueueController(new DispatcherQueueOptions
            {
                Size = Marshal.SizeOf<DispatcherQueueOptions>(),
                ThreadType = 2,      // DQTYPE_THREAD_CURRENT
                ApartmentType = 2,   // DQTAT_COM_STA
            }, out nint controller);
            Marshal.ThrowExceptionForHR(err);
            // Holding the controller keeps the queue alive for as long as this thread runs.
            _queueController = Windows.System.DispatcherQueueController.FromAbi(controller);

            _sync = new DispatcherQueueSync(Windows.System.DispatcherQueue.GetForCurrentThread());
            // Set here so an await in the page's work comes back to this thread and not to the
            // thread pool.
            SynchronizationContext.SetSynchronizationContext(_sync);

            _compositor = new Windows.UI.Composition.Compositor();
            _root = _compositor.CreateContainerVisual();
            _root.Size = new System.Numerics.Vector2(_width, _height);
            // The composition controller needs a window to belong to, even though it is never
            // shown.
            _hwnd = HiddenWindow.Create();

            // Posted, not called: StartAsync awaits, and its continuations can only run once the
            // message loop below is turning.
            _sync.Post(async _ => await StartAsync(), null);

            // All of the page's work runs on this thread, through this message loop.
            while (GetMessage(out Msg m, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref m);
                DispatchMessage(ref m);
            }
        }
        catch (Exception e)
        {
            Problem = "the web host did not start: " + e.Message;
            // Set here as well, so WaitReady does not wait out its whole timeout when the thread
            // failed before StartAsync ran.
            _ready.TrySetResult();
        }
        finally
        {
            // The page is closed and the window destroyed on this thread, the one that made them.
            try { _controller?.Close(); } catch { }
            if (_hwnd != IntPtr.Zero) DestroyWindow(_hwnd);
        }
    }

    /// <summary>Makes the page on the thread that will own it; a failure is kept in Problem.</summary>
    private async Task StartAsync()
    {
        try
        {
            // A page that begins its video from the page itself needs no tap.
            var options = new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required" };
            _env = await CoreWebView2Environment.CreateAsync(null, _profile, options);
            _composition = await _env.CreateCoreWebView2CompositionControllerAsync(_hwnd);
            // The composition controller is a controller too; one object, kept under both types.
            _controller = _composition;
            // Transparent, not white — a page that is not painted over still lets the cut behind it through.
            _controller.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0, 0, 0, 0);
            // The page is drawn into this container visual, and that visual is what gets captured.
            _composition.RootVisualTarget = Marshal.GetObjectForIUnknown(((WinRT.IWinRTObject)_root!).NativeObject.ThisPtr);
            _controller.Bounds = new System.Drawing.Rectangle(0, 0, _width, _height);
            _controller.IsVisible = true;

            LockDown(_controller.CoreWebView2);
            BrowserProcessId = (int)_controller.CoreWebView2.BrowserProcessId;
            // Made from the visual and not from a window, so the page can be captured while
            // nothing is on screen.
            Item = Windows.Graphics.Capture.GraphicsCaptureItem.CreateFromVisual(_root!);
        }
        catch (Exception e)
        {
            Problem = "the web page could not be made: " + e.Message;
        }
        // Set whether it worked or not; WaitReady then tells the two apart by Problem.
        _ready.TrySetResult();
    }

    /// <summary>The studio's data folder.</summary>
    public static string DataFolder => SynoNia.Core.Storage.DataFolders.Resolve();
    private static SynoNia.Core.Storage.DataLayout Layout => new(DataFolder);

    /// <summary>Tests use a throw-away profile folder instead of the studio's own.</summary>
    public static bool TestProfile { get; set; }

    /// <summary>
    /// A test gets a folder of its own under the temp path, so it never shares the studio's browser
    /// profile.
    /// </summary>
    public static string ProfileFolder => TestProfile ? Path.Combine(Path.GetTempPath(), "spkrhq-studio-web-test") : Layout.StudioBrowser;
    public static string MediaFolder => Layout.Media;

    /// <summary>The add-on scripts and text and images, copied out of the program's
    /// resources into the data folder the pages read them from.</summary>
    public static string OverlayFolder => _overlays.Value;
    /// <summary>
    /// Lazy, so the files are copied out at most once per run, on first use.
    /// </summary>
    private static readonly Lazy<string> _overlays = new(() =>
    {
        string folder = Layout.Overlays;
        try
        {
            var assembly = typeof(WebHost).Assembly;
            foreach (string name in assembly.GetManifestResourceNames().Where(n => n.StartsWith("overlay:", StringComparison.Ordinal)))
            {
                // The "overlay:" prefix is cut off, and both kinds of slash become this system's
                // separator, so a name like "overlay:img/a.png" lands in the folder's img
                // subfolder.
                string path = Path.Combine(folder, name["overlay:".Length..].Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var stream = assembly.GetManifestResourceStream(name)!;
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                byte[] now = buffer.ToArray();
                // Only when it differs — copying again every start would put a new time
                // on a file nobody changed, and the next start would copy it again.
                if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(now)) File.WriteAllBytes(path, now);
            }
        }
        catch { /* the add-on files already there are still used */ }
        return folder;
    });

    /// <summary>What a page is not allowed to do here:
    ///  - navigating anywhere but a web address (http or https), an about: page or inline HTML —
    ///    javascript:, file: and anything else are refused, whichever link or redirect it came through
    ///  - opening windows of its own
    ///  - asking for the microphone, the camera, or to show notifications — a page
    ///    that wants them is refused without the question being raised
    ///  - handing an address to anything on the PC (mailto:, steam:, another program's own)
    ///  - downloading a file
    ///  - the browser's own tools: developer tools, right-click menus, the status bar,
    ///    zooming, and saving passwords or form entries.</summary>
    private void LockDown(CoreWebView2 page)
    {
        var s = page.Settings;
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.AreHostObjectsAllowed = false;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;

        // A download is cancelled before any file is written.
        page.DownloadStarting += (_, e) => e.Cancel = true;
        page.NewWindowRequested += (_, e) => e.Handled = true;           // a page opens no windows of its own
        // Not saved in the profile, so the refusal is never remembered as the page's choice; each
        // request is denied anew.
        page.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; e.SavesInProfile = false; };
        page.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;    // mailto:, steam:, another program
        page.NavigationStarting += (_, e) =>
        {
            // Runs on every navigation, redirects included, so a link cannot get round the check
            // that NavigateAsync makes.
            if (!MayLoad(e.Uri)) e.Cancel = true;
        };
        // The add-on pages and the media each under their own host. The root is this folder
        // every time — never one the page asked for.
        if (Directory.Exists(OverlayFolder))
            page.SetVirtualHostNameToFolderMapping(OverlayHost, OverlayFolder, CoreWebView2HostResourceAccessKind.Allow);
        // Made first, so the media host always has a folder to point at.
        Directory.CreateDirectory(MediaFolder);
        page.SetVirtualHostNameToFolderMapping(MediaHost, MediaFolder, CoreWebView2HostResourceAccessKind.Allow);
    }

    /// <summary>Only web addresses (http or https), plus about: pages and inline HTML.</summary>
    private bool MayLoad(string uri) =>
        uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
        uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase) ||
        (Uri.TryCreate(uri, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp));

    /// <summary>Opens a web address or a file on this PC, with the CSS added to every
    /// document, and reports whether the page finished loading.</summary>
    public Task<bool> NavigateAsync(string address, string css)
    {
        return Invoke(async () =>
        {
            var page = Page ?? throw new InvalidOperationException("no page");
            string url = address;
            if (File.Exists(address))
            {
                // The file's folder is put on a host of its own, so the page reads what is beside it.
                _fileHost = "melvitra-file-" + (uint)StringComparer.OrdinalIgnoreCase.GetHashCode(Path.GetDirectoryName(address)!) + ".local";
                page.SetVirtualHostNameToFolderMapping(_fileHost, Path.GetDirectoryName(address)!, CoreWebView2HostResourceAccessKind.Allow);
                // The file name is escaped, so spaces and other special characters still make a
                // valid address.
                url = "https://" + _fileHost + "/" + Uri.EscapeDataString(Path.GetFileName(address));
            }
            // Checked after a file becomes an https address, so a file passes and anything else
            // has to be http or https.
            if (!MayLoad(url))
                throw new InvalidOperationException("only web addresses that start with http:// or https://, or a file on this PC");
            // Nothing is added when the CSS is empty or only spaces.
            if (css.Trim().Length > 0)
            {
                // The CSS goes in as a JSON string, so quotes or line breaks in it cannot end the
                // script early.
                await page.AddScriptToExecuteOnDocumentCreatedAsync(
                    "(() => { const s = document.createElement('style'); s.textContent = " +
                    System.Text.Json.JsonSerializer.Serialize(css) +
                    "; const add = () => (document.head || document.documentElement).appendChild(s); " +
                    "if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', add); else add(); })();");
            }
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before Navigate, so a load that finishes quickly is not missed.
            page.NavigationCompleted += OnDone;
            page.Navigate(url);
            // After 30 seconds the wait ends with a TimeoutException, and the caller sees the
            // failure.
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));

            void OnDone(object? s, CoreWebView2NavigationCompletedEventArgs e)
            {
                // The handler takes itself off, so a later navigation does not complete this one a
                // second time.
                page.NavigationCompleted -= OnDone;
                done.TrySetResult(e.IsSuccess);
            }
        });
    }

    /// <summary>Sends one JSON message to the page, on the page's own thread.</summary>
    public void Post(string json) => Invoke(() => Page?.PostWebMessageAsJson(json));

    public void Reload() => Invoke(() => Page?.Reload());

    public void Dispose()
    {
        if (_sync != null)
        {
            // Closing the page has to happen on its own thread; then the loop ends with it.
            try { Invoke(() => { try { _controller?.Close(); } catch { } _controller = null; }).Wait(2000); } catch { }
        }
        // GetMessage returns 0 on WM_QUIT, so the loop in Run ends and the thread can be joined.
        if (_threadId != 0) PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        // Waits at most 3 seconds; the thread is a background one, so it never keeps the process
        // alive.
        _thread.Join(3000);
    }

    /// <summary>Ends the Chromium browser of a page when it does not close by itself,
    /// and only when nothing else is using it. When the process has already closed nothing is done.</summary>
    public static void EndBrowser(int pid, Func<bool>? stillWanted = null)
    {
        if (pid <= 0) return;
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            // A browser only — a number once handed out can be another program's later.
            if (!p.ProcessName.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase)) return;
            // Given a moment to close by itself first; ended only when nothing wants it any more.
            if (!p.WaitForExit(1500) && (stillWanted == null || !stillWanted())) p.Kill(true);
        }
        catch { }                                      // already closed, which was the aim
    }

    // Win32

    private const uint WmQuit = 0x0012;

    [StructLayout(LayoutKind.Sequential)]
    private struct DispatcherQueueOptions { public int Size; public int ThreadType; public int ApartmentType; }

    [DllImport("CoreMessaging.dll")]
    private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, out nint controller);

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg { public IntPtr Hwnd; public uint Message; public IntPtr WParam; public IntPtr LParam; public uint Time; public int X; public int Y; }

    [DllImport("user32.dll")] private static extern int GetMessage(out Msg msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref Msg msg);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref Msg msg);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint DefWindowProcW(nint hwnd, uint msg, nint w, nint l);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern ushort RegisterClassExW(ref WndClassEx wc);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string cls, string name, uint style, int x, int y, int w, int h,
        nint parent, nint menu, nint instance, nint param);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint Size, Style;
        public nint WndProc;
        public int ClsExtra, WndExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? MenuName, ClassName;
        public nint IconSm;
    }

    private delegate nint WndProc(nint hwnd, uint msg, nint w, nint l);

    private static class HiddenWindow
    {
        /// <summary>
        /// Kept in a static field, so the delegate is never collected while Windows still holds its
        /// function pointer.
        /// </summary>
        private static readonly WndProc Proc = DefWindowProcW;
        private static ushort _atom;

        /// <summary>A hidden window for the composition controller to belong to.</summary>
        public static nint Create()
        {
            // The class is registered only once for each process; every later host makes its
            // window from the same class.
            if (_atom == 0)
            {
                var wc = new WndClassEx { Size = (uint)Marshal.SizeOf<WndClassEx>(), WndProc = Marshal.GetFunctionPointerForDelegate(Proc), Instance = GetModuleHandleW(null), ClassName = "LorsaLorWebHost" };
                _atom = RegisterClassExW(ref wc);
            }
            // A popup with no activation, 16 by 16 and never shown; it only gives the controller a
            // window to belong to.
            nint hwnd = CreateWindowExW(0x08000000 /*NOACTIVATE*/, "LorsaLorWebHost", "LorsaLor web", 0x80000000, 0, 0, 16, 16, IntPtr.Zero, IntPtr.Zero, GetModuleHandleW(null), IntPtr.Zero);
            if (hwnd == IntPtr.Zero) throw new InvalidOperationException("no window: " + Marshal.GetLastWin32Error());
            return hwnd;
        }
    }

    /// <summary>The page's own thread, as a place for the studio to leave work on.</summary>
    private sealed class DispatcherQueueSync : SynchronizationContext
    {
        private readonly Windows.System.DispatcherQueue _queue;
        public DispatcherQueueSync(Windows.System.DispatcherQueue queue) { _queue = queue; }
        /// <summary>
        /// TryEnqueue returns false once the queue has shut down, and the work is then dropped
        /// without a word.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => _queue.TryEnqueue(() => d(state));
        /// <summary>
        /// Waiting on the page thread from another thread could block both, so only Post is
        /// allowed.
        /// </summary>
        public override void Send(SendOrPostCallback d, object? state) => throw new NotSupportedException();
        public override SynchronizationContext CreateCopy() => this;
    }
}
