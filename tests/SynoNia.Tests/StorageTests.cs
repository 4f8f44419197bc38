/*
 * Checks the settings storage against a fresh temporary folder for each test. The cases cover
 * opening a database store, recovering a damaged database from its backup copy, and moving loose
 * JSON documents into the database. They also cover tidying old folder layouts, reading JSON files
 * when no database exists, copying settings for a beta, and moving a legacy data folder. Each test
 * builds the folder contents it needs, runs the store code, then checks the files on disk and the
 * documents read back, often through a read-only opening. The _log list only collects messages
 * handed to the code under test, and no assertion reads it.
 */
using System.Text.Json.Nodes;
using SynoNia.Core.Games;
using SynoNia.Core.Storage;
using SynoNia.Storage;

namespace SynoNia.Tests;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from its own empty folder,
    /// which Dispose deletes recursively with the database, backups and moved folders inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("synonia-storage-").FullName;
    private readonly List<string> _log = [];

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Places a loose document under the name the store uses on disk; the assertions read these
    /// back as settings.json, games.json and so on.
    /// </summary>
    private void Json(string name, string text) => File.WriteAllText(Path.Combine(_dir, DocNames.FileName(name)), text);

    [Fact]
    public void ANewFolderGetsAnEmptyDatabaseAndTodaysCopy()
    {
        // On an empty folder, Open gives a database store, no notice, and null for a document that
        // was never written.
        var opened = DataStore.Open(_dir, _log.Add);
        using (opened.Docs)
        {
            Assert.IsType<SettingsDb>(opened.Docs);
            Assert.Null(opened.Notice);
            Assert.Null(opened.Docs.Read("settings"));
            opened.Docs.Write("settings", "{\"a\":1}");
        }
        // After this first session the backup folder holds exactly one copy, and a read-only
        // reopening sees the written document.
        Assert.Single(SettingsDb.Backups(new DataLayout(_dir).Backup));
        using var again = DataStore.OpenReadOnly(_dir);
        Assert.IsType<SettingsDb>(again);
        Assert.Equal("{\"a\":1}", again.Read("settings"));
    }

    [Fact]
    public void ADamagedDatabaseIsPutAwayAndTheDailyCopyPutBack()
    {
        Json("settings", "{\"Theme\":\"Dark\"}");
        // The first open moves the settings JSON into the database and leaves the backup copy that
        // the recovery below relies on.
        DataStore.Open(_dir, _log.Add).Docs.Dispose();
        var layout = new DataLayout(_dir);
        // Plain text in place of the database file makes it unreadable on the next open.
        File.WriteAllText(layout.Database, "not a database");

        var opened = DataStore.Open(_dir, _log.Add);
        using (opened.Docs)
        {
            // The settings come back from the backup copy, and the notice tells the user that a
            // copy was put back.
            Assert.Equal("{\"Theme\":\"Dark\"}", opened.Docs.Read("settings"));
            Assert.Contains("put back the copy of", opened.Notice);
        }
        // The damaged file is not deleted; it is kept in the backup folder under a name matching
        // the damaged-* pattern.
        Assert.Single(Directory.GetFiles(layout.Backup, "SPKRHQ-damaged-*.db"));
    }

    [Fact]
    public void TheJsonFilesMoveInWithACopyKeptAndTheUnreadableOneKeptAsBad()
    {
        // The settings text keeps newlines and indentation, so the checks below show the file is
        // kept byte for byte rather than written out again.
        const string settings = "{\n  \"Theme\": \"Dark\"\n}", games = "{\"SchemaVersion\":1,\"Games\":[]}";
        Json("settings", settings);
        Json("games", games);
        // Not valid JSON, so this document cannot move into the database.
        Json("stream", "{ not json");

        var opened = DataStore.Open(_dir, _log.Add);
        opened.Docs.Dispose();

        var backup = new DataLayout(_dir).Backup;
        // Readable files are kept as they were in the JSON backup folder, the unreadable one goes
        // to the backup root with .bad appended, and no .json file stays in the data folder.
        Assert.Equal(settings, File.ReadAllText(Path.Combine(backup, DbMigration.JsonBackupFolder, "settings.json")));
        Assert.Equal(games, File.ReadAllText(Path.Combine(backup, DbMigration.JsonBackupFolder, "games.json")));
        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(backup, "stream.json.bad")));
        Assert.Empty(Directory.GetFiles(_dir, "*.json"));

        using var docs = DataStore.OpenReadOnly(_dir);
        // The read-only opening returns the stored text unchanged and null for the document that
        // never moved; a write through it is ignored.
        Assert.True(docs.ReadOnly);
        Assert.Equal(settings, docs.Read("settings"));
        Assert.Equal(games, docs.Read("games"));
        Assert.Null(docs.Read("stream"));
        docs.Write("settings", "{}");
        Assert.Equal(settings, docs.Read("settings"));
    }

    [Fact]
    public void AMigrationCheckOnAMadeDataFolderFindsNothingAndASecondTidyMovesNothing()
    {
        Json("settings", "{\"Theme\":\"Dark\"}");
        Json("studio", "{\"Scenes\":[]}");
        Json("checkup", "oops");
        // One old folder moves to a place that is new, another into one that is already there.
        var (from, to) = DataLayout.Moves.Folders[0];
        // A file inside a nested folder shows that the whole tree moves, not just the top folder.
        Directory.CreateDirectory(Path.Combine(_dir, from, "Default"));
        File.WriteAllText(Path.Combine(_dir, from, "Default", "Cookies"), "c");
        var (from2, to2) = DataLayout.Moves.Folders[1];
        Directory.CreateDirectory(Path.Combine(_dir, from2));
        File.WriteAllText(Path.Combine(_dir, from2, "Local State"), "old");
        File.WriteAllText(Path.Combine(_dir, from2, "Preferences"), "p");
        // This target already has its own Local State, which must win over the old one.
        Directory.CreateDirectory(Path.Combine(_dir, to2));
        File.WriteAllText(Path.Combine(_dir, to2, "Local State"), "in use");
        // A junk folder is present as well, and the check must still report no problems.
        Directory.CreateDirectory(Path.Combine(_dir, DataLayout.Moves.JunkFolders[0]));

        // Run returns a list of problems; an empty list here is expected alongside every move
        // checked below.
        Assert.Empty(MigrationCheck.Run(_dir, new Version(2, 0, 0), _log.Add));

        // The new place receives the whole tree; in the place that already existed, its own file
        // is kept and only the missing one is moved in.
        Assert.Equal("c", File.ReadAllText(Path.Combine(_dir, to, "Default", "Cookies")));
        Assert.Equal("in use", File.ReadAllText(Path.Combine(_dir, to2, "Local State")));
        Assert.Equal("p", File.ReadAllText(Path.Combine(_dir, to2, "Preferences")));
        // A second layout move afterwards finds nothing left to do, giving zero in both counts.
        Assert.Equal(new LayoutMove.Result(0, 0), LayoutMove.Run(_dir, new Version(2, 0, 0), null, _log.Add));
    }

    [Fact]
    public void AMigrationCheckReportsAFolderItCouldNotMake()
    {
        var (from, to) = DataLayout.Moves.Folders[0];
        Directory.CreateDirectory(Path.Combine(_dir, from));
        File.WriteAllText(Path.Combine(_dir, from, "Cookies"), "c");
        // A file where the new folder's parent goes.
        File.WriteAllText(Path.Combine(_dir, Path.GetDirectoryName(to)!), "");

        // Rather than throwing, the check lists the folder it could not make by its target name.
        Assert.Contains(to + " was not made", MigrationCheck.Run(_dir, new Version(2, 0, 0), _log.Add));
    }

    [Fact]
    public void WithoutADatabaseTheGamesAreReadAndWrittenAsJsonFiles()
    {
        Json("settings", "{\"a\":1}");
        // With only JSON files and no database, the read-only opening reads the folder itself.
        using (var readOnly = DataStore.OpenReadOnly(_dir))
        {
            Assert.IsType<FolderDocs>(readOnly);
            Assert.Equal("{\"a\":1}", readOnly.Read("settings"));
            readOnly.Write("settings", "{}");
        }
        // The write was ignored: the file keeps its text, and no database file appears.
        Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(_dir, "settings.json")));
        Assert.False(File.Exists(new DataLayout(_dir).Database));

        // A games file that does not read is set aside, and the next save starts it afresh.
        Json("games", "{ broken");
        // GameStore works on one file path, without the database.
        var store = new GameStore(Path.Combine(_dir, "games.json"));
        Assert.Empty(store.Load().Games);
        Assert.NotNull(store.LastLoadError);
        // Loading returns an empty list and records an error, and the broken text is kept beside
        // the file with .bad appended.
        Assert.Equal("{ broken", File.ReadAllText(Path.Combine(_dir, "games.json.bad")));
        store.Save(new GameStore.Document { SchemaVersion = 2 });
        // Saving writes a fresh file, so the next load reads it and clears the error.
        Assert.Equal(2, store.Load().SchemaVersion);
        Assert.Null(store.LastLoadError);
    }

    [Fact]
    public void ABetaGetsACopyOfTheSettingsWithoutTheTwitchSignInAndNotOverItsOwn()
    {
        using (var docs = DataStore.Open(_dir, _log.Add).Docs)
        {
            // The stream document holds a sign-in name and an encoded token next to an ordinary
            // setting.
            docs.Write("stream", "{\"TwitchLogin\":\"me\",\"TwitchEnc\":\"token\",\"Kbps\":6000}");
            docs.Write("resume", "{}");
        }
        var stable = new DataLayout(_dir).Database;
        var beta = Path.Combine(_dir, "Beta", "SPKRHQ.db");
        BetaCopy.CopyDatabase(stable, beta);
        using (var copy = SettingsDb.Open(beta))
        {
            var stream = JsonNode.Parse(copy.Read("stream")!)!;
            // In the copy, both sign-in fields are blank strings while the bitrate stays, and the
            // resume document is not carried over.
            Assert.Equal(("", "", 6000), ((string)stream["TwitchLogin"]!, (string)stream["TwitchEnc"]!, (int)stream["Kbps"]!));
            Assert.Null(copy.Read("resume"));
        }
        // A second copy must not overwrite the beta's own database, so it throws.
        Assert.Throws<IOException>(() => BetaCopy.CopyDatabase(stable, beta));
    }

    [Fact]
    public void SettingsLeftInTheLegacyFolderMoveToTheNewOneAndAreFoundThere()
    {
        // LocalApplicationData is $XDG_DATA_HOME here (Linux).
        var was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The default data folders then land under the test folder; the finally restores the old
        // value for the rest of the process.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        try
        {
            var legacy = Path.Combine(_dir, "SPKRHQ Beta");
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "SPKRHQ.db"), "db");
            // With only the legacy folder holding a database, Resolve picks the legacy folder.
            Assert.Equal(legacy, DataFolders.Resolve());

            // After the move, Resolve picks the new folder, the database content arrives intact,
            // and Legacy finds nothing.
            Assert.True(DataFolderMove.Run(DataFolders.Legacy(_dir)!, DataFolders.New(_dir), _ => 0, null, TimeSpan.Zero, _log.Add));
            Assert.Equal(DataFolders.New(_dir), DataFolders.Resolve());
            Assert.Equal("db", File.ReadAllText(Path.Combine(DataFolders.Resolve(), "SPKRHQ.db")));
            Assert.Null(DataFolders.Legacy(_dir));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", was); }
    }
}
