namespace SynoNia.Core.Pinning;

/// <summary>
/// Started identifies the process instance along with Pid, so a recycled pid is not mistaken for
/// the old process.
/// </summary>
public sealed record RunningProcess(int Pid, string Name, long Started, ulong Mask, ulong SystemMask,
                                    bool CanChange, bool Windowed = false, int Parent = 0);

public interface IProcessTweaks
{
    /// <summary>Every interesting process, with its pid recycling-safe (start ticks).</summary>
    IReadOnlyList<RunningProcess> List();

    /// <summary>The same list; <paramref name="leaveClosed"/> are process names to leave closed.
    /// By default this falls back to <see cref="List()"/>.</summary>
    IReadOnlyList<RunningProcess> List(IReadOnlySet<string> leaveClosed) => List();

    /// <summary>
    /// Every change call takes the start ticks as well as the pid, so an implementation can refuse
    /// a process that has been replaced.
    /// </summary>
    bool SetCpus(int pid, long started, ulong mask);
    ulong CpusOf(int pid, long started);

    bool SetQuiet(int pid, long started, bool quiet);

    /// <summary>0 full, 1 below normal, 2 idle (good-citizen class).</summary>
    int GpuClass(int pid, long started);
    bool SetGpuClass(int pid, long started, int cls);
}

/// <summary>The inclusion policy, pure: which processes are left alone, which are moved off
/// the game's CPUs at full speed, and which are moved and made quiet.</summary>
public static class GameModeRules
{
    /// <summary>Never moved. Names are lowercase, no extension.</summary>
    static readonly HashSet<string> Never = new(StringComparer.Ordinal)
    {
        "explorer", "steam", "epicgameslauncher", "battle.net", "eadesktop", "eabackgroundservice",
        "galaxyclient", "upc", "ubisoftconnect", "riotclientservices", "riotclientux",
        "rockstarservice", "xboxpcapp", "gamingservices", "minecraftlauncher", "gameoverlayui",
        "gameoverlayui64", "nvidia overlay", "nvcontainer", "nvsphelper64", "amdrsserv",
        "radeonsoftware", "amd3dvcacheuser", "gamebar", "gamebarftserver", "xboxgamebarwidgets",
        "cmd", "powershell", "pwsh", "windowsterminal", "wt", "conhost", "openconsole",
        "dwm", "csrss", "winlogon", "sihost", "taskhostw", "ctfmon", "textinputhost",
        "startmenuexperiencehost", "shellexperiencehost", "searchhost", "runtimebroker",
        "applicationframehost", "lockapp", "systemsettings", "securityhealthsystray", "audiodg",
        "svchost", "fontdrvhost", "dllhost", "spkrhq", "spkrhqbeta", "spkrhqhelper",
    };

    static readonly string[] NeverStartingWith =
        { "easyanticheat", "beservice", "eaanticheat", "faceit", "vgc", "vgtray", "eosoverlayrenderer" };

    /// <summary>Moved, but kept at full speed (real-time audio/video/voice),
    /// plus anything named like voicemeeter.</summary>
    static readonly HashSet<string> FullSpeed = new(StringComparer.Ordinal)
    {
        "discord", "discordptb", "discordcanary", "teamspeak", "ts3client_win64", "teamspeak3",
        "mumble", "teams", "ms-teams", "zoom", "skype", "whatsapp", "telegram", "obs64", "obs32",
        "streamlabs obs", "xsplit.core", "ffmpeg", "presentmon", "spotify", "vlc", "foobar2000",
        "musicbee", "aimp", "itunes", "applemusic", "tidal", "deezer", "chrome", "msedge",
        "firefox", "brave", "opera", "opera_gx", "vivaldi", "msedgewebview2",
    };
    static readonly string[] FullSpeedStartingWith = { "voicemeeter" };

    /// <summary>
    /// Order matters: games, the user's leave-alone list and the built-in exclusions win over the
    /// full-speed list, so a name in both is left alone.
    /// </summary>
    public static GameModeAction Decide(string name, IReadOnlySet<string> games, IReadOnlySet<string> leaveAlone)
    {
        // Names are compared lowercase without ".exe", matching the form of the built-in sets and
        // of Names().
        var n = name.ToLowerInvariant();
        if (n.EndsWith(".exe", StringComparison.Ordinal)) n = n[..^4];

        // Prefix matching catches variants such as suffixed anti-cheat service names that an exact
        // set would miss.
        if (games.Contains(n) || leaveAlone.Contains(n) || Never.Contains(n) || StartsWithAny(n, NeverStartingWith))
            return GameModeAction.Leave;
        if (FullSpeed.Contains(n) || StartsWithAny(n, FullSpeedStartingWith))
            return GameModeAction.Move;
        // Anything not recognised is both moved and made quiet; this is the default for unknown
        // processes.
        return GameModeAction.MoveQuiet;
    }

    static bool StartsWithAny(string n, string[] starts)
    {
        foreach (var s in starts) if (n.StartsWith(s, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Normalises a user's list: lowercase, no .exe.</summary>
    public static HashSet<string> Names(IEnumerable<string> names) =>
        new(names.Select(x => x.Trim().ToLowerInvariant()).Select(x => x.EndsWith(".exe", StringComparison.Ordinal) ? x[..^4] : x)
                 .Where(x => x.Length > 0));
}

/// <summary>One entry: what changed for one process, so "Restore all" can undo exactly what
/// Game mode did and nothing it did not. Keyed by pid+start like everything else.</summary>
public sealed record GameModeChange(int Pid, long Started, string Name, ulong OldMask, ulong NewMask,
                                    bool Quiet, int GpuWas = -1);
