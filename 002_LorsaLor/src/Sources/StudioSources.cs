using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LorsaLor.Gpu;
using SynoNia.Core.Studio;
using Vortice.Direct3D11;

namespace LorsaLor.Sources;

/// <summary>A web page, captured into a texture — the alert and chat boxes, and any other built-in.</summary>
public sealed class BrowserSource : IStudioSource, IReportsStatus, IShowAware
{
    private readonly GpuDevice _gpu;
    private readonly StudioSource _s;
    private readonly string _profile;
    private Web.WebHost? _host;
    private volatile Capture.WgcCapture? _capture;
    private volatile bool _disposed;
    private static int _alive;

    /// <summary>The Chromium browser the tool's pages share, as last reported by a page; 0 when none.</summary>
    public static int BrowserProcessId { get; private set; }

    /// <summary>Ends the shared browser when no page of the tool still uses it.</summary>
    public static void EndSharedBrowser()
    {
        // Counted down in Dispose, so any page still open keeps the browser.
        if (Volatile.Read(ref _alive) > 0) return;   // another source's page opened again meanwhile
        int pid = BrowserProcessId;
        // Cleared before the end is tried, so two calls do not both go after the same id.
        BrowserProcessId = 0;
        // A page that began while this was deciding keeps the browser.
        Web.WebHost.EndBrowser(pid, () => Volatile.Read(ref _alive) > 0);
    }

    public string BuiltIn => _s.Get("builtIn", ""); // "alerts" | "chat" | "background" | ""
    public ID3D11ShaderResourceView? View => _capture?.View;
    public int Width => _capture?.Width ?? 0;
    public int Height => _capture?.Height ?? 0;
    public long Frames => _capture?.Frames ?? 0;
    /// <summary>Announced once the page has loaded and its capture has started — so the
    /// overlay is started then, instead of after a fixed wait.</summary>
    public event Action? Loaded;

    public SourceStatus Status { get; private set; } = SourceStatus.Waiting("loading the page");

    public BrowserSource(GpuDevice gpu, StudioSource s, string profile)
    {
        _gpu = gpu; _s = s; _profile = profile;
        // Counted at once, before the page is made, so a page that is still starting already holds
        // the browser open.
        Interlocked.Increment(ref _alive);
        _ = Task.Run(StartAsync);
    }

    /// <summary>Makes the page, opens the address and starts capturing it; any failure
    /// is reported in Status.</summary>
    private async Task StartAsync()
    {
        try
        {
            // The page's size, within limits.
            int width = Math.Clamp(_s.GetInt("width", 1920), 64, 3840);
            int height = Math.Clamp(_s.GetInt("height", 1080), 64, 2160);
            string address = BuiltIn switch
            {
                "alerts" => "https://" + Web.WebHost.OverlayHost + "/alerts.html",
                "chat" => "https://" + Web.WebHost.OverlayHost + "/chat.html",
                "background" => "https://" + Web.WebHost.OverlayHost + "/" + StudioBackgrounds.Address(_s),
                _ => _s.Get("file", "") is { Length: > 0 } f ? f : _s.Get("url", "").Trim(),
            };
            if (address.Length == 0) { Status = SourceStatus.Waiting("no address chosen"); return; }
            // Only a chosen file is checked here; an address typed in is checked by NavigateAsync.
            if (BuiltIn.Length == 0 && _s.Get("file", "").Length > 0 && !File.Exists(address))
            { Status = SourceStatus.Waiting("file not found: " + Path.GetFileName(address)); return; }

            var h = _host = new Web.WebHost(width, height, _profile);
            if (!h.WaitReady(TimeSpan.FromSeconds(30)))
            { Status = SourceStatus.Failed(h.Problem ?? "the web page did not start (is Microsoft's WebView2 missing?)"); return; }

            // Checked again after each wait, because Dispose may have run on another thread while
            // this one waited.
            if (_disposed) return;                    // the source was removed meanwhile
            // The shared id is the last one any page reported, so every page overwrites it.
            BrowserProcessId = h.BrowserProcessId;
            bool loaded;
            try { loaded = await h.NavigateAsync(address, _s.Get("css", "")); }
            catch (Exception e) { Status = SourceStatus.Failed("this page could not be opened: " + e.Message); return; }
            if (_disposed) return;

            _capture = new Capture.WgcCapture(_gpu, h.Item!, useBorder: false);
            Status = loaded ? SourceStatus.Running : SourceStatus.Failed("the page did not load (no internet, or the address is wrong?)");
            // Cleared, so the first SendPause always reaches the page, whatever was sent before
            // the capture existed.
            lock (_pauseGate) _sentPaused = null;   // a page begins from no knowledge of show or cover
            SendPause();
            try { Loaded?.Invoke(); } catch { }
        }
        catch (Exception e)
        {
            Status = SourceStatus.Failed("the web page stopped: " + e.Message);
        }
    }

    public void Tick(long frame) => _capture?.Tick(frame);
    // Shown, hidden and covered are passed on to a background page as pause and resume,
    // so it does no animation or audio for a cut nobody is watching.
    public void Shown() { lock (_pauseGate) _shown = true; SendPause(); }
    public void Hidden() { lock (_pauseGate) _shown = false; SendPause(); }
    public void SetCovered(bool covered)
    {
        lock (_pauseGate) { if (_covered == covered) return; _covered = covered; }
        SendPause();
    }

    // A background pauses when it is not the one being seen or when it is covered,
    // and each change is sent to the page once.
    private readonly object _pauseGate = new();
    private bool _shown, _covered;
    private bool? _sentPaused;
    private void SendPause()
    {
        if (BuiltIn != "background") return;
        string? json = null;
        lock (_pauseGate)
        {
            bool paused = !_shown || _covered;
            // Nothing is sent before the page and capture exist; StartAsync sends the state once
            // they do.
            if (_host == null || _capture == null || _sentPaused == paused) return;
            _sentPaused = paused;
            json = paused ? "{\"type\":\"pause\"}" : "{\"type\":\"resume\"}";
        }
        // Sent outside the lock, so a slow post never holds up Shown, Hidden or SetCovered.
        _host?.Post(json);
    }

    public void Post(string json) => _host?.Post(json);
    public void Reload() => _host?.Reload();

    public void Dispose()
    {
        // Dispose runs once; a second call would count the page down twice and could end the
        // browser while another page still uses it.
        if (_disposed) return;
        _disposed = true;
        // Counted, so the shared browser is ended only when no page uses it.
        Interlocked.Decrement(ref _alive);
        // Capture and page are ended on their own threads; neither is waited on
        // past its own limit.
        _capture?.Dispose();
        _capture = null;
        _host?.Dispose();
        _host = null;
    }
}

public sealed record SourceStatus(string State, string Reason)
{
    public static readonly SourceStatus Running = new("running", "");
    public static SourceStatus Waiting(string why) => new("waiting", why);
    public static SourceStatus Failed(string why) => new("failed", why);
}
