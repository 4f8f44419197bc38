namespace SynoNia.Core.Games.Scanning;

/// <summary>
/// The small anti-cheat starters some manifests name instead of the game: they only start the
/// real binary that sits beside them.
/// </summary>
public static class AntiCheatStarter
{
    // The same starter names ExeResolver never takes for the game.
    static readonly string[] Names = { "start_protected_game", "easyanticheat", "battleye" };

    /// <summary>True when the exe's file name is an anti-cheat starter.</summary>
    public static bool Is(string exe)
    {
        var name = Path.GetFileName(exe).ToLowerInvariant();
        return Names.Any(n => name.Contains(n));
    }

    /// <summary>
    /// The game the starter starts: the best-ranked exe in and below the starter's folder, or null
    /// when nothing there is taken for the game.
    /// </summary>
    public static string? RealExe(string exe, string gameName)
    {
        var dir = Path.GetDirectoryName(exe);
        if (string.IsNullOrEmpty(dir)) return null;
        var (pick, _) = ExeResolver.Pick(ExeResolver.Scan(dir, gameName));
        return pick is null || pick.Path.Equals(exe, StringComparison.OrdinalIgnoreCase) ? null : pick.Path;
    }
}
