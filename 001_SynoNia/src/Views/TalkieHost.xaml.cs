using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using SynoNia.Core.Storage;
using SynoNia.Core.Streaming;
using SynoNia.Services;
using SynoNia.ViewModels;
using Drawing = System.Drawing;

namespace SynoNia.Views;

/// <summary>The embedded TALKIE page, signed in with the stream account
/// (no second sign-in).</summary>
public partial class TalkieHost : UserControl
{
    /// <summary>
    /// A change before the page is ready posts nothing; "ready" sends the layout then.
    /// </summary>
    public static readonly DependencyProperty SidebarProperty =
        DependencyProperty.Register(nameof(Sidebar), typeof(bool), typeof(TalkieHost),
            new PropertyMetadata(false, (d, _) => ((TalkieHost)d).SendLayout()));

    /// <summary>The maintenance screen for when TALKIE cannot be loaded, embedded as
    /// talkie-maintenance.html; __TALKIE_URL__ is the address it goes back to.</summary>
    private static readonly System.Lazy<string?> MaintenanceHtml = new(() =>
    {
        // A missing resource leaves the value null: ShowMaintenance then does nothing and the
        // browser's own error stays.
        using var stream = typeof(TalkieHost).Assembly.GetManifestResourceStream("talkie-maintenance.html");
        return stream == null ? null
            : new System.IO.StreamReader(stream).ReadToEnd()
                .Replace("__TALKIE_URL__", "https://talkie-host.example/talkie/");
    });

    /// <summary>Asks whether TALKIE answers again while the maintenance screen shows.</summary>
    private static readonly HttpClient MaintenanceHttp =
        new() { Timeout = TimeSpan.FromSeconds(10) };

    private CoreWebView2Controller? _ctl;
    private CoreWebView2? Core => _ctl?.CoreWebView2;
    private HwndSource? _parking;
    private bool _starting, _signedOut, _windowHooked, _minimised;
    private string _lastSent = "";
    private MainViewModel? _vm;
    private bool _hooked;
    private bool _pageReady;
    private ulong _talkieNavigation;
    private bool _showingMaintenance;

    public TalkieHost()
    {
        InitializeComponent();

        // The page shows the same Discord servers as the Discord tab.
        App.Services.DiscordServers.Changed += () =>
            Dispatcher.BeginInvoke(new Action(SendDiscordServers));

        IsVisibleChanged += async (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                await EnsureStartedAsync();
                Attach();
            }
            else Detach();
        };
        Slot.SlotCreated += _ => Attach();          // the soft-reset / return re-creates the slot, same handle:
        Slot.SlotDestroying += Detach;              // unparent first or WebView2 dereferences a destroyed HWND
        Slot.SlotResized += Fit;
        Slot.SlotFocused += FocusView;
        ThemeService.Changed += () => Dispatcher.BeginInvoke(new Action(SendTheme));
        Loaded += (_, _) =>
        {
            // _hooked is shared with EnsureStartedAsync, which may run first; Loaded can also run
            // again, and the view model events are still subscribed only once.
            if (Window.GetWindow(this)?.DataContext is MainViewModel vm && !_hooked)
            {
                _hooked = true;
                _vm = vm;
                vm.TalkieJoinRequested += _ => SendPendingJoin();
                vm.TalkieSwitchedOff += Stop;
            }
            // Reposition the page when the app window moves (WebView2 cannot detect it).
            if (!_windowHooked && Window.GetWindow(this) is { } win)
            {
                // Hooked once per control, separately from the view model, because Loaded can run
                // more than once.
                _windowHooked = true;
                win.LocationChanged += (_, _) =>
                {
                    // The controller may already be closed; the error is dropped.
                    try { _ctl?.NotifyParentWindowPositionChanged(); } catch { }
                };
            }
        };
    }

    public bool Sidebar
    {
        get => (bool)GetValue(SidebarProperty);
        set => SetValue(SidebarProperty, value);
    }

    /// <summary>Put the browser into the host area (detach it when the host leaves view).</summary>
    private void Attach()
    {
        // Nothing is attached while signed out: the sign-in panel takes the host area and the
        // browser stays parked.
        if (_ctl is null || !IsVisible || _signedOut || Slot.Slot == IntPtr.Zero) return;
        _ctl.ParentWindow = Slot.Slot;
        Fit();
        // A minimised window keeps the browser hidden even when attached.
        _ctl.IsVisible = !_minimised;
    }

    /// <summary>The app window is minimised: a windowed WebView2 is a real Windows
    /// control above the WPF windows of the process, so it is hidden.</summary>
    public void SetMinimised(bool minimised)
    {
        _minimised = minimised;
        if (_ctl is not null && IsVisible && !_signedOut && Slot.Slot != IntPtr.Zero)
            _ctl.IsVisible = !minimised;
    }

    /// <summary>Move the browser into the parking window; it keeps its state.</summary>
    private void Detach()
    {
        if (_ctl is null || _parking is null) return;
        _ctl.IsVisible = false;
        _ctl.ParentWindow = _parking.Handle;   // a real window owns it while detached
    }

    /// <summary>Match the browser to the host area's client rect (physical pixels).</summary>
    [System.Runtime.InteropServices.DllImport("user32")]
    private static extern bool GetClientRect(IntPtr hwnd, out WinRect rect);
    private struct WinRect { public int Left, Top, Right, Bottom; }

    private void Fit()
    {
        if (_ctl is null || Slot.Slot == IntPtr.Zero) return;
        if (!GetClientRect(Slot.Slot, out WinRect r)) return;
        // At least 1×1: a collapsed slot with a 0×0 client rect still gets a 1×1 bounds.
        _ctl.Bounds = new Drawing.Rectangle(0, 0, Math.Max(1, r.Right - r.Left), Math.Max(1, r.Bottom - r.Top));
    }

    private void FocusView()
    {
        try { if (_ctl is { IsVisible: true }) _ctl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); } catch { }
    }

    /// <summary>The in-app Discord servers for the connect sidebar: the same list
    /// the Discord tab reads.</summary>
    private void SendDiscordServers()
    {
        if (!_pageReady || Core is not { } c || !SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(c.Source)) return;
        try
        {
            c.PostWebMessageAsJson(SynoNia.Core.Talkie.TalkieMessages.DiscordServers(App.Services.DiscordServers.Servers));
        }
        catch { }
    }

    private void SendTheme()
    {
        if (!_pageReady || Core is not { } c || !SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(c.Source)) return;
        var t = ThemeService.Current;
        var msg = JsonSerializer.Serialize(new
        {
            type = "theme",
            accent = t.Accent.ToLowerInvariant(),
            accentHover = t.AccentHover.ToLowerInvariant(),
            accent2 = t.Accent2.ToLowerInvariant(),
        });
        try { c.PostWebMessageAsJson(msg); } catch { }
    }

    private void SendLayout()
    {
        if (!_pageReady || Core is not { } c || !SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(c.Source)) return;
        try { c.PostWebMessageAsJson(SynoNia.Core.Talkie.TalkieMessages.Layout(Sidebar)); } catch { }
    }
    private void SendPendingJoin()
    {
        if (_pageReady && _vm?.PendingTalkieJoin is { } code
            && Core is { } c && SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(c.Source))
        {
            // Cleared before posting, so a code is handed over once; while the page is not ready
            // it stays pending until "ready" calls this again.
            _vm.PendingTalkieJoin = null;
            c.PostWebMessageAsJson(SynoNia.Core.Talkie.TalkieMessages.Join(code));
            App.Services.Log.Log("talkie: invite code handed to the page");
        }
    }

    /// <summary>Start the page on launch even while the tab stays closed
    /// (switched off in Settings: it stays closed).</summary>
    public void StartInBackground()
    {
        // Switched off: nothing connects.
        if (_ctl != null || _starting || App.Services.Settings.HideTalkie) return;
        App.Services.Log.Log("talkie: starting in the background");
        // Not awaited: errors end up in the placeholder text and the log.
        _ = EnsureStartedAsync();
    }

    private async Task EnsureStartedAsync()
    {
        // _starting guards against a second start across the awaits; a second caller returns at
        // once without waiting for the first.
        if (_ctl != null || _starting) return;
        // Snapshots: no browser is started next to a snapshot.
        if (App.IsSnapshot)
        {
            PlaceholderText.Text = "The Talkie page opens here (not rendered in a snapshot).";
            return;
        }
        // The page may be started before Loaded has run.
        if (!_hooked && Window.GetWindow(this)?.DataContext is MainViewModel vm)
        {
            _hooked = true;
            _vm = vm;
            vm.TalkieJoinRequested += _ => SendPendingJoin();
            vm.TalkieSwitchedOff += Stop;
        }
        _starting = true;
        try
        {
            var options = new CoreWebView2EnvironmentOptions
            {
                // Chat sounds should be heard without an extra click.
                AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
            };
            var env = await CoreWebView2Environment.CreateAsync(
                null, new DataLayout(App.DataDir).TalkieBrowser, options);

            // One parking window for the life of the control, reused by every restart; the
            // controller is created under it and only moved into the slot by Attach.
            _parking ??= new HwndSource(new HwndSourceParameters("MelvitraTalkieParking")
            {
                WindowStyle = unchecked((int)0x80000000), Width = 1, Height = 1,
            });

            var ctl = await env.CreateCoreWebView2ControllerAsync(_parking.Handle);
            ctl.DefaultBackgroundColor = Drawing.Color.FromArgb(0xFF, 0x0F, 0x13, 0x18);
            // Hidden until Attach puts it into a visible slot.
            ctl.IsVisible = false;

            var core = ctl.CoreWebView2;
            var settings = core.Settings;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.AreHostObjectsAllowed = false;

            core.NavigationStarting += (_, e) =>
            {
                if (SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(e.Uri))
                {
                    // A new TALKIE navigation starts as unverified; the page reports "ready" again.
                    _pageReady = false;
                    App.Services.Talkie.PageIsLive = false;
                    App.Services.Talkie.SetVoice(null);
                    // NavigationCompleted compares against this id, so only the latest TALKIE load
                    // can switch to the maintenance screen.
                    _talkieNavigation = e.NavigationId;
                    // Leaving the maintenance screen: from here on, data: and about:blank
                    // navigations are cancelled again.
                    _showingMaintenance = false;
                    return;
                }
                // The maintenance screen: its own data: page, nothing else.
                if (_showingMaintenance
                    && (e.Uri.StartsWith("data:text/html", StringComparison.Ordinal)
                        || e.Uri == "about:blank")) return;
                // Everything else is cancelled; only a navigation the user started goes to the
                // system browser, so script redirects open nothing.
                e.Cancel = true;                         // TALKIE stays inside its own wall
                if (e.IsUserInitiated) OpenOutside(e.Uri);
            };
            // A failed load of the TALKIE address shows the maintenance screen instead
            // of a bare browser error; a cancelled navigation or an HTTP 503 does not.
            core.NavigationCompleted += (_, e) =>
            {
                // Only the newest TALKIE navigation counts: failures of the maintenance page
                // itself or of an older, superseded navigation have a different id and are
                // ignored.
                if (e.IsSuccess || e.NavigationId != _talkieNavigation) return;
                int status = 0;
                try { status = e.HttpStatusCode; } catch { }
                // A status that cannot be read stays 0, so it counts as gone. Example: a name
                // lookup failure with status 0 shows the maintenance screen; a cancelled
                // navigation or a 503 keeps what the browser shows.
                bool gone = e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
                    && status != 503;
                App.Services.Log.Log($"talkie: the page could not be loaded ({e.WebErrorStatus}, HTTP {status})"
                    + (gone ? ": the maintenance screen shows" : ""));
                if (gone) ShowMaintenance(core);
            };
            core.NewWindowRequested += (_, e) => { e.Handled = true; OpenOutside(e.Uri); };

            // Microphone and camera only, refused off the Talkie origins; nothing is saved in the profile.
            core.PermissionRequested += (_, e) =>
            {
                // Only the microphone or the camera, and only where MayUseMicrophone agrees; every
                // other permission is denied.
                bool allowed = e.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera
                           && SynoNia.Core.Talkie.TalkieOrigin.MayUseMicrophone(e.Uri, core.Source);
                e.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                // Not saved, so every later request comes through this handler again.
                e.SavesInProfile = false;
                if (e.PermissionKind == CoreWebView2PermissionKind.Microphone)
                    App.Services.Log.Log("talkie: microphone " + (allowed ? "allowed" : "refused"));
            };
            // A microphone permission saved earlier goes back to the default.
            try { await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone,
                       "https://talkie-host.example", CoreWebView2PermissionState.Default); } catch { }

            // Only a chat file may be downloaded.
            core.DownloadStarting += (_, e) =>
            {
                e.Cancel = !SynoNia.Core.Talkie.TalkieOrigin.IsChatFile(e.DownloadOperation.Uri, core.Source);
                App.Services.Log.Log(e.Cancel ? "talkie: a download that is not a chat file was refused"
                                              : "talkie: chat file saved as " + Path.GetFileName(e.ResultFilePath));
            };
            core.LaunchingExternalUriScheme += (_, e) =>
            {
                // The browser never launches an external scheme itself; the app follows the link
                // on the UI thread after this handler returns.
                e.Cancel = true;
                var uri = e.Uri;
                Dispatcher.BeginInvoke(new Action(() => App.FollowFromPage(uri)));
            };
            core.WebMessageReceived += OnMessage;

            // Voice commands of the app (e.g. push-to-talk) reach the page as a message.
            App.Services.Talkie.CommandRequested += command => Dispatcher.BeginInvoke(new Action(() =>
            {
                // This handler stays subscribed after the controller is closed or replaced; the
                // _ctl == ctl check makes the old ones do nothing.
                if (_ctl == ctl && _pageReady && SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(core.Source))
                    core.PostWebMessageAsJson(SynoNia.Core.Talkie.TalkieMessages.VoiceCommand(command));
            }));

            core.ProcessFailed += (_, e) =>
            {
                var kind = e.ProcessFailedKind;
                Dispatcher.BeginInvoke(new Func<Task>(async () =>
                {
                    // The same rule: _ctl was cleared or set to a newer controller, so this
                    // failure belongs to a browser that is gone.
                    if (_ctl != ctl) return;          // the browser was already replaced
                    App.Services.Log.Log($"talkie: browser process failed: {kind}");
                    // A failed render process reloads the page; other failure kinds are only
                    // logged.
                    if (kind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                    {
                        // The whole browser is gone: close it and show the placeholder.
                        _ctl = null;
                        _pageReady = false;
                        App.Services.Talkie.PageIsLive = false;
                        App.Services.Talkie.SetVoice(null);
                        try { ctl.Close(); } catch { }
                        Slot.Visibility = Visibility.Collapsed;
                        Placeholder.Visibility = Visibility.Visible;
                        // One chance only: start it again so the tab works soon after; if that fails too,
                        // the user turns TALKIE off and on again (no endless retry).
                        await Task.Delay(3000);
                        // No restart when a start already ran during the delay or TALKIE was
                        // switched off in the meantime.
                        if (_ctl is null && !App.Services.Settings.HideTalkie)
                        {
                            App.Services.Log.Log("talkie: starting again after the browser ended");
                            await EnsureStartedAsync();
                        }
                    }
                    else if (kind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                        try { core.Reload(); } catch { }
                }));
            };

            // Account change: the session goes to the page again when it changed.
            App.Services.Stream.Changed += () => _ = Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                // onlyIfChanged: an account change that leaves the session message unchanged posts
                // nothing.
                if (_ctl == ctl) await SendSessionAsync(onlyIfChanged: true);
            }));

            // Checked after the awaits: the setting can change while the browser starts; _ctl
            // stays null, so a later start is possible.
            if (App.Services.Settings.HideTalkie)
            {
                ctl.Close();
                App.Services.Log.Log("talkie: switched off while starting, closed again");
                return;
            }
            _ctl = ctl;
            Placeholder.Visibility = Visibility.Collapsed;
            // Signed out: the slot stays collapsed behind the sign-in panel.
            Slot.Visibility = _signedOut ? Visibility.Collapsed : Visibility.Visible;

            core.Navigate("https://talkie-host.example/talkie/");
            App.Services.Log.Log("talkie: page opened");
            Attach();
        }
        catch (Exception e)
        {
            // _ctl stays null and _starting is reset in finally, so the next time the tab becomes
            // visible the start is tried again.
            PlaceholderText.Text = $"Talkie needs Microsoft's Edge WebView2 runtime, which is part of Windows 11. It could not be started: {e.Message}";
            App.Services.Log.Log($"talkie: webview failed: {e.Message}");
        }
        finally { _starting = false; }
    }

    /// <summary>Switch it off: close the page and show the placeholder.</summary>
    public void Stop()
    {
        if (_ctl is null) return;
        var ctl = _ctl;
        // _ctl is cleared before Close so the handlers that compare against it stop at once.
        _ctl = null;
        _pageReady = false;
        App.Services.Talkie.PageIsLive = false;
        App.Services.Talkie.SetVoice(null);
        try { ctl.Close(); }
        catch { }
        Slot.Visibility = Visibility.Collapsed;
        Placeholder.Visibility = Visibility.Visible;
        App.Services.Log.Log("talkie: page closed (switched off in Settings)");
    }

    /// <summary>Sign-out asked for from inside TALKIE: confirmed first, then the
    /// account is signed out. "switch" asks as a switch of account.</summary>
    private async Task SignOutFromPageAsync(bool switching)
    {
        var current = App.Services.Stream.Profile.Username;
        bool confirmed = switching
            ? await AppDialog.AskAsync(
                "Switch account?",
                $"You sign out of {current} (TALKIE and the Stream tab, a voice room is left). " +
                "Then sign in with the other account.",
                "Switch account", "Stay")
            : await AppDialog.AskAsync(
                "Sign out?",
                $"You sign out of {current}: TALKIE (a voice room is left) and the Stream tab. " +
                "Sign in again at any time, also with another account.",
                "Sign out", "Stay signed in");
        if (!confirmed) return;
        await App.Services.Stream.SignOutAsync();
        App.Services.Log.Log("talkie: signed out from the page" + (switching ? " (switch account)" : ""));
    }

    /// <summary>Puts the app's own maintenance screen where the page could not
    /// be loaded: a data: page, never a WebView2 error.</summary>
    private void ShowMaintenance(CoreWebView2 core)
    {
        if (MaintenanceHtml.Value is not { } html) return;
        // The flag is set before NavigateToString because the NavigationStarting handler cancels
        // any data: page while it is false; if the call throws, the flag goes back so the page's
        // data: loads stay refused.
        _showingMaintenance = true;
        try { core.NavigateToString(html); } catch { _showingMaintenance = false; }
    }

    private async Task MaintenanceCheckAsync()
    {
        bool ok = false;
        try
        {
            using var response = await MaintenanceHttp.GetAsync("https://talkie-host.example/api/talkie/health");
            ok = response.IsSuccessStatusCode;
        }
        catch { }
        // The maintenance screen is gone already: nothing to do.
        if (Core is not { } core || !_showingMaintenance) return;
        // The screen gets the answer; when TALKIE answers, the page is loaded again.
        try { core.PostWebMessageAsJson(ok
            ? "{\"type\":\"maintenance-result\",\"ok\":true}"
            : "{\"type\":\"maintenance-result\",\"ok\":false}"); } catch { }
        if (!ok) return;
        App.Services.Log.Log("talkie: TALKIE answers again: back from the maintenance screen");
        await Task.Delay(2500);
        // Checked again after the delay; the Navigate below clears _showingMaintenance through
        // NavigationStarting.
        if (Core is { } c && _showingMaintenance)
            try { c.Navigate("https://talkie-host.example/talkie/"); } catch { }
    }

    private static void OpenOutside(string uri)
    {
        // Only an absolute https address opens; anything else is dropped without notice.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps)
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
    }

    /// <summary>The page's "Go Live" button: the same consent question and the
    /// same quick start as the app's own button. A refusal or an error goes back
    /// so that the page is not left waiting.</summary>
    private void GoLiveAfterAsking(string? capture)
    {
        void Tell(string reason)
        {
            // Posts only while a TALKIE page is loaded; otherwise the reason is dropped.
            if (Core is { } c && SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(c.Source))
                c.PostWebMessageAsJson(SynoNia.Core.Talkie.TalkieMessages.GoLiveError(reason));
        }

        if (_vm is null) return;
        var question = _vm.GoLiveQuestion(capture) + "\n\nEverybody in it can watch.";
        var win = Window.GetWindow(this);
        // Owned by the app window when there is one; the default answer is Yes.
        var result = win is null
            ? MessageBox.Show(question, "Go live", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes)
            : MessageBox.Show(win, question, "Go live", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (result != MessageBoxResult.Yes)
        {
            Tell("Not started.");
            return;
        }
        // Not awaited; Tell reports a refusal or error back to the page.
        _vm.QuickGoLiveAsync(capture, Tell);
    }

    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The maintenance screen asks whether TALKIE answers again.
            if (_showingMaintenance && !SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(e.Source))
            {
                if (e.WebMessageAsJson.Contains("\"maintenance-check\"", StringComparison.Ordinal))
                    await MaintenanceCheckAsync();
                return;
            }
            if (!SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(e.Source)) return;
            if (SynoNia.Core.Talkie.TalkieMessages.FromPage(e.WebMessageAsJson) is not { } m) return;
            switch (m.Type)
            {
                case "need-session":
                    await SendSessionAsync(onlyIfChanged: false, fresh: m.Fresh); break;
                case "ready":
                    App.Services.Log.Log("talkie: page signed in");
                    // Set first: SendTheme, SendLayout, SendPendingJoin and SendDiscordServers all
                    // return early while _pageReady is false.
                    _pageReady = true;
                    App.Services.Talkie.PageIsLive = true;
                    StartupClock.Mark("TALKIE ready");
                    SendTheme();
                    // The browser process id goes to the studio.
                    try { if (Core is { } core) App.Services.Studio.TalkiePid = (int)core.BrowserProcessId; } catch { }
                    // An empty name means no game; "\0" differs from it, so the next tick sends
                    // the state once, even when no game is running.
                    _lastGame = "\0";           // the running game is sent again
                    WatchTheGame();
                    SendLayout();
                    SendPendingJoin();
                    SendDiscordServers();   // the connect sidebar
                    break;
                // Connect sidebar: Discord owns the click, TALKIE shows the app.
                case "open-discord":
                {
                    // A server entry: Discord on that exact server.
                    if (m.GuildId.Length > 0)
                    {
                        _vm?.ShowDiscordServer(m.GuildId);
                        break;
                    }
                    // Otherwise back to the Discord tab.
                    _vm?.ShowDiscord();
                    break;
                }
                case "show-talkie":
                {
                    _vm?.ShowTalkie();
                    break;
                }
                case "sign-out":
                    await SignOutFromPageAsync(m.Mode == "switch"); break;
                case "status":
                    // Any mode but "busy" clears the busy state.
                    App.Services.Talkie.Busy = m.Mode == "busy"; break;
                case "voice":                            // who voice mode is talking to (null = idle)
                    App.Services.Talkie.SetVoice(m); break;
                case "unread":                           // red dot on the DM buttons
                    App.Services.Talkie.SetUnread(m.Unread); break;

                // TALKIE decides what to notify about; a click opens the channel
                // or the peer the notice is about.
                case "notify":
                    // A notice without a title is ignored.
                    if (m.Title.Length > 0)
                    {
                        var peer = m.Peer;
                        var server = m.ServerId;
                        var room = m.ChannelId;
                        var kind = SynoNia.Core.Talkie.TalkieMessages.NoticeKindOf(m);
                        // A channel only for a channel message with a server id above 0;
                        // everything else opens the peer.
                        Action go = kind == SynoNia.Core.Notifications.NoticeKind.ChannelMessage && server > 0
                            ? () => OpenChannel(server, room)
                            : () => OpenHome(peer);
                        App.Services.Attention.Raise(
                            new SynoNia.Core.Notifications.Notice(
                                SynoNia.Core.Notifications.NoticeSource.Talkie,
                                kind, m.Title, m.Body),
                            go, m.Quiet);
                    }
                    break;

                // An incoming call: "X is calling".
                case "call-ring":
                    if (m.Title.Length > 0)
                    {
                        var peer = m.Peer;
                        // No game running: bring TALKIE up and show the window.
                        string game = "";
                        // A failing lookup counts as no game, so the window is brought up.
                        try { game = App.Services.Stream.RunningGameName() ?? ""; } catch { }
                        if (game.Length == 0)
                        {
                            _vm?.ShowTalkie();
                            ((App)System.Windows.Application.Current).ShowMainWindow();
                        }
                        App.Services.Attention.Raise(
                            new SynoNia.Core.Notifications.Notice(
                                SynoNia.Core.Notifications.NoticeSource.Talkie,
                                SynoNia.Core.Talkie.TalkieMessages.NoticeKindOf(m),
                                $"{m.Title} is calling", m.Body),
                            () => OpenHome(peer), m.Quiet);
                    }
                    break;

                // The page's go-live question asks for the current options.
                case "go-live-options":
                    if (_vm is not null && Core is { } c
                        && SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(c.Source))
                        c.PostWebMessageAsJson(_vm.GoLiveOptions());
                    break;
                // Its own checkboxes are saved.
                case "go-live-settings":
                    if (m.GoLive is { } goLiveSettings) _vm?.SaveGoLiveSettings(goLiveSettings);
                    break;
                // "start" asks the consent question, "stop" ends the stream,
                // anything else opens the go-live dialog.
                case "go-live":
                    if (m.Mode == "start")
                    {
                        var capture = m.Capture;
                        // Posted to the dispatcher, so the modal question runs after this message
                        // handler has returned.
                        Dispatcher.BeginInvoke(new Action(() => GoLiveAfterAsking(capture)));
                    }
                    else if (m.Mode == "stop") _vm?.StopStreamAsync();
                    else _vm?.OpenGoLive(null, m.Capture);   // ask
                    break;

                // Chat code blocks: the page has no clipboard API of its own.
                case "copy":
                    // A clipboard held by another process makes SetText throw; the copy is then
                    // dropped.
                    if (m.CopyText is { } copied)
                        try { System.Windows.Clipboard.SetText(copied); } catch { }
                    break;
            }
        }
        catch (Exception ex) { App.Services.Log.Log($"talkie: message failed: {ex.Message}"); }
    }

    // A notice click: TALKIE comes up and the page opens the channel or the peer.
    private void OpenChannel(int server, int room)
    {
        _vm?.ShowTalkie();
        if (_pageReady && Core is { } c && SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(c.Source))
            try { c.PostWebMessageAsJson(SynoNia.Core.Talkie.TalkieMessages.OpenChannel(server, room)); } catch { }
    }

    private void OpenHome(int peer)
    {
        _vm?.ShowTalkie();
        if (_pageReady && Core is { } c && SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(c.Source))
            try { c.PostWebMessageAsJson(SynoNia.Core.Talkie.TalkieMessages.OpenHome(peer)); } catch { }
    }

    // The running game, checked every few seconds; the message goes out only
    // when it changes.
    private string _lastGame = "\0";
    private DispatcherTimer? _gameTimer;

    private void WatchTheGame()
    {
        // One timer per control; it keeps running across reloads, and each tick checks readiness
        // itself.
        if (_gameTimer is not null) return;
        _gameTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _gameTimer.Tick += (_, _) =>
        {
            if (!_pageReady || Core is not { } c || !SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(c.Source)) return;
            string name = "";
            try { name = App.Services.Stream.RunningGameName() ?? ""; } catch { }
            // Unchanged: nothing is posted, so the page hears only changes, at most every 5 s.
            if (name == _lastGame) return;
            _lastGame = name;
            try { c.PostWebMessageAsJson(SynoNia.Core.Talkie.TalkieMessages.Status(name)); } catch { }
        };
        _gameTimer.Start();
    }

    // ---- sign-in inside the host area (no second login) ----

    /// <summary>For snapshots: show the sign-in panel as a signed-out user sees it.</summary>
    public void ShowSignInForSnapshot()
    {
        Placeholder.Visibility = Visibility.Collapsed;
        ShowSignIn(signedOut: true);
    }

    private void ShowSignIn(bool signedOut)
    {
        _signedOut = signedOut;
        SignInPanel.Visibility = signedOut ? Visibility.Visible : Visibility.Collapsed;
        Slot.Visibility = signedOut || _ctl is null ? Visibility.Collapsed : Visibility.Visible;
        // Signed out: the browser is hidden in place; otherwise Attach puts it back into the slot.
        if (signedOut) { if (_ctl is not null) _ctl.IsVisible = false; }
        else { Attach(); }
        if (!signedOut) { SignInPass.Password = ""; SignInError.Visibility = Visibility.Collapsed; }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var login = SignInLogin.Text.Trim();
        var password = SignInPass.Password;
        if (login.Length == 0 || password.Length == 0) { ShowSignInError("Fill in both fields."); return; }
        SignInButton.IsEnabled = false;
        try
        {
            await App.Services.Stream.SignInAsync(login, password);
            // Cleared only on success; after a failure the password stays for another try.
            SignInPass.Password = "";
        }
        catch (Exception ex) { ShowSignInError(ex.Message); }
        finally { SignInButton.IsEnabled = true; }
    }

    private void ShowSignInError(string text)
    {
        // Only the first letter is raised: "invalid password" shows as "Invalid password"; an
        // empty text stays empty.
        SignInError.Text = text.Length > 0 ? char.ToUpperInvariant(text[0]) + text[1..] : text;
        SignInError.Visibility = Visibility.Visible;
    }

    /// <summary>Enter signs in.</summary>
    private void SignInPass_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter goes through the same checks as the button.
        if (e.Key == System.Windows.Input.Key.Enter) SignIn_Click(sender, e);
    }

    private void CreateAccount_Click(object sender, RoutedEventArgs e) => StrmSite.Open("#register");
    private void Forgot_Click(object sender, RoutedEventArgs e) => StrmSite.Open("#forgot");

    // ---- renderer API ----

    /// <param name="fresh">The page asks for a freshly fetched session.</param>
    private async Task SendSessionAsync(bool onlyIfChanged, bool fresh = false)
    {
        if (Core is not { } core || !SynoNia.Core.Talkie.TalkieOrigin.IsTalkiePage(core.Source)) return;
        string message;
        try
        {
            var s = await App.Services.Talkie.GetSessionAsync(fresh);
            message = s is null ? SynoNia.Core.Talkie.TalkieMessages.SignedOut() : SynoNia.Core.Talkie.TalkieMessages.Session(s);
            // Every session answer sets the sign-in panel: shown for no session, hidden otherwise.
            ShowSignIn(s is null);          // the in-app sign-in shows for a signed-out user
            if (s is null)
            {
                _pageReady = false;         // signed out: the page is not live until sign-in
                App.Services.Talkie.PageIsLive = false;
                App.Services.Talkie.SetUnread(false);
                App.Services.Talkie.SetVoice(null);
            }
        }
        catch (StrmApiException e)
        {
            // The second argument is true when there is no status or it is 500 or above: a 502
            // gives true, a 401 false.
            message = SynoNia.Core.Talkie.TalkieMessages.Error(e.Message, e.Status is null or >= 500);
        }
        // Only account changes pass onlyIfChanged; a request from the page is always answered, and
        // every sent message becomes the new comparison.
        if (onlyIfChanged && message == _lastSent) return;
        _lastSent = message;
        core.PostWebMessageAsJson(message);
    }
}
