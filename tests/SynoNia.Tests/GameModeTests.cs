using SynoNia.Core.Pinning;
using SynoNia.Core.Topology;

namespace SynoNia.Tests;

public class GameModeTests
{
    [Fact]
    public void OnTwoDiesTheGameGetsTheVCacheDieAndEverythingElseTheOther()
    {
        // This gives 16 cores with two logical processors each: core i owns bits 2i and 2i+1, so
        // core 1 is 0b1100.
        var cores = Enumerable.Range(0, 16).Select(i => 3UL << (2 * i)).ToList();
        // The die with 96 MiB of L3 (bits 16 to 31) is the V-Cache die that the game gets.
        var topology = CpuTopology.Build([(32L << 20, 0x0000FFFFUL), (96L << 20, 0xFFFF0000UL)], cores, 32);
        var plan = CpuPlan.For(topology, new CpuPlanSettings());
        Assert.Equal((0xFFFF0000UL, 0x0000FFFFUL, 0x0000FFFFUL), (plan.GameMask, plan.BackgroundMask, plan.MelvitraMask));
    }

    [Fact]
    public void GamesAndTheLeaveAloneListStayVoiceAndVideoMoveAtFullSpeedAndTheRestGoQuiet()
    {
        var games = GameModeRules.Names(["NightRoad.exe"]);
        var leave = GameModeRules.Names(["Discord"]);
        // "Discord" matches discord.exe regardless of case and extension. explorer.exe is left
        // alone and obs64.exe moves at full speed. Anything unknown moves quietly.
        Assert.Equal([GameModeAction.Leave, GameModeAction.Leave, GameModeAction.Leave, GameModeAction.Move, GameModeAction.MoveQuiet],
            new[] { "NightRoad.exe", "discord.exe", "explorer.exe", "obs64.exe", "updater.exe" }.Select(n => GameModeRules.Decide(n, games, leave)));
    }
}
