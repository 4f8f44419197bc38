using System.Diagnostics;
using System.IO;

namespace SynoNia.Core.Games;

// Start a catalog game through its own launcher — Steam for AppID games, Epic
// for entries Epic owns — instead of running its exe straight off.
public static class GameLauncher
{
    // The launch target a catalog entry should go through: Steam for an AppID,
    // Epic when the entry is Epic's, otherwise its exe path. False when there
    // is none.
    public static bool TryGetLaunchTarget(GameEntry entry, out string target)
    {
        target = string.Empty;

        // An AppID always takes precedence, even over a recorded Epic launcher or EpicAppName.
        if (entry.SteamAppId is int appid && appid > 0)
        {
            target = $"steam://rungameid/{appid}";
            return true;
        }

        var (launcher, appName) = LauncherDetector.DetectLauncher(entry.ExePath, entry.SteamAppId);

        // The same precedence as Launch below; the two must stay in step or the shown target and
        // the real launch diverge.
        var launch = !string.IsNullOrWhiteSpace(entry.Launcher) ? entry.Launcher : launcher;
        var app = !string.IsNullOrWhiteSpace(entry.EpicAppName) ? entry.EpicAppName : appName;

        if (string.Equals(launch, "Epic Games", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(app))
        {
            target = $"com.epicgames.launcher://apps/{app}?action=launch&silent=true";
            return true;
        }

        // Unlike Launch, this does not check the file exists, so it can return true for a path
        // Launch rejects.
        if (!string.IsNullOrWhiteSpace(entry.ExePath))
        {
            target = entry.ExePath;
            return true;
        }

        return false;
    }

    // Starts the catalog game: through its launcher when it has one (Steam
    // AppID or an Epic install), otherwise by running the exe directly. False
    // with an error when nothing could be started.
    public static bool Launch(GameEntry entry, out string? error)
    {
        error = null;
        try
        {
            if (entry.SteamAppId is int appid && appid > 0)
            {
                // UseShellExecute is required for a URI scheme; without it Process.Start tries to
                // run the URI as a file.
                Process.Start(new ProcessStartInfo($"steam://rungameid/{appid}")
                    { UseShellExecute = true });
                return true;
            }

            var (launcher, appName) = LauncherDetector.DetectLauncher(entry.ExePath, entry.SteamAppId);

            // An explicit recorded launcher wins over detection — a user may
            // correct a mis-detected entry.
            var launch = !string.IsNullOrWhiteSpace(entry.Launcher) ? entry.Launcher : launcher;
            var app = !string.IsNullOrWhiteSpace(entry.EpicAppName) ? entry.EpicAppName : appName;

            if (string.Equals(launch, "Epic Games", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(app))
            {
                Process.Start(new ProcessStartInfo(
                    $"com.epicgames.launcher://apps/{app}?action=launch&silent=true")
                    { UseShellExecute = true });
                return true;
            }

            if (!string.IsNullOrWhiteSpace(entry.ExePath) && File.Exists(entry.ExePath))
            {
                // Working directory set to the exe's folder, since games often load data relative
                // to it.
                Process.Start(new ProcessStartInfo(entry.ExePath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(entry.ExePath) ?? ""
                });
                return true;
            }

            error = $"Executable not found: {entry.ExePath}";
            return false;
        }
        catch (Exception ex)
        {
            // Any start failure, including a missing protocol handler, ends here as false with the
            // message.
            error = ex.Message;
            return false;
        }
    }
}
