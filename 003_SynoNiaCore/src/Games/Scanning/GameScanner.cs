/*
 * Collects installed games from Epic manifest files and from the subfolders of chosen folders,
 * resolving each executable either from the manifest or through ExeResolver. GameScanner.ScanAll
 * runs every source, drops tools and entries with nothing to launch, and removes duplicates. It
 * then sorts the rest into games already added (matched by process name), games that still need an
 * executable picked, and new games.
 */
using SynoNia.Core.Games;

namespace SynoNia.Core.Games.Scanning;

/// <summary>One real game a scan found. Either <see cref="ExePath"/> is set and
/// we know the game's executable, or it is null and the user picks one of the
/// <see cref="Candidates"/>.</summary>
public sealed record DiscoveredGame(
    string Source,
    string Name,
    string InstallDir,
    string? ExePath,
    int? SteamAppId,
    bool Ambiguous,
    IReadOnlyList<ExeCandidate> Candidates)
{
    public string? ProcessName => ExePath is null ? null : ExeResolver.ProcessNameOf(ExePath);
}

/// <summary>Builds a result from an install directory, resolving its executable
/// the same way for every source.</summary>
public static class Discovery
{
    public static DiscoveredGame FromInstallDir(string source, string name, string installDir, int? steamAppId = null)
    {
        var candidates = ExeResolver.Scan(installDir, name);
        var (best, ambiguous) = ExeResolver.Pick(candidates);
        // Only candidates scoring above -500 are offered, at most eight, in the order Scan
        // returned them.
        var listed = candidates.Where(c => c.Score > -500).Take(8).ToList();
        return new(source, name, installDir, best?.Path, steamAppId, ambiguous, listed);
    }
}

/// <summary>Epic writes one small JSON file per installed game. Its
/// <c>LaunchExecutable</c> gives the game's executable relative to the install
/// location.</summary>
public sealed class EpicSource : IGameSource
{
    string manifestsDir;
    public EpicSource(string manifestsDir = @"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests")
        => this.manifestsDir = manifestsDir;

    public string Name => "Epic";

    public IReadOnlyList<DiscoveredGame> Scan()
    {
        // A missing manifest folder gives an empty result rather than an exception, so ScanAll
        // records no source error for it.
        if (!Directory.Exists(manifestsDir)) return Array.Empty<DiscoveredGame>();
        var found = new List<DiscoveredGame>();
        foreach (var file in Directory.EnumerateFiles(manifestsDir, "*.item"))
        {
            try
            {
                // A null result means the manifest was not a usable game. A read or parse
                // exception is swallowed here, per file.
                if (ParseManifest(File.ReadAllText(file)) is { } g) found.Add(g);
            }
            catch { /* one broken file must not hide the rest */ }
        }
        return found;
    }

    public static DiscoveredGame? ParseManifest(string json)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        string? Str(string key) => root.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() : null;

        var name = Str("DisplayName");
        var dir = Str("InstallLocation");
        var exe = Str("LaunchExecutable");
        // All three strings must be present and non-blank, or the manifest is ignored.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(exe)) return null;
        // Only an explicit false excludes the entry; a missing key or true keeps it.
        if (root.TryGetProperty("bIsApplication", out var isApp) && isApp.ValueKind == System.Text.Json.JsonValueKind.False) return null;

        var installDir = Path.GetFullPath(dir.Replace('/', '\\'));
        // Forward slashes become backslashes before combining. If LaunchExecutable is rooted,
        // Path.Combine returns it without the install directory.
        var path = Path.GetFullPath(Path.Combine(installDir, exe.Replace('/', '\\')));
        // The executable comes straight from the manifest, so an Epic game is never ambiguous and
        // carries no candidates.
        return new DiscoveredGame("Epic", name, installDir, path, null, false, Array.Empty<ExeCandidate>());
    }
}

public sealed class FolderSource : IGameSource
{
    IEnumerable<string> folders;
    public FolderSource(IEnumerable<string> folders) => this.folders = folders;
    public string Name => "Folders";

    public IReadOnlyList<DiscoveredGame> Scan()
    {
        var found = new List<DiscoveredGame>();
        // Folders that do not exist are skipped silently, and a root whose listing throws is
        // skipped too.
        foreach (var root in folders.Where(Directory.Exists))
        {
            IEnumerable<string> dirs;
            try { dirs = Directory.EnumerateDirectories(root); } catch { continue; }
            // Each immediate subfolder is treated as one game, named after the folder.
            foreach (var dir in dirs)
                found.Add(Discovery.FromInstallDir("Folder", Path.GetFileName(dir), dir));
        }
        return found;
    }
}

public sealed record ScanResult(
    IReadOnlyList<DiscoveredGame> New,
    IReadOnlyList<DiscoveredGame> NeedsChoice,
    IReadOnlyList<DiscoveredGame> AlreadyAdded,
    IReadOnlyList<string> SourceErrors);

public static class GameScanner
{
    static readonly string[] ToolWords =
        { "dedicated server", "soundtrack", " sdk", "redistributable", "benchmark",
          "mod tools", "editor", "server tool", " launcher" };

    public static bool IsTool(string name)
    {
        // Padding with spaces lets " sdk" and " launcher" match at the start or end of a name. For
        // example, "Game SDK" becomes " game sdk ", which contains " sdk", while "Mysdkgame" does
        // not match.
        var n = " " + name.ToLowerInvariant() + " ";
        return ToolWords.Any(w => n.Contains(w));
    }

    /// <summary>Runs every source, drops tools/duplicates, and splits the result
    /// into new games, games that need an executable picked, and games already added.</summary>
    public static ScanResult ScanAll(IEnumerable<IGameSource> sources, IReadOnlyList<GameEntry> existing)
    {
        var errors = new List<string>();
        var raw = new List<DiscoveredGame>();
        foreach (var s in sources)
        {
            // A source that throws adds "Name: message" to the errors, and the remaining sources
            // still run.
            try { raw.AddRange(s.Scan()); }
            catch (Exception e) { errors.Add($"{s.Name}: {e.Message}"); }
        }

        var have = new HashSet<string>(existing.Select(e => e.ProcessName), StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fresh = new List<DiscoveredGame>();
        var choice = new List<DiscoveredGame>();
        var already = new List<DiscoveredGame>();
        foreach (var g in raw)
        {
            if (IsTool(g.Name)) continue;
            // An entry with neither an executable nor any candidate has nothing to launch or
            // choose, so it is dropped.
            if (g.ExePath is null && g.Candidates.Count == 0) continue;
            // The deduplication key is the process name, or the install directory when no
            // executable is known. The first entry with a key wins, in source order.
            var key = g.ProcessName is { } p ? p : "dir:" + g.InstallDir;
            if (!seen.Add(key)) continue;
            // An entry without an executable has no process name, so it can never count as already
            // added; it goes to NeedsChoice.
            if (g.ProcessName is { } pn && have.Contains(pn)) already.Add(g);
            else if (g.ExePath is null) choice.Add(g);
            else fresh.Add(g);
        }
        return new(fresh, choice, already, errors);
    }
}
