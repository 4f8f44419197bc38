namespace SynoNia.Core.Games;

using System.Text.Json;

/// <summary>
/// Figures out, from nothing but the exe's path, what launcher a game came from — and whether
/// it's a game at all.
///
/// Detection is path-shaped, deliberately: the places launchers put things are stable even
/// though their registry entries are not, and it works for games that were copied to a random
/// folder just as well as the ones that live where they look like they should.
/// </summary>
public static class LauncherDetector
{
    /// <summary>
    /// The exes that end up tracked because they were ON TOP, not because they're games.
    ///
    /// Exe name alone isn't enough — a game is allowed to be called anything — so known app
    /// folders back that up. Anything that doesn't look like an app stays a game, because the
    /// alternative hides titles nobody has a detector for yet.
    /// </summary>
    static readonly HashSet<string> KnownAppProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        // editors and IDEs
        "blender", "code", "devenv", "idea64", "rider64", "clion64", "pycharm64",
        "webstorm64", "obs64", "obs32", "obs", "resolve", "photoshop", "illustrator",
        "premiere", "afterfx", "lightroom", "cinema4d", "3dsmax", "maya", "unrealeditor",
        "unity", "figma", "freecad", "bambustudio", "mobaxterm",
        // comms and media, which also live under ProgramData and would otherwise look like games
        "discord", "spotify", "slack", "teams", "telegram", "signal",
        // launchers — they pass the path checks below and then win the launcher race,
        // which turns every Steam game into one and never writes the appid
        "steam", "epicgameslauncher",
    };

    /// <summary>
    /// Game or application — for the flat library's Category column, which drives the Games
    /// page's category filter and per-category counts.
    ///
    /// Process name is the deciding signal, because it's all the watcher has. Known app folders
    /// back it up for the exes where the process name isn't the tell — you can't safely call a
    /// running "launcher.exe" an application, so that one stays a game.
    /// </summary>
    public static string DetectCategory(string? processName, string exePath)
    {
        // The name is trimmed before lookup, so a padded " code " still counts as an application.
        if (!string.IsNullOrWhiteSpace(processName) && KnownAppProcesses.Contains(processName.Trim()))
            return "Application";

        if (!string.IsNullOrWhiteSpace(exePath))
        {
            // Slashes are normalised first so the backslash-delimited folder checks also match
            // forward-slash paths.
            var p = exePath.Replace('/', '\\');
            if (p.Contains("\\Adobe\\", StringComparison.OrdinalIgnoreCase)
                || p.Contains("\\Blender Foundation\\", StringComparison.OrdinalIgnoreCase)
                || p.Contains("\\Microsoft Visual Studio\\", StringComparison.OrdinalIgnoreCase)
                || p.Contains("\\JetBrains\\", StringComparison.OrdinalIgnoreCase)
                || p.Contains("\\Blackmagic Design\\", StringComparison.OrdinalIgnoreCase))
                return "Application";
        }
        // Any name or folder not listed falls through to Game, including an empty or null process
        // name.
        return "Game"; // the default, and the shape a Pinner breakdown expects
    }

    /// <summary>What the Library grid and row both show — everything that isn't Steam or Standalone
    /// is "some other launcher", never an empty column. `SteamAppId` is checked separately because
    /// a Steam game can run from anywhere.</summary>
    public static (string Launcher, string? EpicSlug, string Category) Detect(GameEntry entry)
    {
        var (launcher, epicSlug) = DetectLauncher(entry.ExePath, entry.SteamAppId);
        var category = DetectCategory(entry.ProcessName, entry.ExePath);
        return (launcher, epicSlug, category);
    }

    /// <summary>The launcher a game came from, for the flat library.</summary>
    public static (string Launcher, string? EpicSlug) DetectLauncher(string exePath, int? steamAppId)
    {
        // A known app id decides Steam before any path check, since the exe may live outside
        // steamapps.
        if (steamAppId is > 0) return ("Steam", null);
        if (string.IsNullOrWhiteSpace(exePath)) return ("Standalone", null);

        var p = exePath.Replace('/', '\\');

        // Steam is checked before Epic, so a steamapps path never pays for the Epic manifest scan.
        if (p.Contains("\\steamapps\\", StringComparison.OrdinalIgnoreCase))
            return ("Steam", null);

        var (epic, slug) = CheckEpic(p);
        if (epic) return ("Epic Games", slug);

        // WindowsApps also holds Store apps that are not games; this only names the launcher,
        // category is decided elsewhere.
        if (p.Contains("\\XboxGames\\", StringComparison.OrdinalIgnoreCase)
            || p.Contains("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase))
            return ("Xbox", null);

        if (p.Contains("\\Ubisoft\\", StringComparison.OrdinalIgnoreCase))
            return ("Ubisoft", null);

        if (p.Contains("\\EA Games\\", StringComparison.OrdinalIgnoreCase)
            || p.Contains("\\Origin Games\\", StringComparison.OrdinalIgnoreCase)
            || p.Contains("\\Electronic Arts\\", StringComparison.OrdinalIgnoreCase))
            return ("EA", null);

        if (p.Contains("\\Battle.net\\", StringComparison.OrdinalIgnoreCase))
            return ("Battle.net", null);

        if (p.Contains("\\GOG Galaxy\\", StringComparison.OrdinalIgnoreCase)
            || p.Contains("\\GOG Games\\", StringComparison.OrdinalIgnoreCase))
            return ("GOG", null);

        // Paths matching no launcher folder count as Standalone, so the column is never empty.
        return ("Standalone", null);
    }

    /// <summary>"F:\Games\..." -> "F: Drive". Standalone titles live wherever they were unzipped,
    /// so on a machine with a second drive the grouping by drive is what keeps them findable.</summary>
    public static string GetDriveLabel(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return "Other";
        try
        {
            // GetPathRoot can return an empty root for a relative path, which then falls back to
            // "Other".
            var root = Path.GetPathRoot(exePath);
            if (!string.IsNullOrWhiteSpace(root))
                return $"{root.TrimEnd('\\', '/').ToUpperInvariant()} Drive";
        }
        catch { }
        return "Other";
    }

    static (bool IsEpic, string? Slug) CheckEpic(string fullExePath)
    {
        // The manifests are the authority — they say where each Epic game actually lives,
        // which survives both drive moves and the "no Epic folder in the path" case.
        var manifestDir = @"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests";
        // Every call re-reads all manifests; nothing is cached between calls.
        if (Directory.Exists(manifestDir))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(manifestDir, "*.item"))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(file));
                        var root = doc.RootElement;

                        var install = Str(root, "InstallLocation");
                        var launch  = Str(root, "LaunchExecutable");
                        var appName = Str(root, "AppName");

                        if (!string.IsNullOrWhiteSpace(install) && !string.IsNullOrWhiteSpace(launch))
                        {
                            // Manifests may use forward slashes, so both parts are normalised
                            // before combining.
                            var full = Path.Combine(install.Replace('/', '\\'), launch.Replace('/', '\\'));
                            // The prefix test accepts any exe under the install folder, not only
                            // the declared launch executable.
                            if (string.Equals(Path.GetFullPath(full), fullExePath, StringComparison.OrdinalIgnoreCase)
                                || fullExePath.StartsWith(Path.GetFullPath(install.Replace('/', '\\')),
                                                          StringComparison.OrdinalIgnoreCase))
                                return (true, appName);
                        }
                    }
                    catch { /* tolerant of malformed vendor files */ }
                }
            }
            catch { }
        }

        // A copied install (archived, or moved off-drive) has no manifest, but it still
        // names its launcher in the path.
        if (fullExePath.Contains("\\Epic Games\\", StringComparison.OrdinalIgnoreCase))
            return (true, null);

        // Reached when no manifest matches and the path has no Epic Games folder.
        return (false, null);
    }

    /// <summary>
    /// Returns null for a missing key or a non-string value, so numeric fields never throw here.
    /// </summary>
    static string? Str(JsonElement root, string key) =>
        root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
