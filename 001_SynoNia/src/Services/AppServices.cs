using System.IO;
using SynoNia.Core;
using SynoNia.Core.Games;
using SynoNia.Core.Games.Scanning;
using SynoNia.Core.Logging;
using SynoNia.Core.Pinning;
using SynoNia.Core.Storage;
using SynoNia.Core.Telemetry;
using SynoNia.Core.Topology;
using SynoNia.Win32;

namespace SynoNia.Services;

/// <summary>
/// The app's root object: the settings, the games list, the CPU facts and every service, made
/// once at start. The pinning tick runs here between Start and Stop.
/// </summary>
public sealed class AppServices
{
    private readonly object _gate = new();
    private readonly GameStore _games;
    private readonly Kernel32ProcessControl _proc = new();
    private System.Threading.Timer? _timer;
    private int _ticking;
    private DateTime _lastCount = DateTime.UtcNow;
    private double _countedSeconds;

    private AppServices(string dataDir, IDocs docs, Topology? pretendCpu)
    {
        DataDir = dataDir;
        Docs = docs;
        Layout = new DataLayout(dataDir);
        Log = new FileLog(Path.Combine(dataDir, "SPKRHQ.log"));
        SettingsStore = new SettingsStore(docs);
        Settings = SettingsStore.Load();
        _games = new GameStore(docs);
        Doc = _games.Load();
        if (_games.LastLoadError is { } bad) Log.Log("games: the list could not be read, starting empty: " + bad);

        Topology = pretendCpu ?? LogicalProcessorInfo.Detect();
        CpuPlan = CpuPlan.For(Topology, PlanSettings());
        Gpu = new NvmlGpuSource();
        Sampler = new TelemetrySampler(new PdhCounterSource(), new ForegroundWindow(), _proc, _proc, Topology, Gpu,
            new HelperSensors(new SensorsFileSource(Layout.Sensors, Layout.SensorsBefore)));
        Engine = new PinningEngine(_proc, Topology) { Paused = Settings.Paused };
        GameMode = new GameModeEngine(new ProcessTweaks(), () => CpuPlan, Log.Log);
    }

    /// <summary>Everything the app runs on. <paramref name="pretendCpu"/> stands in for this
    /// PC's processor (snapshots).</summary>
    public static AppServices Create(string dataDir, IDocs docs, Topology? pretendCpu = null)
    {
        var s = new AppServices(dataDir, docs, pretendCpu);
        // Order matters: each service reads the ones made before it in its constructor.
        s.Stream = new StreamService(s);
        s.Studio = new StudioHost(s);
        s.Talkie = new TalkieService(s);
        s.Discord = new DiscordService(s);
        s.DiscordView = new DiscordView(s);
        s.DiscordServers = new DiscordServersService(s);
        s.Attention = new AttentionService(s);
        s.Overlay = new OverlayService(s);
        s.Checkup = new CheckupService(s);
        s.HelperSetup = new HelperSetup(s);
        // A Talkie stream follows the user from voice room to voice room.
        s.Talkie.VoiceChanged += s.Stream.OnVoiceChanged;
        return s;
    }

    /// <summary>One line for the log about one pin or release.</summary>
    public static string Describe(PinAction a) =>
        $"{a.Game} (pid {a.Pid}) CPUs {CpuPlan.Cpus(a.From)} -> {CpuPlan.Cpus(a.To)}" + (a.Error is null ? "" : " FAILED: " + a.Error);

    public string DataDir { get; }
    public IDocs Docs { get; }
    public DataLayout Layout { get; }
    public FileLog Log { get; }
    public AppSettings Settings { get; }
    public SettingsStore SettingsStore { get; }

    /// <summary>The games list as saved. Read it on the UI thread; other threads use GamesNow.</summary>
    public GameStore.Document Doc { get; }
    /// <summary>The games of the last scan that wait for an executable to be picked.</summary>
    public List<DiscoveredGame> PendingChoices { get; private set; } = [];

    public IProcessControl Proc => _proc;
    public Topology Topology { get; }
    public CpuPlan CpuPlan { get; private set; }
    public NvmlGpuSource Gpu { get; }
    public TelemetrySampler Sampler { get; }
    public GameModeEngine GameMode { get; }
    public PinningEngine Engine { get; }

    public StreamService Stream { get; private set; } = null!;
    public StudioHost Studio { get; private set; } = null!;
    public TalkieService Talkie { get; private set; } = null!;
    public DiscordService Discord { get; private set; } = null!;
    public DiscordView DiscordView { get; private set; } = null!;
    public DiscordServersService DiscordServers { get; private set; } = null!;
    public AttentionService Attention { get; private set; } = null!;
    public OverlayService Overlay { get; private set; } = null!;
    public CheckupService Checkup { get; private set; } = null!;
    public HelperSetup HelperSetup { get; private set; } = null!;

    /// <summary>Raised after every pinning tick, from the timer thread, with what it changed.</summary>
    public event Action<IReadOnlyList<PinAction>>? Ticked;
    /// <summary>Raised when a scan has finished, from the thread that ran it.</summary>
    public event Action<ScanResult>? ScanCompleted;

    /// <summary>True while the main window is shown and not minimised.</summary>
    public bool WindowOnScreen { get; set; }

    /// <summary>In a Talkie voice room or call, or in a Discord call.</summary>
    public bool InACall => Talkie.Voice is { Connected: true } || Discord.InCall;

    /// <summary>The beta leaves pinning to MELVITRA HQ (the normal app) while that runs.</summary>
    public bool PinningLeftToNormalApp { get; private set; }

    /// <summary>The pinning tick every 2 s, the overlay, the Twitch events, and the first look at the machine.</summary>
    public void Start()
    {
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
        Overlay.Start();
        _ = Task.Run(() =>
        {
            try { ReadSteamPlaytime(true); } catch (Exception e) { Log.Log("games: Steam playtime not read: " + e.Message); }
        });
        if (Settings.ScanOnStartup)
            _ = ScanAsync().ContinueWith(t => Log.Log("games: scan failed: " + t.Exception?.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        _ = Checkup.RefreshAsync().ContinueWith(t => Log.Log("checkup: " + t.Exception?.GetBaseException().Message),
            TaskContinuationOptions.OnlyOnFaulted);
        // While Twitch is connected one event client runs, and each event goes to the Studio's
        // Alerts and Twitch chat layers.
        Stream.Twitch.Event += Studio.SendOverlayEvent;
        Stream.Twitch.Changed += () => Stream.Twitch.RunEvents(true);
        Stream.Twitch.RunEvents(true);
    }

    /// <summary>Stops the tick and the Twitch events, and gives back everything Game mode changed.</summary>
    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        try { GameMode.RestoreAll(); } catch (Exception e) { Log.Log("game mode: restore failed: " + e.Message); }
        Stream.Twitch.RunEvents(false);
        try { Overlay.Dispose(); } catch { }
        try { Studio.Dispose(); } catch { }
        try { Stream.Dispose(); } catch { }
        try { DiscordView.Stop(); } catch { }
        SaveGames();
    }

    /// <summary>Pausing gives every running game all cores back; unpausing pins again on the next tick.</summary>
    public void SetPaused(bool paused)
    {
        Settings.Paused = paused;
        SettingsStore.Save(Settings);
        Engine.Paused = paused;
        Log.Log(paused ? "pinning paused" : "pinning resumed");
        if (paused)
            foreach (var a in Engine.ReleaseAll(GamesNow())) Log.Log("release: " + Describe(a));
    }

    /// <summary>The CPU settings changed: a new plan, saved, and Game mode undone when switched off.</summary>
    public void CpuSettingsChanged()
    {
        CpuPlan = CpuPlan.For(Topology, PlanSettings());
        SettingsStore.Save(Settings);
        if (!Settings.GameMode) GameMode.RestoreAll();
    }

    private CpuPlanSettings PlanSettings() => new(
        Settings.MelvitraCores switch { "all" => MelvitraCores.AllCores, "custom" => MelvitraCores.Custom, _ => MelvitraCores.Automatic },
        CpuPlan.ParseCpus(Settings.MelvitraCpus, Topology.LogicalCpuCount) ?? 0,
        Settings.BackgroundCores);

    // ---- games ----

    /// <summary>A copy of the games list, safe to walk from any thread.</summary>
    public IReadOnlyList<GameEntry> GamesNow()
    {
        lock (_gate) return Doc.Games.ToList();
    }

    /// <summary>Adds a game; one already in the list under the same process is returned instead.</summary>
    public GameEntry AddGame(GameEntry entry)
    {
        lock (_gate)
        {
            var have = Doc.Games.FirstOrDefault(g => g.ProcessName.Equals(entry.ProcessName, StringComparison.OrdinalIgnoreCase));
            if (have is not null) return have;
            Doc.Games.Add(entry);
        }
        Log.Log($"games: added {entry.Name} ({entry.ProcessName})");
        SaveGames();
        return entry;
    }

    public void RemoveGame(GameEntry entry)
    {
        lock (_gate) Doc.Games.Remove(entry);
        foreach (var a in Engine.ReleaseAll([entry])) Log.Log("release: " + Describe(a));
        Log.Log($"games: removed {entry.Name}");
        SaveGames();
    }

    /// <summary>Switching a game off gives it all cores back at once.</summary>
    public void SetEnabled(GameEntry entry, bool enabled)
    {
        entry.Enabled = enabled;
        if (!enabled)
            foreach (var a in Engine.ReleaseAll([entry])) Log.Log("release: " + Describe(a));
        SaveGames();
    }

    /// <summary>The user's own picture: copied into the art folder so it outlives the original.</summary>
    public void SetOwnArt(GameEntry entry, string file)
    {
        Directory.CreateDirectory(ArtDir);
        var target = Path.Combine(ArtDir, entry.Id.ToString("N") + Path.GetExtension(file).ToLowerInvariant());
        File.Copy(file, target, overwrite: true);
        entry.ArtPath = target;
        entry.ArtIsMine = true;
        entry.ArtSearched = true;
        SaveGames();
    }

    /// <summary>Looks for a Steam cover: by the app id when known, else by the name. A picture of
    /// the user's own, or a search already made, is kept unless <paramref name="again"/>.</summary>
    public async Task FetchArtAsync(GameEntry entry, bool again)
    {
        if (!again && (entry.ArtIsMine || entry.ArtSearched)) return;
        try
        {
            var art = new SteamArt(ArtDir);
            string? cover;
            int? appId = entry.SteamAppId;
            if (appId is { } id) cover = await art.GetPortraitAsync(id, SteamLocator.FindSteamRoot());
            else (cover, appId) = await art.GetPortraitByNameAsync(entry.Name);
            entry.ArtSearched = true;
            if (cover is not null)
            {
                entry.ArtPath = cover;
                entry.ArtAppId = appId;
                entry.ArtIsMine = false;
            }
        }
        catch (Exception e) { Log.Log($"games: no art for {entry.Name}: {e.Message}"); }
        SaveGames();
    }

    private string ArtDir => Path.Combine(DataDir, "Art");

    /// <summary>Every launcher's games, off the UI thread: new ones are added at once, games that
    /// need their executable picked wait in PendingChoices.</summary>
    public Task<ScanResult> ScanAsync() => Task.Run(() =>
    {
        var sources = new List<IGameSource> { new EpicSource(), new XboxSource(), new FolderSource(Settings.ScanFolders) };
        if (SteamLocator.FindSteamRoot() is { } steam) sources.Insert(0, new SteamSource(steam));
        var result = GameScanner.ScanAll(sources, GamesNow());
        foreach (var found in result.New)
        {
            var entry = new GameEntry
            {
                Name = found.Name,
                ExePath = found.ExePath!,
                ProcessName = found.ProcessName!,
                SteamAppId = found.SteamAppId,
            };
            (entry.Launcher, _, entry.Category) = LauncherDetector.Detect(entry);
            _ = FetchArtAsync(AddGame(entry), false);
        }
        PendingChoices = result.NeedsChoice.ToList();
        foreach (var e in result.SourceErrors) Log.Log("scan: " + e);
        Log.Log($"scan: {result.New.Count} new, {result.NeedsChoice.Count} to choose, {result.AlreadyAdded.Count} already added");
        ScanCompleted?.Invoke(result);
        return result;
    });

    /// <summary>Steam's own playtime onto the games that came from Steam.</summary>
    public void ReadSteamPlaytime(bool save)
    {
        var play = SteamPlaytime.Read(SteamLocator.FindSteamRoot());
        var changed = false;
        lock (_gate)
            foreach (var g in Doc.Games)
            {
                if (g.SteamAppId is not { } id || !play.TryGetValue(id, out var p)) continue;
                if (g.SteamMinutes == p.Minutes && (p.LastPlayed is null || g.LastPlayedAt >= p.LastPlayed)) continue;
                g.SteamMinutes = p.Minutes;
                if (p.LastPlayed > (g.LastPlayedAt ?? DateTimeOffset.MinValue)) g.LastPlayedAt = p.LastPlayed;
                changed = true;
            }
        if (changed && save) SaveGames();
    }

    internal void SaveGames()
    {
        if (App.IsSnapshot || Docs.ReadOnly) return;
        try { lock (_gate) _games.Save(Doc); }
        catch (Exception e) { Log.Log("games: not saved: " + e.Message); }
    }

    // ---- the tick ----

    private void Tick()
    {
        // A slow tick is never overlapped by the next one.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var games = GamesNow();
            PinningLeftToNormalApp = Edition.BetaNumber > 0 && Proc.PidsOf("SPKRHQ").Any(p => p != Environment.ProcessId);
            var actions = PinningLeftToNormalApp ? [] : Engine.Tick(games);
            foreach (var a in actions) Log.Log("pin: " + Describe(a));

            var running = games.Where(g => g.ProcessName.Length > 0 && Proc.PidsOf(g.ProcessName).Count > 0).ToList();
            CountPlaytime(running);
            GameMode.Tick(Settings.GameMode && running.Count > 0, GameModeRules.Names(games.Select(g => g.ProcessName)),
                GameModeRules.Names(Settings.GameModeLeaveAlone), Settings.GameModeEfficiency);
            Ticked?.Invoke(actions);
        }
        catch (Exception e) { Log.Log("tick: " + e.Message); }
        finally { Volatile.Write(ref _ticking, 0); }
    }

    /// <summary>Every whole minute a game runs is counted onto it.</summary>
    private void CountPlaytime(IReadOnlyList<GameEntry> running)
    {
        var now = DateTime.UtcNow;
        var step = (now - _lastCount).TotalSeconds;
        _lastCount = now;
        if (running.Count == 0) { _countedSeconds = 0; return; }
        _countedSeconds += step;
        if (_countedSeconds < 60) return;
        _countedSeconds -= 60;
        lock (_gate)
            foreach (var g in running)
            {
                g.MinutesPlayed++;
                g.LastPlayedAt = DateTimeOffset.Now;
            }
        SaveGames();
    }

    /// <summary>The helper's sensor report as the telemetry reads it.</summary>
    private sealed class HelperSensors(SensorsFileSource file) : ICpuSensorSource
    {
        public CpuSensors Read() => file.Read()!;
    }
}
