namespace SynoNia.Core.Games;

using System.Text.RegularExpressions;

/// <summary>A game installed through Steam, and the folder it lives in.</summary>
public sealed record SteamGame(int AppId, string Name, string InstallDir);

/// <summary>
/// Reads Steam's own install records, so a game's folder comes from Steam itself.
///
/// Deriving games from Steam's ACF manifests means each installed game appears exactly once,
/// with its own install dir, and the exe beside it is its own.
/// </summary>
public static class SteamLibrary
{
    /// <summary>"App" entries that aren't games, and would otherwise be the first thing to appear
    /// after a big Steam update.</summary>
    static readonly HashSet<int> Skip = new()
    {
        228980, // Steamworks Common Redistributables — prereq, never pinned
    };

    /// <summary>
    /// Only the "path" values are read; the rest of the vdf structure is ignored.
    /// </summary>
    static readonly Regex PathLine = new(@"""path""\s+""([^""]+)""", RegexOptions.Compiled);

    /// <summary>Every library folder registered in libraryfolders.vdf. Pure, so it's testable
    /// without a Steam install.</summary>
    public static IReadOnlyList<string> ParseLibraryPaths(string vdf) =>
        PathLine.Matches(vdf)
            .Select(m => m.Groups[1].Value.Replace(@"\\", @"\"))       // VDF escapes the backslash
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>One appmanifest_*.acf: flat "key"  "value" pairs, the only nesting is the ignored
    /// InstalledDepots block. Returns null when the appid or install dir can't be read.</summary>
    public static SteamGame? ParseManifest(string acf, string libraryPath)
    {
        // Each Kv match takes the first occurrence, so a key nested later in the file cannot
        // override the top-level one.
        var id   = Kv("appid").Match(acf);
        var name = Kv("name").Match(acf);
        var dir  = Kv("installdir").Match(acf);
        // A missing name is tolerated and falls back to the install dir name.
        if (!id.Success || !dir.Success) return null;
        if (!int.TryParse(id.Groups[1].Value, out var appId)) return null;
        var install = Path.Combine(libraryPath, "steamapps", "common", dir.Groups[1].Value);
        return new SteamGame(appId,
            name.Success ? name.Groups[1].Value : dir.Groups[1].Value,
            install);
    }

    static Regex Kv(string key) =>
        new("\"" + key + "\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);

    /// <summary>Enumerates every installed Steam game across all library folders. Empty when Steam
    /// isn't installed or the vdf is missing — callers fall through to the process watcher.</summary>
    public static IReadOnlyList<SteamGame> Scan(string? steamRoot)
    {
        if (string.IsNullOrEmpty(steamRoot)) return Array.Empty<SteamGame>();
        var vdf = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        // Older Steam installs keep the vdf under config, so that is tried second.
        if (!File.Exists(vdf)) vdf = Path.Combine(steamRoot, "config", "libraryfolders.vdf");
        if (!File.Exists(vdf)) return Array.Empty<SteamGame>();

        var results = new List<SteamGame>();
        foreach (var lib in ParseLibraryPaths(File.ReadAllText(vdf)))
        {
            var appsDir = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(appsDir)) continue;
            foreach (var acf in Directory.EnumerateFiles(appsDir, "appmanifest_*.acf"))
            {
                SteamGame? g;
                try { g = ParseManifest(File.ReadAllText(acf), lib); }
                catch { continue; }                 // one corrupt file shouldn't sink the scan
                // Manifests whose appid is in Skip never appear, even when installed.
                if (g is null || Skip.Contains(g.AppId)) continue;
                // A cancelled download leaves a manifest behind with no files
                // to run. Better honestly absent than quietly dead.
                if (!Directory.Exists(g.InstallDir)) continue;
                results.Add(g);
            }
        }
        // Sorted by name so the list is stable across library folder order.
        return results.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The Steam app that owns this exe, or null.</summary>
    public static int? FindAppIdForPath(IEnumerable<SteamGame> games, string exePath)
    {
        var full = Path.GetFullPath(exePath);
        return games
            .Where(g => full.StartsWith(Path.GetFullPath(g.InstallDir).TrimEnd('\\') + '\\',
                                        StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(g => g.InstallDir.Length)   // most specific wins if dirs nest
            .Select(g => (int?)g.AppId)
            .FirstOrDefault();
    }
}
