using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using SynoNia.Core;
using SynoNia.Core.Storage;
using SynoNia.Core.Update;

namespace SynoNia.Services;

// Checks the beta manifest, downloads when a newer build is there, and runs it when no stream is
// running and nobody is in a voice call on Talkie or Discord.
public sealed class UpdateService : IDisposable
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(5);
    private readonly AppServices _s;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private System.Threading.Timer? _timer;
    private int _busy;
    private volatile bool _waitingForStream;
    public string Status { get; private set; } = "not checked yet";
    public string StagedVersion { get; private set; } = "";
    private string _stagedFile = "";
    private long _stagedSize;
    private string _stagedSha = "";
    private int _installing;
    private System.Func<string>? _page;

    // true while a downloaded update is waiting to be installed
    public bool HasStaged => StagedVersion.Length > 0 && File.Exists(_stagedFile);
    public event System.Action? StagedChanged;

    public event System.Action? StatusChanged;

    public static System.Version CurrentVersion =>
        typeof(UpdateService).Assembly.GetName().Version ?? new System.Version(0, 0, 0, 0);

    // how the window announces an install that is about to start
    public System.Action<string, string>? Notify;
    /// <summary>
    /// Starting at MinValue means the first call to CheckWhenTheWindowOpens always passes the
    /// one-minute test.
    /// </summary>
    private DateTimeOffset _lastCheck = DateTimeOffset.MinValue;

    public UpdateService(AppServices s) => _s = s;

    public void Start()
    {
        // The first check runs 12 seconds after Start, then every five minutes. CheckAsync catches
        // its own errors, so dropping the task here loses nothing.
        _timer = new System.Threading.Timer(_ => _ = CheckAsync(), null, TimeSpan.FromSeconds(12), CheckEvery);
        _s.Stream.Changed += OnStreamChanged;
        _s.Talkie.VoiceChanged += OnStreamChanged;
        _s.Discord.Changed += OnStreamChanged;
    }

    private void OnStreamChanged()
    {
        // This only acts after a check or an install has asked to wait, and only once the stream
        // has stopped and no call is running. It is wired to stream, Talkie and Discord changes
        // alike.
        if (!_waitingForStream || StreamIsLive() || _s.InACall) return;
        _waitingForStream = false;
        // With nothing staged, the next check moves up to 20 seconds from now instead of waiting
        // out the ten-minute delay.
        if (HasStaged) _ = InstallWhenItSuitsAsync();
        else _timer?.Change(TimeSpan.FromSeconds(20), CheckEvery);
    }

    // called when the window opens: checks again if the last check is a minute old
    public void CheckWhenTheWindowOpens()
    {
        if (HasStaged || DateTimeOffset.UtcNow - _lastCheck < TimeSpan.FromMinutes(1)) return;
        _ = CheckAsync();
    }

    public async Task CheckAsync()
    {
        // One check at a time. The timer, the window opening and a stream change can overlap, and
        // the later callers just return. The finally block clears the flag.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        _lastCheck = DateTimeOffset.UtcNow;
        try
        {
            SetStatus("checking…");
            string manifestUrl = "https://updates.example/x3d/dl/latest-beta.yml";
            // The ticks make every URL unique, so a cache between here and the server cannot hand
            // back an old manifest. For example, "...yml?t=638..." one time and a different number
            // the next.
            string url = manifestUrl + (manifestUrl.Contains('?') ? "&t=" : "?t=") + DateTime.UtcNow.Ticks;
            var yml = await _http.GetStringAsync(url);
            var m = UpdateManifest.Parse(yml);
            // A manifest that does not describe an installer is passed on as null.
            var manifest = m is { IsInstaller: true } ? m : null;
            var verdict = UpdateDecision.Decide(
                CurrentVersion, manifest,
                streamIsLive: StreamIsLive(), autoUpdateEnabled: _s.Settings.AutoUpdate,
                inVoiceRoom: _s.InACall, currentBeta: Edition.BetaNumber);
            _s.Log.Log("update check: " + verdict.Reason);

            switch (verdict.Action)
            {
                case UpdateAction.Skip:
                    SetStatus($"{verdict.Reason} · checked {DateTime.Now:HH:mm}");
                    break;
                case UpdateAction.Defer:
                    SetStatus(verdict.Reason);
                    _waitingForStream = true;
                    // Waiting pushes the next check ten minutes out. After that the five-minute
                    // period applies again.
                    _timer?.Change(TimeSpan.FromMinutes(10), CheckEvery);
                    break;
                case UpdateAction.Install:
                    // The same build is already on disk, so it goes straight to installing without
                    // downloading again.
                    if (HasStaged && StagedVersion == UpdateDecision.Short(manifest!.Version, manifest.Beta))
                        await InstallWhenItSuitsAsync();
                    else await StageAsync(manifest!);
                    break;
            }
        }
        catch (Exception ex) { SetStatus("check failed: " + ex.Message); _s.Log.Log("update check failed: " + ex.Message); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private async Task StageAsync(UpdateManifest m)
    {
        string target = Path.Combine(_s.DataDir, "updates", m.File);
        string v = UpdateDecision.Short(m.Version, m.Beta);
        if (!UpdateDownloader.VerifyFile(target, m.Size, m.Sha256))
        {
            try
            {
                SetStatus("downloading " + v + "…");
                // The shared client times out after 15 seconds, which is too short for an
                // installer download.
                using var dlClient = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
                await new UpdateDownloader(dlClient).DownloadAsync(
                    m.Url, target, m.Size, m.Sha256,
                    new System.Progress<double>(p => SetStatus($"downloading {v} {p:P0}")), CancellationToken.None);
            }
            catch (Exception ex) { SetStatus("download failed: " + ex.Message); _s.Log.Log("update download failed: " + ex.Message); return; }
        }
        // These are recorded only after the file is verified or downloaded, so a failed download
        // leaves the earlier staged values as they were.
        _stagedFile = target;
        StagedVersion = v;
        _stagedSize = m.Size;
        _stagedSha = m.Sha256;
        _s.Log.Log($"update: {v} is downloaded and ready to install ({target})");
        SetStatus(v + " is ready · press Install update");
        try { StagedChanged?.Invoke(); } catch { }
        await InstallWhenItSuitsAsync();
    }

    // installer is silent, relaunches the window back onto the saved page. one at a time: the timer,
    // the stream and the Install button can all ask for it.
    public async Task InstallWhenItSuitsAsync()
    {
        if (Interlocked.Exchange(ref _installing, 1) == 1) return;
        try { await InstallWhenItSuitsUnsafeAsync(); }
        catch (Exception ex)
        {
            // the install must always give the button back; a crash here would leave it stuck forever
            _s.Log.Log("update: installing failed: " + ex.Message);
            SetStatus("install failed: " + ex.Message);
        }
        finally { Interlocked.Exchange(ref _installing, 0); }
    }

    private async Task InstallWhenItSuitsUnsafeAsync()
    {
        // Nothing is installed while nothing is staged or AutoUpdate is off.
        if (!HasStaged || !_s.Settings.AutoUpdate) return;
        if (StreamIsLive() || _s.InACall)
        {
            SetStatus(StreamIsLive() ? StagedVersion + " is ready and waits for the stream to end" : StagedVersion + " is ready and waits until your voice call ends (Talkie or Discord)");
            // The flag lets OnStreamChanged start the install once the stream or call ends.
            _waitingForStream = true;
            return;
        }
        try { Notify?.Invoke("Updating to " + StagedVersion, "MELVITRA HQ closes for a few seconds and comes back on the same page."); } catch { }
        // The four seconds give the notice time to show before the app closes.
        await Task.Delay(TimeSpan.FromSeconds(4));
        if (StreamIsLive() || _s.InACall) return;   // something started while the toast was up
        // Without a page source, the new build resumes on "talkie".
        await InstallStagedAsync(_page?.Invoke() ?? "talkie");
    }

    // the window passes what its page shows, so the resume hint written before an install is the page now
    public void SetPageSource(System.Func<string> page) => _page = page;

    // Before the window exists: downloads a newer build if there is one and runs the installer before
    // the window ever opens. step sets what the loading screen says and how much of its bar fills.
    // Returns true when the installer started, because then the app shuts down.
    public async Task<bool> UpdateAtStartupAsync(bool showWindowAfter, System.Action<string, int> step)
    {
        // no waiting here: the window is up a moment later and handles its own state
        if (!_s.Settings.AutoUpdate) return false;
        try
        {
            // the same manifest check the tray uses, but bounded: with no answer the window just opens
            string manifestUrl = "https://updates.example/x3d/dl/latest-beta.yml";
            string url = manifestUrl + (manifestUrl.Contains('?') ? "&t=" : "?t=") + DateTime.UtcNow.Ticks;
            // Five seconds at most, so the loading screen is never held up by a slow server.
            using var quick = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var yml = await _http.GetStringAsync(url, quick.Token);
            // This is set only after an answer arrives. It keeps CheckWhenTheWindowOpens from
            // checking again a moment later.
            _lastCheck = DateTimeOffset.UtcNow;
            var m = UpdateManifest.Parse(yml);
            var manifest = m is { IsInstaller: true } ? m : null;
            var verdict = UpdateDecision.Decide(
                CurrentVersion, manifest,
                streamIsLive: false, autoUpdateEnabled: true,
                currentBeta: Edition.BetaNumber);
            _s.Log.Log("update at start: " + verdict.Reason);
            if (verdict.Action != UpdateAction.Install || manifest is null) return false;
            if (!manifest.StartupInstall)
            {
                _s.Log.Log("update at start: switched off on the server (startup: off), it goes in while the app runs");
                return false;
            }

            string v = UpdateDecision.Short(manifest.Version, manifest.Beta);

            // One attempt per build within fifteen minutes, so a failed install does not start over on
            // every launch.
            var marker = Path.Combine(_s.DataDir, "updates", "tried-at-start.txt");
            try
            {
                // The marker holds the version string. Its write time dates the try, so a
                // different build or an attempt older than fifteen minutes goes ahead.
                if (File.Exists(marker) && File.ReadAllText(marker).Trim() == v && DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < TimeSpan.FromMinutes(15))
                {
                    _s.Log.Log("update at start: " + v + " was tried a moment ago, the app starts as it is");
                    return false;
                }
            }
            catch { }
            // The marker is written before the download, so a crash during the download or the
            // install also counts as the one try.
            try { Directory.CreateDirectory(Path.GetDirectoryName(marker)!); File.WriteAllText(marker, v); } catch { }

            string target = Path.Combine(_s.DataDir, "updates", manifest.File);
            if (!UpdateDownloader.VerifyFile(target, manifest.Size, manifest.Sha256))
                await DownloadOnLoadingScreenAsync(manifest.Url, target, manifest.Size, manifest.Sha256, v, step);
            // These are the same staged fields StageAsync sets, so InstallStagedAsync can verify
            // the file again.
            _stagedFile = target;
            StagedVersion = v;
            _stagedSize = manifest.Size;
            _stagedSha = manifest.Sha256;

            step.Invoke("Installing " + v + "…", 90);
            _s.Log.Log("update at start: installing " + v + " before the window opens" + (showWindowAfter ? "" : " (back in the tray after)"));
            // a resume hint is only useful when the window comes back right away
            await InstallStagedAsync(showWindowAfter ? "home" : null);
            return true;
        }
        catch (Exception ex)
        {
            _s.Log.Log("update at start: skipped (" + ex.Message + "), the app starts as it is");
            return false;
        }
    }

    // The download on the loading screen, bounded to three minutes: its bar goes from 56 to 84 percent,
    // ahead of the install step at 90.
    public static async Task DownloadOnLoadingScreenAsync(string url, string target, long size, string sha256,
        string v, System.Action<string, int> step)
    {
        step.Invoke("Downloading " + v + "…", 56);
        using var dlClient = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        using var cap = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        int shown = -1;
        await new UpdateDownloader(dlClient).DownloadAsync(
            url, target, size, sha256,
            new System.Progress<double>(p =>
            {
                // Progress is reported in whole percent, and repeats are dropped so the loading
                // screen is not redrawn for every chunk.
                int pct = (int)(p * 100);
                if (pct == shown) return;
                shown = pct;
                // This maps 0–1 onto 56–84. At p = 0.5 the bar shows 70, and when finished it
                // shows 84.
                step.Invoke($"Downloading {v}… {pct} %", 56 + (int)(p * 28));
            }), cap.Token);
    }

    public async Task InstallStagedAsync(string? page)
    {
        if (!HasStaged) return;
        // The values are copied first, because a check on another thread can replace the staged
        // fields while this runs.
        string file = _stagedFile, toVersion = StagedVersion;
        // the file sits somewhere reachable without a lock, so it is checked the same as before going in
        if (!UpdateDownloader.VerifyFile(file, _stagedSize, _stagedSha))
        {
            _s.Log.Log("update: " + file + " changed since it was checked; not installed, it is downloaded again");
            // Clearing the version makes HasStaged false, so the next Apply downloads the file
            // again.
            StagedVersion = "";
            try { File.Delete(file); } catch { }   // the next round starts the download fresh
            SetStatus("the downloaded update changed on disk; it is downloaded again");
            return;
        }
        // characters cmd would expand or end the quoted path on are never passed to the command line
        if (file.IndexOfAny(new[] { '"', '%' }) >= 0)
        {
            _s.Log.Log("update: " + file + " cannot be passed to the installer command; not installed");
            SetStatus("install failed: unsupported update path");
            return;
        }
        // where the new build continues after the install
        if (page is not null)
            try { _s.Docs.Write("resume", $"{{\"page\":\"{page}\",\"at\":\"{DateTimeOffset.UtcNow:o}\"}}"); }
            catch { }
        _s.Log.Log("update: installing " + toVersion + " from " + file);
        SetStatus("installing " + toVersion + "…");
        // the installer starts after a ping of about two seconds, once this process has shut down
        string cmd = System.IO.Path.Combine(Environment.SystemDirectory, "cmd.exe");
        string ping = System.IO.Path.Combine(Environment.SystemDirectory, "PING.EXE");
        // ping -n 3 sends three echoes a second apart, which is about two seconds. That gives this
        // process time to exit before the installer runs with its silent switches.
        Process.Start(new ProcessStartInfo(cmd,
            $"/c \"\"{ping}\" 127.0.0.1 -n 3 >nul & \"{file}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL\"")
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Environment.SystemDirectory });
        // Shutdown runs on the UI dispatcher because this method can be reached from timer
        // threads. IsShuttingDown is set first.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        { App.IsShuttingDown = true; System.Windows.Application.Current.Shutdown(); });
    }

    // the resume hint -> the page, when it is not older than ten minutes
    public static string? PageToResume(IDocs docs)
    {
        try
        {
            string? hint = docs.Read("resume");
            if (hint is null) return null;
            // The hint is deleted before it is parsed, so a malformed or stale hint is also gone
            // after one read.
            docs.Delete("resume");   // a hint is one use; a window that was closed again does not bring it back
            // Only 1–20 lowercase letters or hyphens are accepted as a page name.
            var pageM = System.Text.RegularExpressions.Regex.Match(hint, "\"page\"\\s*:\\s*\"([a-z-]{1,20})\"");
            var at = System.Text.RegularExpressions.Regex.Match(hint, "\"at\"\\s*:\\s*\"([^\"]{1,40})\"");
            if (!pageM.Success || !DateTimeOffset.TryParse(at.Groups[1].Value, out var stamp)) return null;
            return DateTimeOffset.UtcNow - stamp < TimeSpan.FromMinutes(10) ? pageM.Groups[1].Value : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A stream that is retrying counts as live.
    /// </summary>
    private bool StreamIsLive() => _s.Stream.Engine.IsBusy || _s.Stream.IsRetrying;
    private void SetStatus(string s)
    {
        Status = s;
        // A failing handler must not break the check or install that reported the status.
        try { StatusChanged?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        try { _s.Stream.Changed -= OnStreamChanged; _s.Talkie.VoiceChanged -= OnStreamChanged; _s.Discord.Changed -= OnStreamChanged; } catch { }
        // The field is cleared before disposing, so a late OnStreamChanged sees null and skips
        // Change.
        var timer = _timer; _timer = null; timer?.Dispose();
        _http.Dispose();
    }
}
