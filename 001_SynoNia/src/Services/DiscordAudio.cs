using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using NAudio.CoreAudioApi;

namespace SynoNia.Services;

/// Whether a Discord call is going on in the in-app window, found from the sound only: Chromium
/// keeps a microphone capture session open whenever one is (the tray's own entry filters the
/// same way when it names Discord). Read-only, nothing is touched and no permission is asked.
internal static class DiscordCallWatch
{
    private static readonly object Gate = new();
    private static List<(MMDevice Device, AudioSessionManager Sessions)> _devices = new();
    private static MMDeviceEnumerator? _enumerator;
    private static long _devicesAt;

    /// Devices are caught up with every half minute at most (endpoints come and go)
    private const long DevicesFor = 30_000;
    /// The process family is caught up with every ten seconds
    private const long TreeFor = 10_000;

    /// <summary>
    /// The layout must match PROCESSENTRY32W field for field. DefaultHeapId is pointer sized, and
    /// the name is 260 UTF-16 characters inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size, Usage, ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId, Threads, ParentProcessId;
        public int PriorityBase;
        public uint Flags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snap, ref ProcessEntry entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snap, ref ProcessEntry entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    private const uint SnapProcess = 2;

    /// Is Discord's own browser holding the microphone now. A sound played through the page
    /// (an effect, the teaser, the test) does not show: those come from the other helpers, and
    /// Chromium calls each helper by what it plays.
    public static bool MicOpen(int browserPid)
    {
        if (browserPid <= 0) return false;
        // The device list and the cached family are shared with every caller, and Tick runs on a
        // timer thread.
        lock (Gate)
        {
            var open = ActiveCapturePids();
            // With no active capture anywhere, the process snapshot is skipped.
            if (open.Count == 0) return false;
            // An open capture at least once inside this in-app browser. The call may be in
            // a "child" Chromium gave its own window, so it is found in the whole family,
            // not only that first pid.
            return open.Overlaps(TreeOf(browserPid));
        }
    }

    private static HashSet<int> ActiveCapturePids()
    {
        var now = Environment.TickCount64;
        // The first call creates the enumerator. After that, devices reload every 30 s, or sooner
        // when a read failure has reset _devicesAt.
        if (_enumerator is null || now - _devicesAt > DevicesFor)
        {
            LoadDevices(now);
        }

        var pids = new HashSet<int>();
        foreach (var (device, sessions) in _devices)
        {
            try
            {
                // Sessions opened since the last look only show after a refresh.
                sessions.RefreshSessions();
                var list = sessions.Sessions;
                for (int i = 0; i < list.Count; i++)
                {
                    // Each session object is disposed once its pid is read.
                    using var session = list[i];
                    // A capture stream that is open but not running is not counted.
                    if (session.State == NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateActive)
                    {
                        pids.Add((int)session.GetProcessID);
                    }
                }
            }
            catch
            {
                // device list went stale: take a new one next time
                _devicesAt = 0;
            }
        }
        return pids;
    }

    private static void LoadDevices(long now)
    {
        // Old device and session objects are released before the list is replaced.
        foreach (var (device, sessions) in _devices)
        {
            try { sessions.Dispose(); } catch { }
            try { device.Dispose(); } catch { }
        }
        _devices = new();
        _devicesAt = now;
        // The enumerator is kept across reloads; only the device list is rebuilt.
        _enumerator ??= new MMDeviceEnumerator();
        foreach (var device in _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active))
        {
            try
            {
                _devices.Add((device, device.AudioSessionManager));
            }
            catch
            {
                // A device whose session manager cannot be had is disposed and left out.
                device.Dispose();
            }
        }
    }

    private static (int Root, long At, HashSet<int> Pids)? _tree;

    /// The pids that belong to the browser: its root and all of its descendants. Chromium runs
    /// a sound notification in another process than the window (that window was the old pin),
    /// so matching on the window's pid alone would hide exactly the ring this is here for.
    private static HashSet<int> TreeOf(int root)
    {
        var now = Environment.TickCount64;
        // The cache is keyed on the root, so a new browser pid rebuilds at once instead of waiting
        // 10 s.
        if (_tree is { } cached && cached.Root == root && now - cached.At < TreeFor)
        {
            return cached.Pids;
        }
        var tree = ProcessTree(root);
        _tree = (root, now, tree);
        return tree;
    }

    private static HashSet<int> ProcessTree(int root)
    {
        var parents = new Dictionary<int, int>();
        var snap = CreateToolhelp32Snapshot(SnapProcess, 0);
        // On an invalid snapshot handle the family is just the root, so a capture by the browser's
        // own pid is still found.
        if (snap == new IntPtr(-1)) return new HashSet<int> { root };
        try
        {
            // Size must be set to the structure's own size before Process32FirstW, or the call
            // fails and the list stays empty.
            var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            bool more = Process32FirstW(snap, ref entry);
            while (more)
            {
                parents[(int)entry.ProcessId] = (int)entry.ParentProcessId;
                more = Process32NextW(snap, ref entry);
            }
        }
        finally
        {
            CloseHandle(snap);
        }

        var tree = new HashSet<int> { root };
        // The whole list is passed over again until nothing is added, because a child may be
        // listed before its parent. For example, with root 10, 30 listed before its parent 20:
        // pass one adds 20, pass two adds 30, pass three adds nothing and stops.
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var (pid, parent) in parents)
            {
                // A process listed as its own parent is never added, and only a pid whose parent
                // is already in the family joins.
                if (pid == parent || tree.Contains(pid) || !tree.Contains(parent)) continue;
                tree.Add(pid);
                grew = true;
            }
        }
        return tree;
    }
}

/// The Discord servers the player is in, asked for with their permission and kept for the rail.
public sealed class DiscordServersService
{
    private sealed record Stored(string Id, string Name, string Src, string Icon);

    private sealed record FileShape(string Token, DateTimeOffset Expires, DateTimeOffset Refreshed, List<Stored> Servers);

    /// <summary>
    /// One client serves both the list and the icons, each request capped at 20 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// An icon riding with the list, kept as a small address in the file: about forty
    /// small pictures are about two hundred kilobytes when kept this way
    private const int MaxIconBytes = 65_536;
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(12);
    private readonly AppServices _s;
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("MELVITRA HQ Discord servers");
    private DateTimeOffset _expires;
    private DateTimeOffset _refreshed;
    private string _token = "";
    private List<Stored> _servers = new();

    public DiscordServersService(AppServices s)
    {
        _s = s;
        Load();
    }

    /// One place knows how to open it, and adding your own build changes nothing here
    public static bool CanConnect => SynoNia.Core.Discord.DiscordApp.ClientId.Length > 0;
    public string Status { get; private set; } = "";

    public event Action? Changed;

    /// <summary>
    /// The token must be present and unexpired. A default expiry counts as not connected.
    /// </summary>
    public bool Connected => _token.Length > 0 && _expires > DateTimeOffset.UtcNow;
    public bool HasServers => _servers.Count > 0;

    public IReadOnlyList<SynoNia.Core.Discord.DiscordGuild> Servers
        => _servers.Select(g => new SynoNia.Core.Discord.DiscordGuild(g.Id, g.Name, g.Icon)).ToList();

    /// Only while the app window is open: the app has no channel to the bot, so
    /// a short visit catches up with what a long one already knows
    public void RefreshWhenOld()
    {
        // In snapshot mode, or without a live token, nothing is fetched. Otherwise at most one
        // fetch per 12 h.
        if (App.IsSnapshot || !Connected) return;
        if (DateTimeOffset.UtcNow - _refreshed < RefreshEvery) return;
        // Not awaited: RefreshAsync catches its own failures and reports them through Status.
        _ = RefreshAsync();
    }

    /// Opens Discord's own consent page. Talkie never sees or keeps the login.
    public async Task ConnectAsync(System.Windows.Window owner)
    {
        if (!CanConnect) return;
        // unguessable answer: without it someone else could give Talkie their login
        var state = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        var result = await Views.DiscordConnectWindow.AskAsync(
            owner, SynoNia.Core.Discord.DiscordLinks.AuthorizeUrl(SynoNia.Core.Discord.DiscordApp.ClientId, state), state);
        if (result is null)
        {
            SetStatus("Not connected: the window was closed");
            return;
        }
        if (result.Error is { } error)
        {
            SetStatus(error == "access_denied"
                ? "Not connected: you did not allow it"
                : "Not connected: Discord said " + Short(error));
            return;
        }
        _token = result.AccessToken;
        _expires = result.ExpiresAt;
        Save();
        await RefreshAsync();
    }

    /// Asks Discord for the servers the player is in. An icon already kept for the same
    /// picture is not fetched again.
    public async Task RefreshAsync()
    {
        if (!Connected)
        {
            SetStatus(HasServers ? "Connect again to see new servers" : "");
            return;
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, SynoNia.Core.Discord.DiscordGuilds.ListUrl);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
            request.Headers.UserAgent.ParseAdd("MELVITRA-HQ (https://valnovia.com/x3d, 1)");
            using var response = await Http.SendAsync(request);
            // A 401 clears and saves the token, so Connected turns false. The kept servers stay on
            // the rail.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                _token = "";
                Save();
                SetStatus("The permission ran out: connect again to see new servers");
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                SetStatus($"Discord did not give the list ({(int)response.StatusCode}); the last one stays");
                return;
            }
            var guilds = SynoNia.Core.Discord.DiscordGuilds.Parse(await response.Content.ReadAsStringAsync());
            // servers without a picture share an empty address, so the last one wins
            var known = new Dictionary<string, string>();
            foreach (var stored in _servers)
            {
                if (stored.Src is { Length: > 0 }) known[stored.Src] = stored.Icon;
            }
            var next = new List<Stored>();
            foreach (var g in guilds)
            {
                string icon;
                if (g.IconUrl.Length == 0)
                {
                    icon = "";
                }
                else if (known.TryGetValue(g.IconUrl, out var kept) && kept.Length > 0)
                {
                    icon = kept;
                }
                else
                {
                    // Icons are fetched one after another, not in parallel.
                    icon = await IconAsync(g.IconUrl);
                }
                next.Add(new Stored(g.Id, g.Name, g.IconUrl, icon));
            }
            _servers = next;
            _refreshed = DateTimeOffset.UtcNow;
            Save();
            SetStatus($"{next.Count} Discord servers in Talkie's rail");
            _s.Log.Log($"discord: server list fetched ({next.Count})");
        }
        catch (Exception error)
        {
            SetStatus("Could not reach Discord; the last list stays");
            _s.Log.Log("discord: server list failed: " + error.GetType().Name);
        }
    }

    private static async Task<string> IconAsync(string url)
    {
        // only Discord's own pictures are kept, at the size Discord gave them:
        // about forty servers, so a few kilobytes of small picture each
        if (!url.StartsWith("https://cdn.discordapp.com/icons/", StringComparison.Ordinal)) return "";
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) return "";
            var type = response.Content.Headers.ContentType?.MediaType;
            // Only PNG, WebP and JPEG are kept; any other type or a missing type gives no icon.
            if (type is not ("image/png" or "image/webp" or "image/jpeg")) return "";
            long? size = response.Content.Headers.ContentLength;
            // A missing length is null, and null > MaxIconBytes is false, so such a body is read
            // and then checked by its real size.
            if (size > MaxIconBytes) return "";
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // Base64 grows the size by a third: a 65,536-byte icon becomes 87,384 characters plus
            // the prefix.
            return bytes.Length > MaxIconBytes ? "" : "data:" + type + ";base64," + Convert.ToBase64String(bytes);
        }
        catch
        {
            return "";
        }
    }

    private void SetStatus(string text)
    {
        Status = text;
        Changed?.Invoke();
    }

    private static string Short(string text)
        => new(text.Where(c => char.IsAsciiLetterOrDigit(c) || c == ' ' || c == '_').Take(60).ToArray());

    /// The list and the saved address are kept apart from the rest of the app's own settings:
    /// the whole of it is Discord's, and it is taken away when Talkie is left.
    private void Load()
    {
        try
        {
            var json = _s.Docs.Read("discord");
            if (json is null) return;
            var red = System.Text.Json.JsonSerializer.Deserialize<FileShape>(json);
            if (red is null) return;
            // A name written by an older Talkie never came from Discord, so it is thrown away:
            // the list is put together again from Discord's own answer
            _servers = (red.Servers ?? new()).Where(g => SynoNia.Core.Discord.DiscordLinks.IsGuildId(g.Id)).ToList();
            _refreshed = red.Refreshed;
            _expires = red.Expires;
            try
            {
                // The token is decrypted for the current Windows user with the same Entropy. A
                // file from another user fails and leaves no token, while the list still loads.
                _token = red.Token.Length == 0
                    ? ""
                    : System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(red.Token), Entropy, DataProtectionScope.CurrentUser));
            }
            catch
            {
                _token = "";
            }
        }
        catch
        {
            // Any other read or parse failure drops the list; the token stays empty.
            _servers = new();
        }
    }

    /// Left with Talkie: never shown, nothing of it is asked for again, and a later save writes
    /// the shape of a list that is gone, so all of it goes with it
    public void Forget()
    {
        _token = "";
        _expires = default;
        _refreshed = default;
        _servers = new();
        // A failed delete is ignored; the fields are already cleared in memory.
        try { _s.Docs.Delete("discord"); } catch { }
        SetStatus("");
    }

    private void Save()
    {
        // Snapshot mode never writes the file.
        if (App.IsSnapshot) return;
        try
        {
            // An empty token is stored as an empty string, not encrypted, so Load skips decryption
            // for it.
            var token = _token.Length == 0
                ? ""
                : Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(_token), Entropy, DataProtectionScope.CurrentUser));
            _s.Docs.Write("discord", System.Text.Json.JsonSerializer.Serialize(new FileShape(token, _expires, _refreshed, _servers)));
        }
        catch (Exception error)
        {
            _s.Log.Log("discord: could not save the server list: " + error.GetType().Name);
        }
    }
}

/// Whether Discord is running and whether a sound comes out of it right now. Like the TikTok
/// watch it only asks Windows; nothing is altered. Apps and families that keep no session
/// (Spotify) are looked for in the music *output* instead of the mixer, which is better than
/// nothing and the only way at all for them.
public sealed class DiscordService
{
    private readonly AppServices _s;
    private System.Threading.Timer? _timer;
    private int _ticking;

    // How the listener tells playing from quiet. A whole output buffer is on and off about
    // 20 times a second, and asking only *between* gaps would miss a call that bursts that
    // fast, so the state fed here (PlayingWatch) is the signal's own peak instead.
    private readonly object _gate = new();
    private bool _playing;
    private bool _soundCall;
    private bool _pretend;
    private System.DateTime _playingSince;
    private System.DateTime _quietSince;

    public DiscordService(AppServices s)
    {
        _s = s;
    }

    /// Whether Talkie's Discord view has been started by the user, so is running
    public bool Started { get; private set; }

    public bool InCall { get; private set; }
    public bool MicOpen { get; private set; }
    public int BrowserPid { get; private set; }

    public event Action? Changed;
    /// Another page asked for a window (a text field's request always does): the available
    /// arguments are the address and so the player's not opening it themselves yet. The
    /// caller starts Discord (still asking the first time), puts the address into view and
    /// answers with TakePending.
    public event Action<string>? OpenRequested;

    /// Whether an unread marker is on the rail. Not off by a few seconds of a non-unread title.
    public bool Unread { get; private set; }
    public event Action? UnreadChanged;
    public int Mentions { get; private set; }

    /// From the title Discord gives after its own reading of the read marker:
    /// (mentions, unread) — the count in brackets, and whether the marker is on at all.
    public void SetUnread((int Mentions, bool Unread) state)
    {
        // Nothing is raised when neither value changed.
        if (state.Unread == Unread && state.Mentions == Mentions) return;
        Unread = state.Unread;
        Mentions = state.Mentions;
        UnreadChanged?.Invoke();
    }

    public string? PendingUrl { get; private set; }

    public void SetStarted(int pid)
    {
        // first is true whenever Started was false, so a start after SetStopped sets up the
        // channel and the timer again.
        var first = !Started;
        Started = true;
        BrowserPid = pid;
        _s.Studio.DiscordPid = pid;
        if (first)
        {
            _s.Studio.EnsureDiscordChannel();
            _s.Log.Log("discord: view started");
            // A first start is from here, not from a click: the status banner showed the
            // player "Opening Discord" with nothing in the timing. Only the first one.
            StartupClock.Mark("DISCORD running");
            // The first tick comes 2 s after start, then every 2 s. With the 4 s rule, sound that
            // starts just after a tick is reported as a call about 4 to 6 s later.
            _timer = new System.Threading.Timer(_ =>
            {
                try { Tick(); } catch (Exception error) { _s.Log.Log("discord: " + error.Message); }
            }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }
        Changed?.Invoke();
    }

    public void SetStopped()
    {
        if (!Started) return;
        Started = false;
        BrowserPid = 0;
        InCall = false;
        _timer?.Dispose();
        _timer = null;
        _s.Log.Log("discord: view stopped");
        // the browser is gone, so is what it had marked on its channel
        SetUnread((0, false));
        Changed?.Invoke();
    }

    /// "Nothing in Discord is changed": reported, not set. It says playing only from PlayingWatch
    /// (output, not the player: changing the player or Discord's volume is done by neither side).
    public void SetPlaying(bool playing)
    {
        lock (_gate)
        {
            // Only a change stamps the time, so repeated reports of the same state keep the
            // original start of sound or quiet.
            if (_playing == playing) return;
            _playing = playing;
            if (playing) _playingSince = DateTime.UtcNow;
            else _quietSince = DateTime.UtcNow;
        }
    }

    /// Tests only: make it look as though a call were going, without Permission, a Discord
    /// or a microphone. Ends with this run.
    public void PretendCall()
    {
        // _pretend is never cleared, so every later tick keeps InCall true.
        _pretend = true;
        Started = true;
        InCall = true;
        Changed?.Invoke();
    }

    private void Tick()
    {
        // The timer can fire again while a slow look-up is still going. The overlapping tick
        // returns at once.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            // Outside the lock: the session look-up goes across several audio devices
            bool mic;
            // Any failure reading the sessions counts as a closed microphone for this tick.
            try { mic = DiscordCallWatch.MicOpen(BrowserPid); } catch { mic = false; }

            bool changed;
            bool now;
            lock (_gate)
            {
                var t = DateTime.UtcNow;
                // A call keeps the sound on for most of the time, so it is taken as one
                // running from about four seconds of it, and then as gone only after
                // half a minute of nothing.
                if (_playing && t - _playingSince >= TimeSpan.FromSeconds(4)) _soundCall = true;
                else if (!_playing && _soundCall && t - _quietSince >= TimeSpan.FromSeconds(30)) _soundCall = false;
                // A call that shows no live microphone session still counts while the sound
                // over the whole app is one, and while a test pretends one.
                now = mic || _soundCall || _pretend;
                // A change of microphone alone also raises Changed, even while InCall stays true.
                changed = now != InCall || mic != MicOpen;
                MicOpen = mic;
                InCall = now;
            }
            if (!changed) return;
            _s.Log.Log(now ? "discord: in a call (microphone " + (mic ? "open" : "closed") + ")" : "discord: call ended");
            Changed?.Invoke();
        }
        finally
        {
            // Clears the guard so the next timer tick can run.
            Volatile.Write(ref _ticking, 0);
        }
    }

    /// A link somewhere should read in the app and not jump aside into another browser
    public void Open(string url)
    {
        // A link that fails StaysInside is dropped without any event.
        if (!SynoNia.Core.Discord.DiscordLinks.StaysInside(url)) return;
        PendingUrl = url;
        OpenRequested?.Invoke(url);
    }

    public string TakePendingUrl()
    {
        // Falls back to the app page when nothing is pending. Taking clears it, so one request is
        // answered only once.
        var url = PendingUrl ?? "https://discord.com/app";
        PendingUrl = null;
        return url;
    }
}

/// One environment for every window of the app: every window holds its own Discord view,
/// and each one would read its own profile otherwise, and with that the sign-in along.
public static class DiscordEnvironment
{
    private static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment>? _env;

    public static string Folder => new SynoNia.Core.Storage.DataLayout(App.DataDir).DiscordBrowser;

    public static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> GetAsync()
        => _env ??= Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
            null,
            Folder,
            // A sound does not wait for a glance at the window: the ring is not a click,
            // it is when somebody is reached
            new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
}
