using System.Text.Json;
using System.Security.Principal;
using Microsoft.Win32;

namespace SynoNia.Core.Games.Scanning;

/// <summary>
/// Every subkey of a registry path that holds a non-empty string under a named value, as
/// (subkeyName, value). The seam the per-launcher sources share so they can be tested without a real
/// registry.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class Win32InstallRegistry : IInstallRegistry
{
    /// <summary>
    /// Opens HKLM only and returns an empty list, never throws, when the key is missing or access
    /// is refused. Values are trimmed, lose trailing slashes and use backslashes, so "D:/Games/X/"
    /// comes back as "D:\Games\X".
    /// </summary>
    public IReadOnlyList<(string Name, string Value)> SubKeysWithValue(string path, string valueName)
    {
        var found = new List<(string, string)>();
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(path);
            if (k is null) return found;
            foreach (var name in k.GetSubKeyNames())
            {
                try
                {
                    using var sub = k.OpenSubKey(name);
                    // Only string values count; a value that is not a string or is only whitespace
                    // is skipped.
                    if (sub?.GetValue(valueName) is string v && v.Trim().Length > 0)
                        found.Add((name, v.Trim().TrimEnd('\\', '/').Replace('/', '\\')));
                }
                catch { /* one unreadable subkey shouldn't hide the rest */ }
            }
        }
        catch { /* no access / no key -> nothing to report */ }
        return found;
    }
}

/// <summary>A registry-based game library: one source per launcher that records install dirs in
/// <c>HKLM\&lt;path&gt;</c>. Lists every directory under a value name that still exists.
/// </summary>
public sealed class RegistrySource : IGameSource
{
    string regPath, valueName;
    IInstallRegistry reg;
    string[]? skipKeys;       // launcher bookkeeping keys to leave out
    string? extraFolder;      // also enumerate this folder directly
    public RegistrySource(string sourceName, string regPath, string valueName, IInstallRegistry reg, string[]? skipKeys = null,
        string? extraFolder = null)
    { Name = sourceName; this.regPath = regPath; this.valueName = valueName; this.reg = reg; this.skipKeys = skipKeys; this.extraFolder = extraFolder; }
    public string Name { get; }
    /// <summary>
    /// Registry entries come first, so a folder found both in the registry and in the extra folder
    /// keeps its registry entry. The skip list and duplicate check compare ignoring case.
    /// </summary>
    public IReadOnlyList<DiscoveredGame> Scan()
    {
        var games = new List<DiscoveredGame>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // a folder reached two ways lists once

        foreach (var (subKey, raw) in reg.SubKeysWithValue(regPath, valueName))
        {
            if (skipKeys is not null && skipKeys.Contains(subKey, StringComparer.OrdinalIgnoreCase)) continue;
            // Normalised again here because the IInstallRegistry seam may hand back raw values
            // from a test double.
            var dir = raw.Replace('/', '\\').TrimEnd('\\');
            if (!Directory.Exists(dir) || !seen.Add(dir)) continue;   // path recorded but folder gone
            // The game's name is the last path segment, so "C:\Games\Foo" lists as "Foo".
            games.Add(Discovery.FromInstallDir(Name, Path.GetFileName(dir), dir));
        }

        // Folders in the extra library that the registry didn't already name.
        if (extraFolder is not null && Directory.Exists(extraFolder))
            foreach (var dir in Directory.EnumerateDirectories(extraFolder))
                if (seen.Add(dir)) games.Add(Discovery.FromInstallDir(Name, Path.GetFileName(dir), dir));

        return games;
    }
}

/// <summary>Steam libraries via libraryfolders.vdf (that module stays where it is; this is its adapter).</summary>
public sealed class SteamSource : IGameSource
{
    string steamRoot;
    public SteamSource(string steamRoot) => this.steamRoot = steamRoot;
    public string Name => "Steam";
    /// <summary>
    /// Each Steam game keeps its AppId; the exe choice is left to FromInstallDir, as with the other
    /// sources.
    /// </summary>
    public IReadOnlyList<DiscoveredGame> Scan()
        => SteamLibrary.Scan(steamRoot).Select(g => Discovery.FromInstallDir(Name, g.Name, g.InstallDir, g.AppId)).ToList();
}

/// <summary>
/// Xbox / Game Pass (PC side) games, which sit under
/// <c>&lt;drive&gt;:\XboxGames\&lt;GameName&gt;\Content</c>, not a Steam library.
///
/// Each folder under a root holds a <c>Content\MicrosoftGame.config</c> naming the executable
/// inside it, so we read the manifest instead of guessing which exe is the game.
///
/// Friendly name comes from the manifest's <c>ShellVisuals DefaultDisplayName</c>. Where that's
/// an unresolved <c>ms-resource:</c> reference we fall back to the folder name.
/// </summary>
public sealed class XboxSource : IGameSource
{
    IEnumerable<string>? roots;   // null = probe every fixed drive

    public XboxSource(IEnumerable<string>? roots = null) => this.roots = roots;

    public string Name => "Xbox";

    public IReadOnlyList<DiscoveredGame> Scan()
    {
        // Roots given explicitly replace drive probing entirely, even when the list is empty. The
        // probe only checks "<drive>:\XboxGames" on fixed drives.
        var contentRoots = (roots?.ToList()
            ?? DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => Path.Combine(d.RootDirectory.FullName, "XboxGames")).ToList())
            .Where(Directory.Exists);

        var found = new List<DiscoveredGame>();
        foreach (var root in contentRoots)
        {
            // one unreadable root must not lose the other drives
            IEnumerable<string> dirs;
            try { dirs = Directory.EnumerateDirectories(root); } catch { continue; }
            foreach (var dir in dirs)
            {
                var content = Path.Combine(dir, "Content");
                var manifest = Path.Combine(content, "MicrosoftGame.config");
                // A folder without a manifest is skipped and never guessed from.
                if (!File.Exists(manifest)) continue;
                try
                {
                    var g = ParseConfig(File.ReadAllText(manifest), content, Path.GetFileName(dir));
                    if (g is null) continue;
                    // The manifest may name an anti-cheat starter whose job is to start the real
                    // game: use the real binary instead when it can be found.
                    if (AntiCheatStarter.Is(g.ExePath))
                    {
                        // When the real binary can't be found, the starter stays as the exe rather
                        // than dropping the game.
                        var real = AntiCheatStarter.RealExe(g.ExePath, g.Name);
                        if (real is not null) g = g with { ExePath = real };
                    }
                    // A manifest that names a launcher: hand over to FromInstallDir, which knows
                    // how to pick the game beside it.
                    else if (Path.GetFileNameWithoutExtension(g.ExePath).Contains("launch", StringComparison.OrdinalIgnoreCase))
                    {
                        var handOver = Discovery.FromInstallDir("Xbox", g.Name, content);
                        // The handover is only used when it picks something other than the
                        // manifest's exe; otherwise the manifest's entry stands.
                        if (handOver.ExePath is not null && !handOver.ExePath.Equals(g.ExePath, StringComparison.OrdinalIgnoreCase))
                            g = handOver with { Name = g.Name };   // keep the manifest's friendly name
                    }
                    found.Add(g);
                }
                catch { /* one malformed manifest shouldn't lose the rest */ }
            }
        }
        return found;
    }

    /// <summary>
    /// XDocument.Parse throws on malformed XML, and callers rely on catching it. Elements are
    /// matched by local name so any namespace works. The first Executable with a non-blank Name
    /// wins.
    /// </summary>
    public static DiscoveredGame? ParseConfig(string xml, string contentDir, string fallbackName)
    {
        var doc = System.Xml.Linq.XDocument.Parse(xml);
        var exe = doc.Descendants().Where(e => e.Name.LocalName == "Executable")
            .Select(e => (string?)e.Attribute("Name")).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        if (exe is null) return null;                       // no executable named: nothing to run

        var display = doc.Descendants().Where(e => e.Name.LocalName == "ShellVisuals")
            .Select(e => (string?)e.Attribute("DefaultDisplayName")).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        if (display is null || display.StartsWith("ms-resource", StringComparison.OrdinalIgnoreCase))
            display = fallbackName;   // store resource string, not something to show a person

        // The exe path is relative to Content, so Name="bin\Game.exe" gives
        // "<Content>\bin\Game.exe".
        return new DiscoveredGame("Xbox", display, contentDir, Path.Combine(contentDir, exe), null, false, Array.Empty<ExeCandidate>());
    }
}
