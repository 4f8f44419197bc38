using SynoNia.Core.Games;
using SynoNia.Core.Games.Scanning;

namespace SynoNia.Tests;

public class GameScanTests
{
    [Fact]
    public void AnAntiCheatStarterGivesWayToTheGameBesideIt()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var starter = Path.Combine(dir, "start_protected_game.exe");
            File.WriteAllBytes(starter, new byte[10]);
            Assert.True(AntiCheatStarter.Is(starter));
            // With nothing beside the starter, no exe is found rather than the starter itself.
            Assert.Null(AntiCheatStarter.RealExe(starter, "Night Road"));
            File.WriteAllBytes(Path.Combine(dir, "NightRoad.exe"), new byte[10]);
            // "Night Road" finds NightRoad.exe although the name has a space and the file does
            // not.
            Assert.Equal(Path.Combine(dir, "NightRoad.exe"), AntiCheatStarter.RealExe(starter, "Night Road"));
            Assert.False(AntiCheatStarter.Is(Path.Combine(dir, "NightRoad.exe")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void AScanOfASteamLibraryAddsItsNewGamesAndLeavesOutToolsAndGamesAlreadyAdded()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var apps = Path.Combine(dir, "steamapps");
            // Each install writes what a Steam library entry is read from: the game folder with
            // its exe, and an appmanifest naming that folder.
            void Install(int id, string name, string folder)
            {
                Directory.CreateDirectory(Path.Combine(apps, "common", folder));
                File.WriteAllBytes(Path.Combine(apps, "common", folder, folder + ".exe"), new byte[10]);
                File.WriteAllText(Path.Combine(apps, $"appmanifest_{id}.acf"),
                    $"\"AppState\" {{ \"appid\" \"{id}\" \"name\" \"{name}\" \"installdir\" \"{folder}\" }}");
            }
            Install(10, "Night Road", "NightRoad");
            // The dedicated server is a tool, so the scan leaves it out.
            Install(20, "Night Road Dedicated Server", "NightRoadServer");
            Install(30, "Old Game", "OldGame");
            // Backslashes are doubled because VDF strings escape them, and a Windows temp path has
            // them.
            File.WriteAllText(Path.Combine(apps, "libraryfolders.vdf"), $"\"libraryfolders\" {{ \"0\" {{ \"path\" \"{dir.Replace(@"\", @"\\")}\" }} }}");

            // Old Game is already in the list, so it lands in AlreadyAdded instead of New.
            var found = GameScanner.ScanAll([new SteamSource(dir)], [new GameEntry { Name = "Old Game", ProcessName = "OldGame" }]);
            var game = Assert.Single(found.New);
            Assert.Equal(("Night Road", (int?)10, Path.Combine(apps, "common", "NightRoad", "NightRoad.exe")), (game.Name, game.SteamAppId, game.ExePath));
            Assert.Equal("Old Game", Assert.Single(found.AlreadyAdded).Name);
            Assert.Empty(found.NeedsChoice);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void AGameAddedByHandIsNamedByItsLauncherFolderAndAnAppAsAnApplication()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // As the Add game panel makes its entry from the picked exe.
            (string, string?, string) Add(params string[] path)
            {
                var exe = Path.Combine([dir, .. path]);
                Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
                File.WriteAllBytes(exe, new byte[10]);
                return LauncherDetector.Detect(new GameEntry { Name = "Added", ExePath = exe, ProcessName = ExeResolver.ProcessNameOf(exe) });
            }
            // A game under a launcher's folder takes that launcher's name. An exe outside any
            // launcher folder is Standalone and counts as an Application.
            Assert.Equal(("Ubisoft", (string?)null, "Game"), Add("Ubisoft", "Ubisoft Game Launcher", "games", "Night Road", "NightRoad.exe"));
            Assert.Equal(("Standalone", (string?)null, "Application"), Add("Tools", "Blender", "blender.exe"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void SteamPlaytimeIsReadPastANestedBlockAndTheUserWithTheMostTimeWins()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            void User(string id, string app)
            {
                Directory.CreateDirectory(Path.Combine(dir, "userdata", id, "config"));
                File.WriteAllText(Path.Combine(dir, "userdata", id, "config", "localconfig.vdf"),
                    $"\"UserLocalConfigStore\" {{ \"Software\" {{ \"Valve\" {{ \"Steam\" {{ \"apps\" {{ {app} }} }} }} }} }}");
            }
            // User 1's app block opens a nested "cloud" block before Playtime, so the reader has
            // to step past it. User 1's 9210 beats user 2's 60.
            User("1", "\"10\" { \"cloud\" { \"last_sync_state\" \"synchronized\" } \"LastPlayed\" \"1716422555\" \"Playtime\" \"9210\" }");
            User("2", "\"10\" { \"Playtime\" \"60\" }");
            var play = SteamPlaytime.Read(dir);
            // Both users share app 10, so there is a single entry and it carries the larger
            // playtime.
            Assert.Equal(new SteamPlay(9210, DateTimeOffset.FromUnixTimeSeconds(1716422555)), Assert.Single(play).Value);
        }
        finally { Directory.Delete(dir, true); }
    }
}
