using System.Text;

namespace SynoNia.Core.Games;

// Which executable in an install folder actually is the game — and a warning
// when that guess is shaky.
//
// Ranking is by what UE5 ships: every cooked game is .../Binaries/Win64/
// <Game>-Win64-Shipping.exe; everything else in that list is a launcher,
// a CEF helper, a crash reporter or an anti-cheat. On top of that, the
// game's own name raises its EXE and a `-Shipping` naming outranks
// everything else.

public sealed record ExeCandidate(string Path, long SizeBytes, int Score);

public static class ExeResolver
{
    // *-Win64-Shipping.exe is the game itself in a cooked UE5 build; -Shipping
    // without the Win64 prefix is a non-UE or older game that still names the
    // binary after itself.
    // Launchers and one-offs — never the game.
    static readonly string[] Deny =
    {
        "crashreport", "crashhandler", "crashpad", "unitycrash", "webhelper",
        "setup", "redist", "vc_redist", "dxsetup", "install", "uninstall",
        "easyanticheat", "battleye", "beservice", "bootstrap", "updater",
        "helper", "benchmark", "sentry", "dotnet", "python", "node.exe", "7z",
        "cef", "start_protected_game",
    };

    // Directories that never hold the game's own binary.
    static readonly string[] SkipDirs =
    {
        "_commonredist", "redist", "engine\\extras", "support", "installer",
        "prerequisites", "thirdparty\\redist",
    };

    // Tools shipped inside a game: loaded by the game, never the game.
    // Unreal Engine Editor.exe is the motivating case — SteamLibrary's install
    // contains Engine\Binaries\Win64\UnrealEditor.exe, and without this entry
    // that editor was bundled under the game named UnrealEditor.
    static readonly string[] SideShow =
    {
        "server", "dedicated", "editor", "tool", "config", "launch_pad",
        "cleanup", "diagnostic", "report", "eac", "anticheat", "vrsetup",
    };

    // Files the game itself loads — an EXE sitting next to any of these is the
    // game's own. This is what separates the game from the UE engine editor
    // in the same folder, which says "editor" but doesn't load this engine.
    static readonly string[] GameNeighbours =
    {
        "steam_api64.dll", "steam_api.dll", "unityplayer.dll",
        "gameassembly.dll", "d3d12core.dll", "eossdk-win64-shipping.dll",
        "xgameruntime.dll",
    };

    public static string ProcessNameOf(string exePath)
        => Path.GetFileNameWithoutExtension(exePath);

    // Lowercased, letters and digits only — so "Hell Let Loose" still matches
    // the folder name "Hell_Let_Loose".
    public static string Squash(string text)
    {
        var sb = new StringBuilder();
        foreach (var ch in (text ?? "").ToLowerInvariant())
            if (char.IsLetterOrDigit(ch))
                sb.Append(ch);
        return sb.ToString();
    }

    static string[] Words(string text)
    {
        var raw = new List<string>();
        var cur = new StringBuilder();
        foreach (var ch in (text ?? "").ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) cur.Append(ch);
            else if (cur.Length > 0) { raw.Add(cur.ToString()); cur.Clear(); }
        }
        if (cur.Length > 0) raw.Add(cur.ToString());

        // Drop filler that appears in every exe name and never identifies a game.
        return raw.Where(w => w.Length > 2 &&
            w is not ("the" or "for" or "and" or "win" or "x64" or "exe")).ToArray();
    }

    // How strongly an EXE file name specifically identifies gameName — independent
    // of size, so the game's own exe can beat a valid but unrelated (and often
    // larger) exe.
    public static int NameScore(string gameName, string exePath)
    {
        if (string.IsNullOrWhiteSpace(gameName)) return 0;

        var exe = Squash(Path.GetFileNameWithoutExtension(exePath));
        var dir = Squash(Path.GetFileName(Path.GetDirectoryName(exePath) ?? ""));
        var game = Squash(gameName);

        // A name of only punctuation squashes to empty and scores 0 rather than matching
        // everything.
        if (exe.Length == 0 || game.Length == 0) return 0;

        int s = 0;
        if (exe == game) s += 220;
        else if (game.StartsWith(exe, StringComparison.Ordinal) && exe.Length >= 5) s += 170;       // eldenring ~ "Elden Ring"
        else if (exe.StartsWith(game, StringComparison.Ordinal)) s += 150;                          // helldivers2
        else if (exe.Contains(game) || (game.Contains(exe) && exe.Length >= 6)) s += 110;
        else
        {
            var words = Words(gameName);
            // Each filler-free word of three or more letters found in the exe adds 55, e.g. two
            // hits add 110.
            int hits = words.Count(w => exe.Contains(w));
            if (hits > 0) s += 55 * hits;
            // Initials of a multi-word name.
            if (words.Length >= 2)
            {
                var initials = string.Concat(words.Select(w => w[0]));
                if (initials.Length >= 2 && exe.Contains(initials)) s += 90;
            }
        }
        // Named after its own containing folder (…/Helldivers2/Binaries/Win64/…)
        if (dir.Length > 0 && dir == game) s += 20;
        return s;
    }

    // `gameName`, when known, raises the EXE named after the game.
    public static IReadOnlyList<ExeCandidate> Rank(
        IEnumerable<(string Path, long Size)> exes, string gameName = "")
    {
        var all = exes.ToList();
        var ranked = new List<ExeCandidate>();

        // Game that consumes the install's exes — an exe sitting next to one of
        // these files is the game's own, not a tool it ships. Cached per
        // directory because several exes usually share one folder.
        var neighbours = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        bool NextToTheGame(string path)
        {
            var dir = Path.GetDirectoryName(path);
            if (dir is null) return false;
            if (neighbours.TryGetValue(dir, out var known)) return known;

            bool found = false;
            // An unreadable directory counts as not next to the game, and that answer is cached
            // like a real one.
            try { found = GameNeighbours.Any(n => File.Exists(Path.Combine(dir, n))); }
            catch { }

            neighbours[dir] = found;
            return found;
        }

        foreach (var (path, size) in all)
        {
            var name = Path.GetFileName(path).ToLowerInvariant();
            var stem = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            var lower = path.ToLowerInvariant();
            int score = 0;

            if (name.EndsWith("-win64-shipping.exe")) score += 100;
            else if (name.EndsWith("-shipping.exe")) score += 60;
            if (lower.Contains("\\binaries\\win64\\")) score += 40;

            // Matched against the full file name with extension, so "node.exe" only hits a file
            // named exactly or ending that way.
            if (Deny.Any(d => name.Contains(d))) score -= 1000;
            if (SideShow.Any(d => stem.Contains(d))) score -= 400;
            // A launcher is only penalised when there is something else to pick; a lone launcher
            // exe keeps its score.
            if (name.Contains("launcher") && all.Count > 1) score -= 50;

            if (NextToTheGame(path)) score += 45;

            // Stubs: a real cooked EXE is megabytes.
            if (size < 400 * 1024) score -= 60;

            score += NameScore(gameName, path);

            // Larger loosely hints at the core binary, but never outranks shape.
            score += (int)Math.Min(200, size / (1024 * 1024));

            ranked.Add(new ExeCandidate(path, size, score));
        }

        // Equal scores fall back to size, larger first, so the order is deterministic for distinct
        // sizes.
        return ranked.OrderByDescending(c => c.Score)
                     .ThenByDescending(c => c.SizeBytes)
                     .ToList();
    }

    // Returns the candidate and whether the top pick deserves a second look.
    public static (ExeCandidate? Pick, bool Doubtful) Pick(IReadOnlyList<ExeCandidate> ranked)
    {
        // Deny costs 1000, so anything on that list always falls below this cut; a SideShow hit
        // (-400) can still pass if enough else scores.
        var viable = ranked.Where(c => c.Score > -500).ToList();
        if (viable.Count == 0) return (null, false);

        var top = viable[0];
        bool wasShipping = Path.GetFileName(top.Path).EndsWith(
            "-win64-shipping.exe", StringComparison.OrdinalIgnoreCase);

        // A -Shipping EXE is the game by construction; don't second-guess it.
        bool doubtful = !wasShipping && viable.Count > 1 && top.Score - viable[1].Score <= 8;
        return (top, doubtful);
    }

    // Walks the install dir without descending into noise, then ranks.
    public static IReadOnlyList<ExeCandidate> Scan(string installDir, string gameName = "")
    {
        var found = new List<(string, long)>();

        void Walk(string dir, int depth)
        {
            // Depth 0 is the install dir itself, so the walk reaches at most five levels below it;
            // anything deeper is never seen.
            if (depth > 5) return;
            IEnumerable<string> files, subs;
            try { files = Directory.EnumerateFiles(dir, "*.exe"); subs = Directory.EnumerateDirectories(dir); }
            catch { return; }

            foreach (var f in files)
            {
                try { found.Add((f, new FileInfo(f).Length)); } catch { }
            }
            foreach (var sub in subs)
            {
                // Relative path from the install dir, so a skip word in the install dir's own path
                // (say a library under "support") does not hide the whole game.
                var rel = sub[installDir.Length..].TrimStart('\\').ToLowerInvariant();
                if (SkipDirs.Any(s => rel.Contains(s))) continue;
                Walk(sub, depth + 1);
            }
        }

        Walk(installDir, 0);
        return Rank(found, gameName);
    }
}
