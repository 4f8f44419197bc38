namespace SynoNia.Core.Storage;

/// <summary>Moves a whole data folder to where it now belongs.</summary>
public static class DataFolderMove
{
    /// <summary>
    /// Moves <paramref name="from"/> to <paramref name="to"/>, or into it when it is already
    /// there. Browsers still working out of the old folder are ended, and a folder still in use
    /// is tried again until <paramref name="timeout"/>; after that the move waits for the next
    /// start. <paramref name="stillRunning"/>, when given, tells of an older copy of the app
    /// still using the folder, and is waited out within the same time. True when the old folder
    /// is gone.
    /// </summary>
    public static bool Run(string from, string to, Func<string, int> endBrowsers, Func<bool>? stillRunning,
        TimeSpan timeout, Action<string> log)
    {
        if (!Directory.Exists(from)) return true;
        var until = DateTime.UtcNow + timeout;
        while (stillRunning?.Invoke() == true && DateTime.UtcNow < until) Thread.Sleep(500);

        while (true)
        {
            int ended = endBrowsers(from);
            if (ended > 0) log($"data folder: {ended} browser(s) still working in {from} were ended");
            try
            {
                MoveInto(from, to);
                log($"data folder: {from} moved to {to}");
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (DateTime.UtcNow >= until)
                {
                    // What moved stays moved; the rest follows at the next start.
                    log($"data folder: {from} is still in use and moves at the next start ({ex.Message})");
                    return false;
                }
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Renames <paramref name="from"/> to <paramref name="to"/>; when <paramref name="to"/>
    /// exists, moves in each file it does not have yet (its own copy wins, being the one in use)
    /// and removes <paramref name="from"/>. Throws on a file that cannot move; what moved stays.
    /// </summary>
    internal static void MoveInto(string from, string to)
    {
        if (!Directory.Exists(to))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(to))!);
            Directory.Move(from, to);
            return;
        }
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            if (File.Exists(target)) { File.Delete(file); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(file, target);
        }
        Directory.Delete(from, recursive: true);
    }
}
