using SynoNia.Core.Checkup;
using SynoNia.Core.Games.Scanning;

namespace SynoNia.Tests;

public class CoreRestTests
{
    [Fact]
    public void AdminAnswersParseAndABadOrSilentFailureCarriesAnError()
    {
        var ok = AdminResult.Parse("{\"Ok\":true,\"Previous\":\"2\",\"Tweaks\":[\"useplatformclock\"]}");
        Assert.True(ok.Ok);
        Assert.Equal(("2", "useplatformclock"), (ok.Previous, ok.Tweaks!.Single()));
        foreach (var bad in new[] { "garbage", "null", "{\"Ok\":false}" })
        {
            var r = AdminResult.Parse(bad);
            Assert.False(r.Ok);
            Assert.False(string.IsNullOrEmpty(r.Error));
        }
        Assert.Equal("no access", AdminResult.Parse("{\"Ok\":false,\"Error\":\"no access\"}").Error);
    }

    [Fact]
    public void AnAntiCheatStarterGivesWayToTheGameBesideIt()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var starter = Path.Combine(dir, "start_protected_game.exe");
            File.WriteAllBytes(starter, new byte[10]);
            Assert.True(AntiCheatStarter.Is(starter));
            Assert.Null(AntiCheatStarter.RealExe(starter, "Night Road"));
            File.WriteAllBytes(Path.Combine(dir, "NightRoad.exe"), new byte[10]);
            Assert.Equal(Path.Combine(dir, "NightRoad.exe"), AntiCheatStarter.RealExe(starter, "Night Road"));
            Assert.False(AntiCheatStarter.Is(Path.Combine(dir, "NightRoad.exe")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
