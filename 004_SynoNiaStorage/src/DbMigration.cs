using System.Text.Json;
using SynoNia.Core.Storage;

namespace SynoNia.Storage
{
    /// <summary>
    /// Turns the settings files into one database, the first time the app runs with it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each settings file read and written on its own is a separate chance to meet another
    /// app at the same moment. From here there is one file and one writer.</para>
    /// <para>
    /// Nothing is thrown away by this. What the files said is copied into the database and
    /// proved by reading it back; only then are they taken out of the folder, and they are
    /// kept in the Backup folder for a month.</para>
    /// </remarks>
    public static class DbMigration
    {
        /// <summary>How long the .json files are kept in Backup.</summary>
        public static readonly TimeSpan KeepJsonFor = TimeSpan.FromDays(30);

        /// <summary>What the migration found and what happened to it.</summary>
        public sealed record Result(Outcome What, IReadOnlyList<string> Imported, IReadOnlyList<string> SetAside, string? Problem);

        /// <summary>What the migration did.</summary>
        public enum Outcome
        {
            /// <summary>The database is already there.</summary>
            NothingToDo,

            /// <summary>No settings to move, and there is a database now, empty and waiting.</summary>
            Created,

            /// <summary>The settings are in SPKRHQ.db, and the .json files are in Backup.</summary>
            Imported,

            /// <summary>The move did not happen, and the .json files are still what the app uses. MELVITRA HQ tries again at the next start.</summary>
            Failed,
        }

        public static Result Run(string dataDir, Action<string> log)
        {
            var layout = new DataLayout(dataDir);
            string database = layout.Database;
            // The database is built under another name and only renamed when proved, so a stop
            // midway never leaves a half-filled SPKRHQ.db.
            string ready = database + ".new";

            var found = DocNames.All
                .Where(n => File.Exists(Path.Combine(dataDir, DocNames.FileName(n))))
                .ToList();

            // With the database in place it is the only source; .json files next to it are moved
            // aside, never read into it.
            if (File.Exists(database))
            {
                // A MELVITRA HQ that moved in and then stopped before the file-tidying (or one started
                // from an old copy in the next release) leaves .json files to be told about, once
                // instead of on every start.
                if (found.Count > 0)
                {
                    MoveJsonAside(dataDir, found, layout, log, "json-left-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                        "found next to the database (not used)");
                }

                // Old .json backups are cleared only on a start where the database already exists,
                // never during a move.
                RemoveOldJsonBackups(layout, log);
                return new Result(Outcome.NothingToDo, Array.Empty<string>(), Array.Empty<string>(), null);
            }

            try
            {
                if (File.Exists(ready))
                {
                    // A file left unfinished by an earlier move must not be added to in place of a
                    // fresh try: it would keep a settings file that then didn't open.
                    File.Delete(ready);
                }

                var toMove = new List<KeyValuePair<string, string>>();
                var setAside = new List<string>();
                foreach (string name in found)
                {
                    string text = File.ReadAllText(Path.Combine(dataDir, DocNames.FileName(name)));
                    // A file that does not parse is not moved in; it is kept as .bad and its
                    // settings are left out of the database.
                    if (IsJson(text))
                    {
                        toMove.Add(new KeyValuePair<string, string>(name, text));
                    }
                    else
                    {
                        setAside.Add(name);
                    }
                }

                // Opening a name with no file makes an empty database, so Created happens even
                // with no files to move.
                using (SettingsDb fresh = SettingsDb.Open(ready))
                {
                    if (toMove.Count > 0)
                    {
                        fresh.WriteAll(toMove);
                    }
                }

                // Gone into it and been read back the same way it was written, before any of the
                // .json files are given up.
                using (SettingsDb reopened = SettingsDb.Open(ready, readOnly: true))
                {
                    foreach ((string name, string text) in toMove)
                    {
                        // The exact text is compared, so any change in storage, even of spacing,
                        // counts as a failed move.
                        if (reopened.Read(name) != text)
                        {
                            throw new InvalidDataException("the " + name + " block did not come back the same");
                        }
                    }
                }

                // Only after this rename does the database exist; any throw before it leaves the
                // .json files in use.
                File.Move(ready, database);

                // The unreadable files are moved only once the database is in place, so a failed
                // move keeps them where they were.
                foreach (string name in setAside)
                {
                    Directory.CreateDirectory(layout.Backup);
                    File.Move(Path.Combine(dataDir, DocNames.FileName(name)),
                              Path.Combine(layout.Backup, DocNames.FileName(name) + ".bad"), overwrite: true);
                    log($"settings: {DocNames.FileName(name)} was not readable; kept as Backup\\{DocNames.FileName(name)}.bad");
                }

                if (toMove.Count > 0)
                {
                    // Moving the files here is the last step; a file that cannot move stays, and
                    // the next start moves it aside.
                    MoveJsonAside(dataDir, toMove.Select(t => t.Key).ToList(), layout, log, JsonBackupFolder, "moved into SPKRHQ.db");
                    log($"settings: {toMove.Count} settings files are now one database, SPKRHQ.db " +
                        $"({string.Join(", ", toMove.Select(t => t.Key))})");
                    return new Result(Outcome.Imported, toMove.Select(t => t.Key).ToList(), setAside, null);
                }

                log("settings: a new settings database, SPKRHQ.db");
                return new Result(Outcome.Created, Array.Empty<string>(), setAside, null);
            }
            catch (Exception ex)
            {
                // The settings are still in the .json files, so the app runs on them and tries
                // again at the next start.
                try { if (File.Exists(ready)) File.Delete(ready); } catch { }
                log("settings: the move into SPKRHQ.db failed, the .json files stay in use for now: " + ex.Message);
                return new Result(Outcome.Failed, Array.Empty<string>(), Array.Empty<string>(), ex.Message);
            }
        }

        /// <summary>The Backup folder the .json files go to once their settings are in
        /// SPKRHQ.db.</summary>
        public const string JsonBackupFolder = "json-2.0";

        private static bool IsJson(string text)
        {
            try
            {
                // The parsed document is only checked and then disposed; the text itself is what
                // is stored.
                JsonDocument.Parse(text).Dispose();
                return true;
            }
            catch (JsonException) { return false; }
        }

        private static void MoveJsonAside(string dataDir, IReadOnlyList<string> names,
            DataLayout layout, Action<string> log, string folderName, string why)
        {
            string place = Path.Combine(layout.Backup, folderName);
            Directory.CreateDirectory(place);
            foreach (string name in names)
            {
                string file = DocNames.FileName(name);
                try
                {
                    // Overwrite lets a second move on the same day replace what an earlier one put
                    // in the folder.
                    File.Move(Path.Combine(dataDir, file), Path.Combine(place, file), overwrite: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The file stays where it is; its settings are in the database already.
                    log($"settings: {file} could not go to Backup ({ex.Message})");
                }
            }

            // And the .bad files old MELVITRA HQs wrote beside them.
            foreach (string extra in new[] { "games.json.bad", "stream.json.bad" })
            {
                string from = Path.Combine(dataDir, extra);
                try
                {
                    if (File.Exists(from))
                    {
                        File.Move(from, Path.Combine(place, extra), overwrite: true);
                    }
                }
                catch { }
            }

            log($"settings: {String.Join(", ", names.Select(DocNames.FileName))} {why}; kept in Backup\\{folderName} for {KeepJsonFor.TotalDays:0} days");
        }

        /// <summary>A month, and then out: the settings themselves are in the database by then.</summary>
        private static void RemoveOldJsonBackups(DataLayout layout, Action<string> log)
        {
            if (!Directory.Exists(layout.Backup))
            {
                return;
            }

            // Only folders named json-* are removed, so damaged databases and daily copies in
            // Backup are left.
            foreach (string folder in Directory.GetDirectories(layout.Backup, "json-*"))
            {
                try
                {
                    // Age goes by the creation time of the folder; 30 days and a second old it is
                    // removed, exactly 30 days old it stays.
                    if (DateTime.UtcNow - Directory.GetCreationTimeUtc(folder) <= KeepJsonFor)
                    {
                        continue;
                    }

                    Directory.Delete(folder, recursive: true);
                    log($"settings: Backup\\{Path.GetFileName(folder)} is older than {KeepJsonFor.TotalDays:0} days and removed");
                }
                catch { /* tidied another time */ }
            }
        }
    }
}
