using SynoNia.Core.Storage;

namespace SynoNia.Storage
{
    /// <summary>
    /// Opens the settings database for a run.
    /// </summary>
    public static class DataStore
    {
        /// <summary>
        /// The settings for reading only: the same read a running app would do, with nothing
        /// written. Falls back to the .json files when the database is missing or will not open.
        /// </summary>
        public static IDocs OpenReadOnly(string dataDir)
        {
            string database = new DataLayout(dataDir).Database;
            if (File.Exists(database))
            {
                // Any failure to open, damaged or locked, falls back to the .json files; a
                // read-only run never repairs anything.
                try { return SettingsDb.Open(database, readOnly: true); }
                catch { /* read the .json files below */ }
            }
            return new FolderDocs(dataDir, readOnly: true);
        }

        /// <summary>
        /// Finds the database and the words that say what was done, making it safe first: the
        /// files are moved in, a damaged database is put away and put back from a copy, and a
        /// copy of today is written.
        /// </summary>
        public static Opened Open(string dataDir, Action<string> log)
        {
            var layout = new DataLayout(dataDir);

            DbMigration.Result migrated = DbMigration.Run(dataDir, log);
            // On failure the database may not exist, so the app runs on the same .json files the
            // move would have read.
            if (migrated.What == DbMigration.Outcome.Failed)
            {
                return new Opened(new FolderDocs(dataDir), "Your settings could not be moved into " +
                    "MELVITRA HQ's new settings file this time. Nothing is lost: MELVITRA HQ goes on with " +
                    "the old files and tries again at the next start.");
            }

            string? notice = null;
            SettingsDb? db = null;
            try
            {
                // A file that opens can still be damaged, so it is checked before it is used.
                db = SettingsDb.Open(layout.Database);
                if (!db.QuickCheck(out string problem))
                {
                    // The connection is closed before Restore moves the file, or the move could
                    // fail on an open file.
                    db.Dispose();
                    db = null;
                    notice = Restore(layout, problem, log);
                    db = SettingsDb.Open(layout.Database);
                }
            }
            catch (Exception ex)
            {
                // A database opened before the throw is closed before its file is moved away.
                db?.Dispose();
                log("settings: SPKRHQ.db could not be opened: " + ex.Message);
                try
                {
                    // Restore never leaves a damaged file in place, so this second open is either
                    // a healthy copy or a new file.
                    notice = Restore(layout, ex.Message, log);
                    db = SettingsDb.Open(layout.Database);
                }
                catch (Exception again)
                {
                    // Say it and go on with the .json files.
                    log("settings: no settings database this time, the app runs on .json files: " + again.Message);
                    return new Opened(new FolderDocs(dataDir), "MELVITRA HQ could not open its settings " +
                        "file this time. It starts with what it has and tries again at the next " +
                        "start; changes you make now may not be kept.");
                }
            }

            try
            {
                // A failed backup does not stop the start; the settings in use are already open.
                string? path = db.DailyBackup(layout.Backup);
                if (path is not null)
                {
                    log("settings: today's copy is Backup\\" + Path.GetFileName(path));
                }
            }
            catch (Exception ex)
            {
                log("settings: no copy in Backup today: " + ex.Message);
            }

            return new Opened(db, notice);
        }

        /// <summary>
        /// Keeps the damaged settings file in Backup and puts back a copy of the settings.
        /// </summary>
        /// <remarks>
        /// A damaged file is never a copy: it is moved to Backup, and the first copy of the
        /// database that is healthy is put back. If there is no copy that opens, the app makes
        /// a new settings file and says so.
        /// </remarks>
        private static string Restore(DataLayout layout, string problem, Action<string> log)
        {
            Directory.CreateDirectory(layout.Backup);
            // A stamp down to the second keeps two restores on one day from taking the same name.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            if (File.Exists(layout.Database))
            {
                File.Move(layout.Database, Path.Combine(layout.Backup, "SPKRHQ-damaged-" + stamp + ".db"));
            }

            // The side files go with the damaged database; left behind, they could be applied to
            // the copy put back.
            foreach (string extra in new[] { "-journal", "-wal", "-shm" })
            {
                if (File.Exists(layout.Database + extra))
                {
                    File.Move(layout.Database + extra, Path.Combine(
                        layout.Backup, "SPKRHQ-damaged-" + stamp + ".db" + extra));
                }
            }

            log($"settings: SPKRHQ.db was damaged ({problem}); kept as Backup\\SPKRHQ-damaged-{stamp}.db");

            // The first healthy copy in the order Backups returns is put back; damaged copies are
            // skipped, not removed.
            foreach (string copy in SettingsDb.Backups(layout.Backup))
            {
                if (SettingsDb.IsHealthy(copy, out string _))
                {
                    File.Copy(copy, layout.Database);
                    // For a copy named "SPKRHQ-20250101.db" this gives "20250101", the day shown
                    // in the message.
                    string day = Path.GetFileNameWithoutExtension(copy)["SPKRHQ-".Length..];
                    log("settings: the copy of " + day + " is put back");
                    return "Your settings file was damaged. MELVITRA HQ put back the copy of " + day +
                        "; anything you changed after that day has to be set again.";
                }
            }

            log("settings: there was no healthy copy to put back; fresh settings");
            return "Your settings file was damaged and there was no copy to put back, so MELVITRA HQ " +
                "starts with fresh settings. The damaged file is kept in the Backup folder.";
        }

        /// <summary>What <see cref="Open"/> found: the settings and, when there is one, what to
        /// say to whoever started the app.</summary>
        public sealed record Opened(IDocs Docs, string? Notice);
    }
}
