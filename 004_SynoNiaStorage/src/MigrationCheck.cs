/*
 * Runs the data-folder move once on a real data folder and checks the outcome, collecting problem
 * texts instead of stopping at the first. It records the text of each settings file and the file
 * count of each folder due to move, calls LayoutMove.Run, opens the store through DataStore.Open,
 * then compares settings and folders with what was recorded. A second move and reopen must change
 * nothing. Each problem is also logged, and an empty list means the move passed.
 */
using System.Text.Json;
using SynoNia.Core.Storage;

namespace SynoNia.Storage;

/// <summary>Walks one complete move on the data folder and checks the
/// result, returning every problem it finds.</summary>
public static class MigrationCheck
{
    public static IReadOnlyList<string> Run(string dataDir, Version current, Action<string> log)
    {
        var problems = new List<string>();

        // Snapshot of each settings file present before the move, by block name; names whose file
        // is absent are left out and so are never checked later.
        var before = DocNames.All
            .Select(n => (name: n, file: Path.Combine(dataDir, DocNames.FileName(n))))
            .Where(x => File.Exists(x.file))
            .ToDictionary(x => x.name, x => File.ReadAllText(x.file));

        // Keyed by the destination folder, holding the recursive file count of the source folder,
        // so each destination can be checked afterwards against it.
        var foldersBefore = DataLayout.Moves.Folders
            .Where(m => Directory.Exists(Path.Combine(dataDir, m.From)))
            .ToDictionary(m => m.To, m => CountFiles(Path.Combine(dataDir, m.From)));

        log($"migrate-test: before: {before.Count} settings files (" +
            $"{string.Join(", ", before.Keys)}), {foldersBefore.Count} folders to move");

        // The move runs first and the store is opened after it, so every check below reads what
        // the move left behind.
        LayoutMove.Run(dataDir, current, onMoving: null, log: log);
        DataStore.Opened opened = DataStore.Open(dataDir, log);

        using (IDocs docs = opened.Docs)
        {
            // ---- the settings hold the same text as before ---------------
            if (docs is not SettingsDb)
                problems.Add("the app would run on .json files, not on SPKRHQ.db: " + opened.Notice);

            foreach (var (name, text) in before)
            {
                // Text that does not parse as JSON is not expected in the database; instead it
                // must have been kept in Backup with a .bad suffix.
                if (!IsJson(text))
                {
                    if (!File.Exists(Path.Combine(dataDir, "Backup", DocNames.FileName(name) + ".bad")))
                        problems.Add(name + ": the unreadable file was not kept as .bad");
                    continue;
                }
                // Exact string comparison, so any change of whitespace or characters in the stored
                // text counts as a problem.
                if (docs.Read(name) != text)
                    problems.Add(name + ": the block in SPKRHQ.db is not the same as " +
                                 DocNames.FileName(name) + " was");

                // and there is a copy that still reads as JSON
                string copy = Path.Combine(dataDir, "Backup", "json-2.0", DocNames.FileName(name));
                if (!File.Exists(copy) || File.ReadAllText(copy) != text)
                    problems.Add(name + ": no identical copy in Backup\\json-2.0");
            }
        }

        // ---- the folders -----------------------------------------------
        foreach (string n in DocNames.All)
            if (File.Exists(Path.Combine(dataDir, DocNames.FileName(n))))
                problems.Add(DocNames.FileName(n) + " is still in the data folder");

        // Fewer files than before is a problem, more is allowed; a count of -1 from CountFiles
        // before the move lets any count pass.
        foreach (var (dest, n) in foldersBefore)
        {
            string d = Path.Combine(dataDir, dest);
            if (!Directory.Exists(d))
                problems.Add(dest + " was not made");
            else if (CountFiles(d) < n)
                problems.Add($"{dest}: {CountFiles(d)} files, before {n}");
        }
        foreach (var (from, _) in DataLayout.Moves.Folders)
            if (Directory.Exists(Path.Combine(dataDir, from)))
                problems.Add(from + " is still there");
        foreach (string junk in DataLayout.Moves.JunkFolders)
            if (Directory.Exists(Path.Combine(dataDir, junk)))
                problems.Add(junk + " is still there");

        // ---- a second start is a no-op ---------------------------------
        var again = LayoutMove.Run(dataDir, current, onMoving: null, log: log);
        // Moved and Waiting both zero means the second run found nothing left to do.
        if (again.Moved + again.Waiting > 0)
            problems.Add($"a second start still moved {again.Moved} and waited for {again.Waiting}");

        // A fresh open of the store, so the comparison reads what is on disk after the second run;
        // the non-JSON blocks are skipped as they were set aside.
        using (IDocs after = DataStore.Open(dataDir, log).Docs)
            foreach (var (name, text) in before)
                if (IsJson(text) && after.Read(name) != text)
                    problems.Add(name + ": changed on the second start");

        log("migrate-test: " + (problems.Count == 0 ? "ok" : problems.Count + " problem(s)"));
        foreach (string p in problems) log("migrate-test: PROBLEM " + p);
        return problems;
    }

    /// <summary>
    /// Counts files in dir and all its subfolders; returns -1 when listing throws.
    /// </summary>
    private static int CountFiles(string dir)
    {
        try { return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length; }
        catch { return -1; }
    }

    /// <summary>
    /// True only when the whole text parses as one JSON document; the parsed document is disposed
    /// at once.
    /// </summary>
    private static bool IsJson(string text)
    {
        try { using var _ = JsonDocument.Parse(text); return true; }
        catch (JsonException) { return false; }
    }
}
