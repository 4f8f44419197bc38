using SynoNia.Core.Checkup;
using SynoNia.Core.Drivers;

namespace SynoNia.Tests;

public class CheckupTests
{
    /// <summary>
    /// The two cases differ in what the rules should flag. The bad case has game mode off, an
    /// unknown power plan, a boot tweak and crashes never marked seen. Its feed also offers 566.14
    /// against the installed driver, while the good feed offers 560.94. In the good case,
    /// CrashesSeenUntil falls a month after the crash.
    /// </summary>
    private static SystemFacts Facts(bool good) => new()
    {
        WindowsBuild = 26100,
        DualCcdX3d = true,
        GameModeOn = good ? null : false,
        GameBarInstalled = true,
        VCacheDriver = true,
        PpmProvisioning = true,
        PowerPlan = good ? CheckupRules.BalancedPlan : Guid.NewGuid(),
        PowerPlanName = good ? "Balanced" : "High performance",
        MemoryIntegrityOn = false,
        Memory = [new MemoryModule(6000, 6000, "X")],
        Screens = [new ScreenMode("DISPLAY1", 144, 144)],
        DriverCrashes = [new DriverCrash(new DateTimeOffset(2025, 3, 1, 0, 0, 0, TimeSpan.Zero), "nvlddmkm", 153)],
        CrashesSeenUntil = good ? new DateTimeOffset(2025, 4, 1, 0, 0, 0, TimeSpan.Zero) : null,
        BootTweaksPresent = good ? new HashSet<string>() : new HashSet<string> { "useplatformclock" },
        Drivers = new InstalledDrivers { GpuVendor = GpuVendor.Nvidia, GpuName = "RTX", GpuDriverVersion = "32.0.15.6094" },
        Feed = new DriverFeed(GpuVendor.Nvidia, good ? "560.94" : "566.14", "https://www.nvidia.com/drivers"),
    };

    [Fact]
    public void TheCheckupFlagsWhatNeedsAttentionAndNotWhatIsFine()
    {
        // Naming "gamemode" in the last set is what makes its row undoable.
        var bad = CheckupRules.Evaluate(Facts(good: false), new HashSet<string>(), ["gamemode"]);
        Assert.True(CheckupRules.NeedsAttention(bad));
        Assert.True(CheckupRules.HasDriverNews(bad));
        var attention = bad.Where(r => r.State == CheckState.Attention).ToDictionary(r => r.Id);
        // Order() sorts the ids, so the check does not depend on the order the rules run in.
        Assert.Equal(["boottweaks", "drivercrashes", "gamemode", "powerplan"], attention.Keys.Order());
        Assert.Equal(CheckAction.Fix, attention["gamemode"].Action);
        Assert.True(attention["gamemode"].CanUndo);
        Assert.True(attention["drivercrashes"].CanClear);

        // The driver news is ignored by its own "gpudriver" id, which is not among the attention
        // ids. Both flags clear only when it is added as well.
        var ignored = CheckupRules.Evaluate(Facts(good: false), attention.Keys.Append("gpudriver").ToHashSet(), []);
        Assert.False(CheckupRules.NeedsAttention(ignored));
        Assert.False(CheckupRules.HasDriverNews(ignored));

        var good = CheckupRules.Evaluate(Facts(good: true), new HashSet<string>(), []);
        Assert.False(CheckupRules.NeedsAttention(good));
        Assert.False(CheckupRules.HasDriverNews(good));
        // A crash dated before CrashesSeenUntil counts as seen, so the row offers to unclear it
        // rather than to clear it.
        Assert.True(good.Single(r => r.Id == "drivercrashes").CanUnclear);
    }

    [Fact]
    public void GpuSchedulingThatCanRunButIsOffGivesTheSwitchOnTip()
    {
        var facts = Facts(good: true) with { HagsSupported = true, HagsEnabled = false };
        var hags = CheckupRules.Evaluate(facts, new HashSet<string>(), []).Single(r => r.Id == "hags");
        // HAGS that is supported but off is only a Tip, so it does not make the good case need
        // attention.
        Assert.Equal((CheckState.Tip, CheckAction.Fix, "Switch on"), (hags.State, hags.Action, hags.ActionLabel));
    }

    [Fact]
    public void AdminAnswersParseAndABadOrSilentFailureCarriesAnError()
    {
        var ok = AdminResult.Parse("{\"Ok\":true,\"Previous\":\"2\",\"Tweaks\":[\"useplatformclock\"]}");
        Assert.True(ok.Ok);
        Assert.Equal(("2", "useplatformclock"), (ok.Previous, ok.Tweaks!.Single()));
        foreach (var bad in new[] { "garbage", "{\"Ok\":false}" })
        {
            var r = AdminResult.Parse(bad);
            Assert.False(r.Ok);
            Assert.False(string.IsNullOrEmpty(r.Error));
        }
        Assert.Equal("no access", AdminResult.Parse("{\"Ok\":false,\"Error\":\"no access\"}").Error);
    }
}
