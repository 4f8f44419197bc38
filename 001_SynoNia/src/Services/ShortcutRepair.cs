using SynoNia.Core.Games;

namespace SynoNia.Services;

/// <summary>
/// Brings each game's launch facts up to date, in the background: a game whose exe sits in a
/// Steam library gets its Steam app id (Steam launching and Steam's playtime need it), and a game
/// without a launcher or category gets them as the library detects them.
/// </summary>
public static class ShortcutRepair
{
    public static void RunInBackground(AppServices s) => _ = Task.Run(() =>
    {
        try
        {
            var steam = SteamLibrary.Scan(SteamLocator.FindSteamRoot());
            var fixedCount = 0;
            foreach (var g in s.GamesNow())
            {
                var changed = false;
                if (g.SteamAppId is null && g.ExePath.Length > 0 && SteamLibrary.FindAppIdForPath(steam, g.ExePath) is { } id)
                {
                    g.SteamAppId = id;
                    changed = true;
                }
                if (g.Launcher.Length == 0 || changed)
                {
                    var (launcher, epic, category) = LauncherDetector.Detect(g);
                    g.Launcher = launcher;
                    g.EpicAppName ??= epic;
                    if (g.Category.Length == 0) g.Category = category;
                    changed = true;
                }
                if (changed) fixedCount++;
            }
            if (fixedCount == 0) return;
            s.SaveGames();
            s.Log.Log($"games: launch facts brought up to date for {fixedCount} game(s)");
        }
        catch (Exception e) { s.Log.Log("games: shortcut repair failed: " + e.Message); }
    });
}
