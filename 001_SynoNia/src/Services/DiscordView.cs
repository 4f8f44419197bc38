/*
 * Hosts Discord's web app in a WebView2 controller that is parented either to a host window handle
 * or to an invisible one-pixel parking window, and moved between the two as the host attaches and
 * detaches. StartAsync builds the controller, keeps navigation and permissions to Discord's own
 * pages, and rebuilds the controller if the browser process exits. On each page load a DevTools
 * style sheet is filled with hide rules, then the chosen skin. Those rules come from a cached or
 * built-in list, replaced at most once per run by a downloaded one. Page notifications and rises
 * in the title's unread count become the app's own alerts, and hotkeys reach the page as DevTools
 * key events sent strictly one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using static SynoNia.Core.Discord.DiscordLinks;

namespace SynoNia.Services
{
    /// <summary>
    /// Discord's web app in an embedded browser view, kept alive in a hidden window while it is not shown.
    /// </summary>
    public sealed class DiscordView
    {
        readonly AppServices _s;
        System.Windows.Interop.HwndSource? _parking;          // a window that is never shown: Discord's view must live somewhere while hidden
        Microsoft.Web.WebView2.Core.CoreWebView2Controller? _ctl;
        Task? _starting;
        /// <summary>
        /// The host window handle given to Attach, or zero while detached; StartAsync creates the
        /// controller directly in it when it is already set.
        /// </summary>
        nint _slot;
        /// <summary>
        /// The hide rules in use: the cached or built-in list from the constructor until a
        /// downloaded list with different rules replaces it.
        /// </summary>
        IReadOnlyList<string> _hide;
        /// <summary>
        /// Set before the download begins, so each instance tries the download at most once, even
        /// when that attempt fails.
        /// </summary>
        bool _hideFetched;
        string? _sheetId;                                     // the active author style sheet, updated in place with the server's hides and the chosen skin
        DateTime _countFrom;                                  // the unread message count counts no rise until shortly after a page loads: the list is still filling then
        /// <summary>
        /// Time of the last notification the page raised, including ones later filtered out, which
        /// OnTitle uses to tell whether a count rise already had a toast.
        /// </summary>
        DateTime? _lastNotification;
        bool _minimised;
        /// <summary>
        /// True only while a held push-to-mute key has muted a microphone that was open, so the
        /// release unmutes only what the press muted.
        /// </summary>
        bool _heldMute;
        /// <summary>
        /// Bumped on every HoldMute call, so a press whose microphone check is still running can
        /// see that a later call came in meanwhile.
        /// </summary>
        int _muteSeq;
        Core.Discord.DiscordUnreadCounter _unread = new();

        public DiscordView(AppServices s)
        {
            _s = s;
            _hide = LoadHideList();
            // The handler runs on the UI dispatcher; a request made while the view is not running,
            // or for an address outside Discord, is dropped.
            s.Discord.OpenRequested += url => Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                var core = _ctl?.CoreWebView2;
                if (core is not null && StaysInside(url)) core.Navigate(url);
            });
        }

        public bool Running => _ctl is not null;
        /// <summary>What is wrong when Discord will not start.</summary>
        public string? Failure { get; private set; }

        string CachePath => new Core.Storage.DataLayout(_s.DataDir, null).DiscordHideList;

        /// <summary>
        /// The start task is cached, so concurrent callers share one start; it is cleared again on
        /// failure, on Close and on a start that was switched off, so a later call tries again.
        /// </summary>
        public Task StartAsync() => _starting ??= StartCoreAsync();

        async Task StartCoreAsync()
        {
            try
            {
                _parking ??= new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters("MelvitraDiscordParking")
                    { WindowStyle = unchecked((int)0x80000000), Width = 1, Height = 1 });   // a hidden popup of one pixel
                var env = await DiscordEnvironment.GetAsync();
                // The controller starts inside the host window if one is attached already,
                // otherwise inside the parking window.
                var ctl = await env.CreateCoreWebView2ControllerAsync(_slot != IntPtr.Zero ? _slot : _parking.Handle);
                ctl.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 49, 51, 56);
                ctl.IsVisible = false;
                var core = ctl.CoreWebView2;
                var settings = core.Settings;
                settings.AreDevToolsEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.AreHostObjectsAllowed = false;
                settings.IsZoomControlEnabled = true;
                settings.IsPasswordAutosaveEnabled = false;
                settings.IsGeneralAutofillEnabled = false;

                core.NavigationStarting += (_, e) =>
                {
                    // Navigation inside Discord goes ahead; anything else is cancelled, and only a
                    // user's own click is handed to the system browser.
                    if (StaysInside(e.Uri)) return;
                    e.Cancel = true;
                    if (e.IsUserInitiated) OpenOutside(e.Uri);
                };
                core.NewWindowRequested += (_, e) =>
                {
                    // No second browser window is ever opened: the target either replaces the
                    // current page or goes to the system browser.
                    e.Handled = true;
                    if (StaysInside(e.Uri)) core.Navigate(e.Uri); else OpenOutside(e.Uri);
                };
                core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
                core.PermissionRequested += (_, e) =>
                {
                    // Microphone, camera and notifications are allowed only for pages that
                    // MayUseDevice accepts; every other permission kind is denied, and nothing is
                    // saved in the profile, so each request is decided afresh.
                    bool device = e.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera
                                                  or CoreWebView2PermissionKind.Notifications
                                  && MayUseDevice(e.Uri);               // only for the pages that may use them
                    e.State = device ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                    e.SavesInProfile = false;
                };
                // The decision rests on the page now shown, not on the frame that asked.
                core.ScreenCaptureStarting += (_, e) => e.Cancel = !MayUseDevice(core.Source);
                core.IsDocumentPlayingAudioChanged += (_, _) => _s.Discord.SetPlaying(core.IsDocumentPlayingAudio);
                core.NotificationReceived += (_, e) => ShowNotification(e);
                core.DocumentTitleChanged += (_, _) => OnTitle(core.DocumentTitle);
                core.NavigationCompleted += (_, _) =>
                {
                    // Each finished navigation starts a fresh unread counter and mutes rises for
                    // 15 seconds, so the count the new page loads with is not announced.
                    _unread = new Core.Discord.DiscordUnreadCounter();
                    _countFrom = DateTime.UtcNow.AddSeconds(15);
                };
                core.DOMContentLoaded += async (_, _) =>
                {
                    _sheetId = null;   // a new page needs a new sheet
                    await ApplySheetAsync(core);
                };
                core.ProcessFailed += (_, e) => Application.Current?.Dispatcher.BeginInvoke(async () =>
                {
                    // A crashed renderer or similar is recovered by reloading the page; only the
                    // exit of the browser process itself needs a whole new controller.
                    if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
                    {
                        try { core.Reload(); } catch { }
                        return;
                    }
                    _s.Log.Log("discord: the browser ended, starting the view again");
                    // Close clears the cached start task, so the StartAsync below builds a new
                    // controller instead of returning the old one.
                    Close();
                    await Task.Delay(2000);
                    await StartAsync();
                });

                // The setting is checked only after the awaits above, when the controller already
                // exists.
                if (_s.Settings.HideDiscord)
                {
                    // The user switched the integration off while the browser was starting: what has just started is closed again.
                    ctl.Close();
                    _starting = null;
                    _s.Log.Log("discord: switched off while starting, closed again");
                    return;
                }
                _ctl = ctl;
                Failure = null;
                // A host window attached while the start was awaited is taken up now, so the view
                // appears in it.
                if (_slot != IntPtr.Zero) Attach(_slot);
                if (!_s.Settings.DiscordOpenedBefore && !App.IsSnapshot)
                {
                    _s.Settings.DiscordOpenedBefore = true;
                    _s.SettingsStore.Save(_s.Settings);
                }
                // On success and on failure alike, StateChanged below is raised; the switched-off
                // return above leaves without raising it.
                _s.Discord.SetStarted((int)core.BrowserProcessId);
                core.Navigate(_s.Discord.TakePendingUrl());
                // The download runs unawaited; it cannot throw into this method, since it catches
                // its own exceptions.
                _ = FetchHideListAsync();
            }
            catch (Exception ex)
            {
                Failure = "Discord needs Microsoft's Edge WebView2 runtime, which is part of Windows 11. " +
                          "It could not be started: " + ex.Message;
                _s.Log.Log($"discord: view failed: {ex.Message}");
                _starting = null;
            }
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Unlike Stop, this does not report Discord as stopped, so the restart after a browser
        /// exit leaves that state to the next start.
        /// </summary>
        void Close()
        {
            try { _ctl?.Close(); } catch { }
            _ctl = null;
            _starting = null;
            StateChanged?.Invoke();
        }

        /// <summary>Closes the view and reports Discord as stopped.</summary>
        public void Stop()
        {
            if (_ctl is null) return;
            Close();
            _s.Discord.SetStopped();
        }

        /// <summary>Raised when the view starts or stops.</summary>
        public event Action? StateChanged;
        public void Attach(nint slot)
        {
            _slot = slot;
            if (_ctl is null || slot == IntPtr.Zero) return;
            _ctl.ParentWindow = slot;
            Fit();
            // A window attached while minimised keeps the view hidden until SetMinimised(false).
            _ctl.IsVisible = !_minimised;   // a window that did not start asleep must not wait for the next minimise to be shown
        }

        /// <summary>Hides the view while its window is minimised.</summary>
        public void SetMinimised(bool minimised)
        {
            _minimised = minimised;
            // Without an attached window the flag is only stored; Attach applies it later.
            if (_ctl is not null && _slot != IntPtr.Zero) _ctl.IsVisible = !minimised;
        }

        public void Detach()
        {
            _slot = IntPtr.Zero;
            if (_ctl is null || _parking is null) return;
            _ctl.IsVisible = false;
            // Reparenting to the parking window keeps the controller and its page alive while no
            // host window shows it.
            _ctl.ParentWindow = _parking.Handle;
        }

        public void Fit()
        {
            if (_ctl is null || _slot == IntPtr.Zero || !GetClientRect(_slot, out var r)) return;
            // Each side is at least one pixel: a zero-size client area, such as 0 by 0, gives a 1
            // by 1 view.
            _ctl.Bounds = new System.Drawing.Rectangle(0, 0, Math.Max(1, r.Right - r.Left), Math.Max(1, r.Bottom - r.Top));
        }

        /// <summary>
        /// WebView2 needs this call whenever the host window moves, so popups and input line up
        /// with the page; errors from a closing controller are ignored.
        /// </summary>
        public void WindowMoved() { try { _ctl?.NotifyParentWindowPositionChanged(); } catch { } }

        public void Focus()
        {
            // Moves the keyboard into Discord's page.
            try { if (_slot != IntPtr.Zero) _ctl?.MoveFocus(Microsoft.Web.WebView2.Core.CoreWebView2MoveFocusReason.Programmatic); }
            catch { }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct Rect { public int Left, Top, Right, Bottom; }
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool GetClientRect(nint hwnd, out Rect rect);

        /// <summary>
        /// A cached list counts only when it yields at least one rule; a missing, unreadable or
        /// empty cache falls back to the built-in list.
        /// </summary>
        IReadOnlyList<string> LoadHideList()
        {
            try
            {
                if (File.Exists(CachePath))
                {
                    var cached = Core.Discord.DiscordHideList.Parse(File.ReadAllText(CachePath));
                    if (cached.Count > 0) return cached;
                }
            }
            catch { }
            return Core.Discord.DiscordHideList.Parse(@"# MELVITRA HQ hides these in Discord's web app. One CSS selector per line; lines are only ever hidden." + "\n" +
                         @"# ""Get the desktop app"" and other promo bars at the top (their download or Nitro links give them away)
[class*=""notice_""]:has(a[href*=""/download""])
[class*=""notice_""]:has([class*=""platformIcon""])
[class*=""notice_""]:has(a[href*=""/nitro""])
[class*=""notice_""]:has(a[href=""/store""])
[class*=""notice_""][class*=""colorPremium""]
# Nitro, Shop and Quests in the list on the left (the innermost list item only)
li:not(:has(li)):has(a[href=""/store""])
li:not(:has(li)):has(a[href=""/shop""])
li:not(:has(li)):has(a[href=""/quest-home""])
li:not(:has(li)):has(a[href^=""/discovery/quests""])
# ""Download apps"" at the bottom of the server rail
[data-list-item-id=""guildsnav___app-download-button""]
[class*=""listItem_""]:not(:has([class*=""listItem_""])):has([data-list-item-id=""guildsnav___app-download-button""])
# the gift button next to the message box
button[aria-label=""Send a gift""]
div:has(> button[aria-label=""Send a gift""]):not(:has(> button:not([aria-label=""Send a gift""])))
# Nitro and Quest promos
[class*=""premiumPromo"" i]
[class*=""questPromo"" i]
[class*=""questsCard"" i]
# Billing and Nitro in User Settings: Nitro, Server Boost, Subscriptions, Gift Inventory, Billing (by the tab they open, or their label)
[role=""tab""][aria-controls=""discord nitro-tab""]
[role=""tab""][aria-controls=""guild boosting-tab""]
[role=""tab""][aria-controls=""subscriptions-tab""]
[role=""tab""][aria-controls=""library inventory-tab""]
[role=""tab""][aria-controls=""billing-tab""]
[data-tab-id=""Discord Nitro""]
[data-tab-id=""Guild Boosting""]
[data-tab-id=""Subscriptions""]
[data-tab-id=""Library Inventory""]
[data-tab-id=""Billing""]
[role=""tab""][aria-label=""Nitro""]
[role=""tab""][aria-label=""Server Boost""]
[role=""tab""][aria-label=""Subscriptions""]
[role=""tab""][aria-label=""Gift Inventory""]
[role=""tab""][aria-label=""Billing""]
# the ""Billing"" heading just above them
[class*=""header""]:has(+ [aria-controls=""discord nitro-tab""])
[class*=""header""]:has(+ [role=""tab""][aria-label=""Nitro""])
# ""Unlock with Nitro"" buttons, Nitro colour themes and the Nitro-only app icon (MELVITRA HQ has its own skins in Settings)
button[class*=""shinyButton"" i]
button[class*=""premium"" i]
[class*=""premiumFeatureBorder"" i]
[class*=""appIconSelector"" i]
section:has([class*=""appIconSelector"" i])
[class*=""themeSelectionGroup"" i]:has([class*=""premium"" i])
# ""Custom keybinds are not supported in the browser. Download ..."" (MELVITRA HQ has its own Discord keys in Settings)
[class*=""infoBox"" i]:has(a[href*=""/download""])
[class*=""notice"" i]:has(a[href*=""/download""])");
        }

        const string OwnListUrl = "https://hidelist.example/x3d/dl/discord-hide.txt";

        async Task FetchHideListAsync()
        {
            // Snapshot runs never download; otherwise the flag below keeps the download to a
            // single attempt.
            if (_hideFetched || App.IsSnapshot) return;
            _hideFetched = true;
            try
            {
                using var response = await Http.GetAsync(OwnListUrl, HttpCompletionOption.ResponseHeadersRead);
                // Lists over 32 KiB are refused by their declared length; a response without a
                // length passes here and is measured after reading.
                if (!response.IsSuccessStatusCode || (response.Content.Headers.ContentLength ?? 0) > 32 * 1024) return;
                string text = await response.Content.ReadAsStringAsync();
                if (text.Length > 32 * 1024) return;
                var rules = Core.Discord.DiscordHideList.Parse(text);
                // An empty result or the same rules as now changes nothing, so the cache file is
                // written only when the rules differ.
                if (rules.Count == 0 || rules.SequenceEqual(_hide)) return;
                _hide = rules;
                File.WriteAllText(CachePath, text);
                _s.Log.Log($"discord: hide list from hidelist.example ({rules.Count} rules)");
                // The new rules apply to the page already open instead of waiting for the next
                // load.
                RefreshLook();
            }
            catch (Exception ex) { _s.Log.Log("discord: hide list not fetched: " + ex.GetType().Name); }
        }

        /// <summary>The rules as hide rules, then the chosen skin after them.</summary>
        string SheetText => Core.Discord.DiscordHideList.ToCss(_hide) + "\n" + Core.Discord.DiscordSkins.Css(_s.Settings.DiscordSkin);

        /// <summary>Puts the style sheet in place again - a new hide list or a new skin must not wait for the next page load.</summary>
        public void RefreshLook()
        {
            var core = _ctl?.CoreWebView2;
            if (core is not null) _ = ApplySheetAsync(core);
        }

        /// <summary>
        /// Adds the hide rules and the skin for this page: a style sheet, so no script ever writes to Discord's pages.
        /// </summary>
        async Task ApplySheetAsync(CoreWebView2 core)
        {
            // Pages outside Discord never get the sheet.
            if (!StaysInside(core.Source)) return;
            try
            {
                // The DOM and CSS domains are switched on only for this call and switched off
                // again in the finally block.
                await core.CallDevToolsProtocolMethodAsync("DOM.enable", "{}");
                await core.CallDevToolsProtocolMethodAsync("CSS.enable", "{}");
                string text = SheetText;
                // An existing sheet is rewritten in place; if the call fails, the id is dropped
                // and a new sheet is made for the main frame below.
                if (_sheetId is not null)
                {
                    try
                    {
                        await core.CallDevToolsProtocolMethodAsync("CSS.setStyleSheetText",
                            JsonSerializer.Serialize(new { styleSheetId = _sheetId, text }));
                        return;
                    }
                    catch { _sheetId = null; }          // the page was replaced: a new frame needs a new sheet
                }
                string frames = await core.CallDevToolsProtocolMethodAsync("Page.getFrameTree", "{}");
                using var tree = JsonDocument.Parse(frames);
                // The sheet is created in the top frame of the frame tree, so it applies to the
                // main document.
                string frameId = tree.RootElement.GetProperty("frameTree").GetProperty("frame").GetProperty("id").GetString()!;
                string created = await core.CallDevToolsProtocolMethodAsync("CSS.createStyleSheet",
                    JsonSerializer.Serialize(new { frameId }));
                using var sheet = JsonDocument.Parse(created);
                _sheetId = sheet.RootElement.GetProperty("styleSheetId").GetString();
                await core.CallDevToolsProtocolMethodAsync("CSS.setStyleSheetText",
                    JsonSerializer.Serialize(new { styleSheetId = _sheetId, text }));
                _s.Log.Log($"discord: {_hide.Count} hide rules in place{(_s.Settings.DiscordSkin.Length > 0 ? ", skin " + _s.Settings.DiscordSkin : "")}");
            }
            catch (Exception ex)
            {
                // An older WebView2 or a changed protocol must not break Discord itself: the page still loads without the hides.
                _s.Log.Log("discord: style sheet not in place: " + ex.Message);
            }
            finally
            {
                // Each disable has its own try, so a failure in one still lets the other run.
                try { await core.CallDevToolsProtocolMethodAsync("CSS.disable", "{}"); } catch { }
                try { await core.CallDevToolsProtocolMethodAsync("DOM.disable", "{}"); } catch { }
            }
        }

        void ShowNotification(Microsoft.Web.WebView2.Core.CoreWebView2NotificationReceivedEventArgs e)
        {
            // Marked handled before any check, so even filtered notifications never show as the
            // page's own.
            e.Handled = true;   // no notification from Discord's page itself: the app's own alert shows it
            _lastNotification = DateTime.UtcNow;
            var raised = e.Notification;
            string title = raised.Title ?? "";
            // The time was already recorded above, so a filtered promo still counts as a toast for
            // OnTitle's check.
            if (!MayUseDevice(e.SenderOrigin) || Core.Discord.DiscordPopups.IsPromo(title)) return;   // not asked for, or Discord's own advertising
            _s.Attention.Raise(new Core.Notifications.Notice(Core.Notifications.NoticeSource.Discord,
                    Core.Discord.DiscordPopups.KindOf(title),
                    title,
                    raised.Body ?? ""),
                () =>
                {
                    OpenDiscordPage();
                    // The page is told of the click only after the Discord page has been brought
                    // forward.
                    try { raised.ReportClicked(); } catch { }
                },
                false);
            try { raised.ReportShown(); } catch { }
        }

        void OnTitle(string title)
        {
            var state = Core.Discord.DiscordTitle.Read(title);
            // The parsed title goes to the shared state each time, even when no alert follows.
            _s.Discord.SetUnread(state);
            int count = state.Item1;
            // No alert when the counter's Update reports zero for this count, or during the quiet
            // period after a navigation.
            if (_unread.Update(count) == 0 || DateTime.UtcNow < _countFrom) return;   // opening Discord or moving between messages is not news
            var rise = DateTime.UtcNow;
            // The count rises at once on the newest message, the toast for it arrives a moment after: past that moment, a rise with nothing new said is shown on its own.
            Application.Current?.Dispatcher.BeginInvoke(async () =>
            {
                // Waits 2.5 seconds so a toast for the same message has time to arrive;
                // ShowForRise then weighs the rise time against the last toast time.
                await Task.Delay(2500);
                if (!Core.Discord.DiscordUnreadCounter.ShowForRise(rise, _lastNotification)) return;
                _s.Attention.Raise(new Core.Notifications.Notice(Core.Notifications.NoticeSource.Discord,
                        Core.Notifications.NoticeKind.Activity, "New message",
                        count == 1 ? "A new direct message or mention" : $"{count} unread direct messages or mentions"), OpenDiscordPage, false);
            });
        }

        static void OpenDiscordPage()
        {
            (Application.Current?.MainWindow as Views.MainWindow)?.ViewModel.ShowDiscord();
        }

        public void RunAction(string id)
        {
            // Unknown ids are ignored.
            var action = Core.Discord.DiscordActions.Find(id);
            if (action is null) return;
            if (action.OpensDiscord)
            {
                // Actions that open Discord bring the main window to the front and switch it to
                // the Discord page instead of sending a key.
                if (Application.Current is App app) app.ShowMainWindow();
                Application.Current?.MainWindow?.Activate();
                OpenDiscordPage();
                return;
            }
            var core = _ctl?.CoreWebView2;
            // Other actions send a full press: key down and key up in one go.
            if (core is not null && action.Key is { } key) PressAsync(core, key, true, true);
        }

        /// <summary>Push to mute: mutes Discord's microphone on the way down if it was open, and unmutes it again on the way up.</summary>
        public async void HoldMute(bool down)
        {
            try
            {
                var core = _ctl?.CoreWebView2;
                if (core is null) return;
                // If another call comes in while the script below runs, the sequence moves on and
                // this press's result is dropped, so a quick release cannot be followed by a late
                // mute.
                int mine = ++_muteSeq;
                if (down)
                {
                    if (_heldMute) return;
                    string state = await core.ExecuteScriptAsync(MicSwitch);
                    if (mine != _muteSeq) return;
                    // ExecuteScriptAsync returns JSON, so strings arrive quoted; an already muted
                    // microphone is left alone and leaves nothing to undo on release.
                    if (state == "\"open\"") { _heldMute = true; RunAction("mute"); }
                    else if (state != "\"muted\"") _s.Log.Log("push to mute: Discord's microphone switch was not found, Discord left as it is");
                }
                else if (_heldMute) { _heldMute = false; RunAction("mute"); }
            }
            catch (Exception ex) { _s.Log.Log("push to mute (Discord): " + ex.Message); }
        }
        /// <summary>
        /// Reads the switch in the panels section: aria-checked "true" means muted, any other value
        /// means open, and no switch gives "unknown".
        /// </summary>
        const string MicSwitch =
            "(() => { const p = document.querySelector('section[class*=\"panels\"]');" +
            " const s = p && p.querySelector('button[role=\"switch\"]');" +
            " return !s ? 'unknown' : s.getAttribute('aria-checked') === 'true' ? 'muted' : 'open'; })()";

        public void PushToTalk(Core.Hotkeys.ShortcutKey hotkey, bool down)
        {
            var core = _ctl?.CoreWebView2;
            // A press sends only the key down and a release only the key up, so Discord sees the
            // key held for as long as the hotkey is.
            if (core is not null) PressAsync(core, Core.Discord.DiscordKeys.ForHotkey(hotkey), down, !down);
        }

        /// <summary>Keys go out one after another, each once the one before it has been delivered.</summary>
        Task _keys = Task.CompletedTask;
        Task PressAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, Core.Discord.CdpKey key, bool down, bool up)
        {
            // The previous key task is captured before this one is stored, so each key waits for
            // the key queued before it.
            var before = _keys;
            var doing = Body();
            _keys = doing;
            return doing;

            async Task Body()
            {
                // A failed earlier key is ignored, so one failure does not stop the keys after it.
                try { await before; } catch { }
                await PressNowAsync(core, key, down, up);
            }
        }

        async Task PressNowAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, Core.Discord.CdpKey key, bool down, bool up)
        {
            try
            {
                // A press with both down and up, as RunAction sends, enables focus emulation and
                // disables it again; a down-only press leaves it enabled until its up arrives.
                if (down)
                {
                    // Focus emulation lets the page take the key while another window has the keyboard.
                    await core.CallDevToolsProtocolMethodAsync("Emulation.setFocusEmulationEnabled", "{\"enabled\":true}");
                    await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", Core.Discord.DiscordKeys.Event("rawKeyDown", key));
                }
                if (up)
                {
                    await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", Core.Discord.DiscordKeys.Event("keyUp", key));
                    await core.CallDevToolsProtocolMethodAsync("Emulation.setFocusEmulationEnabled", "{\"enabled\":false}");
                }
            }
            catch (Exception ex) { _s.Log.Log("discord: key not delivered: " + ex.Message); }
        }

        public static void OpenOutside(string uri)
        {
            // Only absolute https addresses are passed to the shell; anything else is dropped
            // without a word.
            if (Uri.TryCreate(uri, UriKind.Absolute, out var address) && address.Scheme == Uri.UriSchemeHttps)
                try { Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Where the Discord view is now, for pinning it as a link.
        /// </summary>
        public string CurrentAddress => _ctl?.CoreWebView2?.Source ?? "https://discord.com/app";

        // The list is small; five seconds covers a slow network without leaving a window that cannot close hanging.
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    }
}
