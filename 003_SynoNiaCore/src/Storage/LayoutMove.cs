namespace SynoNia.Core.Storage;

/// <summary>
/// Puts the data folder in the layout of <see cref="DataLayout"/>: each folder of
/// <see cref="DataLayout.Moves"/> goes to its new place, and the junk goes. Safe to run on every
/// start; once done, it finds nothing to do.
/// </summary>
public static class LayoutMove
{
    /// <summary>How many folders were moved or removed, and how many are in use and wait for a later start.</summary>
    public sealed record Result(int Moved, int Waiting);

    /// <summary>
    /// <paramref name="onMoving"/> is given each folder before it moves, to end what works in it
    /// (the browsers), and says how many it ended.
    /// </summary>
    public static Result Run(string dataDir, Version current, Func<string, int>? onMoving, Action<string> log)
    {
        int moved = 0, waiting = 0;
        foreach (var (from, to) in DataLayout.Moves.Folders)
        {
            var source = Path.Combine(dataDir, from);
            if (!Directory.Exists(source)) continue;
            int ended = onMoving?.Invoke(source) ?? 0;
            // The ended browsers let go of their files a moment after they die.
            if (ended > 0) Thread.Sleep(1000);
            try
            {
                DataFolderMove.MoveInto(source, Path.Combine(dataDir, to));
                moved++;
                log($"tidy-up {current}: {from} is now {to}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                waiting++;
                log($"tidy-up {current}: {from} is in use, it moves at a later start ({ex.Message})");
            }
        }

        foreach (var junk in DataLayout.Moves.JunkFolders)
        {
            var dir = Path.Combine(dataDir, junk);
            if (!Directory.Exists(dir)) continue;
            onMoving?.Invoke(dir);
            try
            {
                Directory.Delete(dir, recursive: true);
                moved++;
                log($"tidy-up {current}: {junk} removed");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                waiting++;
                log($"tidy-up {current}: {junk} is in use, it goes at a later start ({ex.Message})");
            }
        }
        return new Result(moved, waiting);
    }
}
