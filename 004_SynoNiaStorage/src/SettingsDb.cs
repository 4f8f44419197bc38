/*
 * Stores each settings block as JSON text in one SQLite table, docs, keyed by name with a UTC save
 * time in round-trip form. Open creates the folder, file and table for writing, or for read-only
 * use requires an existing file that already has the table; every instance method then uses that
 * one connection under a lock, so calls from several threads run one at a time. When read-only,
 * writes are skipped silently, except WriteAll, which throws. It also makes a daily VACUUM INTO
 * copy with pruning, and runs integrity checks on the open connection or on any file path.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using SynoNia.Core;
using SynoNia.Core.Storage;

namespace SynoNia.Storage;

/// <summary>The settings database: table <c>docs</c> holds the text of every
/// settings block under its name. No foreign keys, nothing joined - sqlite is
/// only the way to write the text down.</summary>
public sealed class SettingsDb : IDocs
{
    private const int SchemaVersion = 1;

    private readonly SqliteConnection _db;
    /// <summary>
    /// Serialises all use of _db, Dispose included.
    /// </summary>
    private readonly object _gate = new();
    public string Path { get; }
    public bool ReadOnly { get; }

    private SettingsDb(string path, bool readOnly, SqliteConnection db)
    {
        Path = path;
        ReadOnly = readOnly;
        _db = db;
    }

    public static SettingsDb Open(string path, bool readOnly = false)
    {
        // Read-only never creates a file: a missing file throws before any connection is opened.
        if (readOnly && !File.Exists(path))
            throw new FileNotFoundException("no settings database", path);
        if (!readOnly)
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);

        // Pooling is off so that disposing the connection closes the file rather than keeping it
        // in a pool; DefaultTimeout is the command timeout in seconds.
        var bld = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 10,
        };
        var db = new SqliteConnection(bld.ToString());
        db.Open();

        try
        {
            // SQLite waits up to 10 seconds for a lock held by another connection before failing
            // as busy.
            Exec(db, "PRAGMA busy_timeout = 10000;");
            if (!readOnly)
            {
                // Rollback journal with full sync: each commit is on disk before the call returns,
                // and the journal file is removed after each transaction.
                Exec(db, """
                    PRAGMA journal_mode = DELETE;
                    PRAGMA synchronous = FULL;
                    """);
                // IF NOT EXISTS keeps the rows of an existing file when it is opened again.
                Exec(db, """
                    CREATE TABLE IF NOT EXISTS docs (
                        name  TEXT PRIMARY KEY,
                        json  TEXT NOT NULL,
                        saved TEXT NOT NULL);
                    """);
                Exec(db, $"PRAGMA user_version = {SchemaVersion};");
            }
            else if (!HasDocsTable(db))
            {
                throw new InvalidDataException("not a settings database");
            }
            return new SettingsDb(path, readOnly, db);
        }
        catch
        {
            // Any failure after the connection opened disposes it before rethrowing, so no
            // half-set-up connection stays open.
            db.Dispose();
            throw;
        }
    }

    public string? Read(string name)
    {
        lock (_gate)
        {
            using SqliteCommand cmd = Cmd("SELECT json FROM docs WHERE name = $n;", ("$n", name));
            // Gives null when no row has that name.
            return cmd.ExecuteScalar() as string;
        }
    }

    public DateTime? SavedUtc(string name)
    {
        lock (_gate)
        {
            using SqliteCommand cmd = Cmd("SELECT saved FROM docs WHERE name = $n;", ("$n", name));
            string? s = cmd.ExecuteScalar() as string;
            // Parses the round-trip "o" text that Write and WriteAll store, keeping its UTC kind;
            // a missing row or unparsable text gives null.
            return s is not null && DateTime.TryParse(s, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTime v) ? v : null;
        }
    }

    public IReadOnlyList<string> Names()
    {
        lock (_gate)
        {
            using SqliteCommand cmd = Cmd("SELECT name FROM docs ORDER BY name;");
            using SqliteDataReader r = cmd.ExecuteReader();
            var list = new List<string>();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        }
    }

    public void Write(string name, string json)
    {
        // A read-only instance ignores the write without an error.
        if (ReadOnly) return;
        // Upsert: a new name inserts a row, an existing name replaces its text and save time, so a
        // name never has two rows.
        lock (_gate)
        {
            using SqliteCommand cmd = Cmd("""
                INSERT INTO docs (name, json, saved) VALUES ($n, $j, $t)
                ON CONFLICT(name) DO UPDATE SET json = excluded.json, saved = excluded.saved;
                """, ("$n", name), ("$j", json), ("$t", DateTime.UtcNow.ToString("o")));
            cmd.ExecuteNonQuery();
        }
    }

    public void Delete(string name)
    {
        if (ReadOnly) return;
        lock (_gate)
        {
            using SqliteCommand cmd = Cmd("DELETE FROM docs WHERE name = $n;", ("$n", name));
            cmd.ExecuteNonQuery();
        }
    }

    public void SetAside(string name)
    {
        if (ReadOnly) return;
        lock (_gate)
        {
            using SqliteTransaction tx = _db.BeginTransaction();
            // Renames name to name.bad, first dropping any older .bad row so the rename cannot
            // collide on the primary key; both steps commit together. If name has no row, the old
            // .bad row is still deleted.
            using (SqliteCommand d = Cmd("DELETE FROM docs WHERE name = $b;", ("$b", name + ".bad")))
            {
                d.Transaction = tx;
                d.ExecuteNonQuery();
            }
            using (SqliteCommand m = Cmd("UPDATE docs SET name = $b WHERE name = $n;",
                     ("$b", name + ".bad"), ("$n", name)))
            {
                m.Transaction = tx;
                m.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>Writes all the blocks in one transaction, so a crash in the
    /// middle leaves none of them written.</summary>
    public void WriteAll(IEnumerable<KeyValuePair<string, string>> blocks)
    {
        if (ReadOnly) throw new InvalidOperationException("the settings database is open read-only");
        lock (_gate)
        {
            using SqliteTransaction tx = _db.BeginTransaction();
            // One timestamp for the whole batch, so every row written here shares the same save
            // time.
            string now = DateTime.UtcNow.ToString("o");
            // A name that appears twice in blocks ends with its later text, since the upsert
            // replaces the earlier one.
            foreach ((string name, string json) in blocks)
            {
                using SqliteCommand cmd = Cmd("""
                    INSERT INTO docs (name, json, saved) VALUES ($n, $j, $t)
                    ON CONFLICT(name) DO UPDATE SET json = excluded.json, saved = excluded.saved;
                    """, ("$n", name), ("$j", json), ("$t", now));
                cmd.Transaction = tx;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>Makes a copy of the database in folder with VACUUM INTO, at most
    /// one a day, and removes all but the newest <paramref name="keep"/> copies.</summary>
    public string? DailyBackup(string folder, int keep = 3)
    {
        Directory.CreateDirectory(folder);
        // The local date in the file name allows at most one copy per calendar day; a later call
        // that day finds dest, skips the copy, but still prunes.
        string dest = System.IO.Path.Combine(folder, $"SPKRHQ-{DateTime.Now:yyyy-MM-dd}.db");

        string? made = null;
        if (!File.Exists(dest))
        {
            lock (_gate)
            {
                using SqliteCommand cmd = Cmd("VACUUM INTO $f;", ("$f", dest));
                cmd.ExecuteNonQuery();
            }
            made = dest;
        }

        // Backups lists newest first, so Skip(keep) spares the keep newest: with keep 3 and five
        // copies, the two oldest are deleted. With keep 0 every copy goes, the one just made
        // included.
        foreach (string old in Backups(folder).Skip(keep))
        {
            try { File.Delete(old); } catch { /* still in use, try the next time */ }
        }
        return made;
    }

    public static IReadOnlyList<string> Backups(string folder)
    {
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        // Fixed-width year-month-day names sort by date as plain text, so descending ordinal order
        // puts the newest first.
        return Directory.GetFiles(folder, "SPKRHQ-????-??-??.db")
            .OrderByDescending(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>PRAGMA quick_check on the open database; on failure problem
    /// says what it found.</summary>
    public bool QuickCheck(out string? problem)
    {
        lock (_gate)
        {
            using SqliteCommand cmd = Cmd("PRAGMA quick_check;");
            // quick_check returns the single row "ok" when it finds nothing; otherwise the first
            // row describes the first problem found.
            string got = cmd.ExecuteScalar() as string ?? "";
            problem = got == "ok" ? null : "quick check: " + got;
            return problem is null;
        }
    }

    /// <summary>Can this file be read as a settings database at all.</summary>
    public static bool IsHealthy(string path, out string? problem)
    {
        problem = null;
        try
        {
            // Uses its own read-only connection, so it can check a file with no SettingsDb open on
            // it; any exception, such as a file that is not a database, becomes the problem text.
            var bld = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            using var db = new SqliteConnection(bld.ToString());
            db.Open();
            using SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = "PRAGMA quick_check;";
            string got = cmd.ExecuteScalar() as string ?? "";
            if (got != "ok") { problem = "quick check: " + got; return false; }
            if (!HasDocsTable(db)) { problem = "no table of settings"; return false; }
            return true;
        }
        catch (Exception ex) { problem = ex.Message; return false; }
    }

    public void Dispose()
    {
        // Taken under the lock, so disposal waits for a running call to finish.
        lock (_gate) _db.Dispose();
    }

    private static void Exec(SqliteConnection db, string sql)
    {
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static bool HasDocsTable(SqliteConnection db)
    {
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'docs';";
        // The count is 1 or 0, since each table name appears once in sqlite_master.
        return Convert.ToInt64(cmd.ExecuteScalar()) == 1;
    }

    private SqliteCommand Cmd(string sql, params (string name, object? value)[] args)
    {
        // Values are bound as named parameters, so block names and JSON never become part of the
        // SQL text; the caller disposes the command.
        SqliteCommand cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach ((string n, object? v) in args) cmd.Parameters.AddWithValue(n, v);
        return cmd;
    }
}
