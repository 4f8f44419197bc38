using System.Text.Json;
using SynoNia.Core;
using SynoNia.Core.Checkup;
using SynoNia.Core.Discord;
using SynoNia.Core.Drivers;
using SynoNia.Core.Hotkeys;
using SynoNia.Core.Overlay;
using SynoNia.Core.Storage;
using SynoNia.Core.Talkie;

namespace SynoNia.Tests;

public class AppRulesTests
{
    private const int VkK = 0x4B, VkV = 0x56, VkG = 0x47, VkCtrl = 0x11, VkAlt = 0x12;

    [Fact]
    public void Shortcut_is_parsed_displayed_and_stored_the_same()
    {
        var key = ShortcutKey.FromInput(HotkeyModifiers.Control | HotkeyModifiers.Alt, VkK, hold: false)!;
        Assert.Equal("Ctrl+Alt+K", key.ToString());
        Assert.Equal("Ctrl + Alt + K", key.Display);
        Assert.Equal(key, ShortcutKey.Parse(key.ToString(), false));
        Assert.Equal(key, ShortcutKey.Parse(key.Display, false));
        Assert.Equal("Mouse4", ShortcutKey.Parse("mouse 4", false)?.ToString());
    }

    [Fact]
    public void A_tap_on_a_typing_key_needs_ctrl_or_alt_and_a_hold_does_not()
    {
        Assert.Null(ShortcutKey.FromInput(HotkeyModifiers.Shift, VkK, hold: false));
        Assert.NotNull(ShortcutKey.FromInput(HotkeyModifiers.None, VkV, hold: true));
        Assert.True(ShortcutKey.FromInput(HotkeyModifiers.None, 0x05, hold: false)!.IsMouse);
        Assert.NotNull(ShortcutKey.FromInput(HotkeyModifiers.None, 0x7C, hold: false));   // F13
        Assert.Null(ShortcutKey.FromInput(HotkeyModifiers.Control, VkCtrl, hold: true));  // a modifier alone
        Assert.Null(ShortcutKey.Parse("Ctrl+Nope", false));
    }

    [Fact]
    public void Watcher_reports_press_hold_long_hold_and_release_all()
    {
        var ctrlAlt = HotkeyModifiers.Control | HotkeyModifiers.Alt;
        var w = new ShortcutWatcher(
        [
            ("mute", HotkeyKind.Press, new ShortcutKey(ctrlAlt, VkK)),
            ("ptt", HotkeyKind.Hold, new ShortcutKey(HotkeyModifiers.None, VkV)),
            ("golive", HotkeyKind.LongHold, new ShortcutKey(ctrlAlt, VkG)),
        ], TimeSpan.FromSeconds(1));
        Assert.Equal(new[] { VkCtrl, VkAlt, VkK, VkV, VkG }.Order(), w.Keys.Order());

        var down = new HashSet<int>();
        List<HotkeyEvent> At(double s) => w.Tick(down.Contains, TimeSpan.FromSeconds(s)).ToList();

        down.UnionWith([VkCtrl, VkAlt, VkK, VkV]);
        Assert.Equal([new("mute", HotkeyEventKind.Pressed), new("ptt", HotkeyEventKind.Pressed)], At(0));
        Assert.Empty(At(0.1));                                    // held: a press reports once
        down.Remove(VkK);
        down.Add(VkG);
        Assert.Empty(At(0.2));                                    // a tap's release and a short long-hold say nothing
        Assert.Equal([new("golive", HotkeyEventKind.LongHeld)], At(1.3));
        Assert.Empty(At(2.5));                                    // once per hold
        down.Remove(VkV);
        Assert.Equal([new("ptt", HotkeyEventKind.Released)], At(2.6));
        down.Add(VkV);
        At(2.7);
        Assert.Equal([new("ptt", HotkeyEventKind.Released)], w.ReleaseAll());
        Assert.Empty(w.ReleaseAll());
    }

    [Fact]
    public void Hide_list_keeps_bare_selectors_and_hides_each_on_its_own()
    {
        var rules = DiscordHideList.Parse("# comment\r\n\r\n  a[href=\"/store\"]  \nbody { color: red }\nli:has(> b)\n");
        Assert.Equal(["a[href=\"/store\"]", "li:has(> b)"], rules);
        Assert.Equal("a[href=\"/store\"] { display: none !important; }\nli:has(> b) { display: none !important; }",
            DiscordHideList.ToCss(rules));
    }

    [Fact]
    public void Unread_counter_reports_only_rises_after_its_start()
    {
        var c = new DiscordUnreadCounter();
        Assert.Equal([0, 2, 0, 1], new[] { 3, 5, 1, 2 }.Select(c.Update));
        var rise = new DateTime(2025, 1, 1, 12, 0, 0);
        Assert.True(DiscordUnreadCounter.ShowForRise(rise, null));
        Assert.False(DiscordUnreadCounter.ShowForRise(rise, rise.AddSeconds(1)));
        Assert.False(DiscordUnreadCounter.ShowForRise(rise, rise.AddSeconds(-2)));
        Assert.True(DiscordUnreadCounter.ShowForRise(rise, rise.AddMinutes(-1)));
    }

    [Fact]
    public void Title_gives_mentions_and_unread()
    {
        Assert.Equal((3, true), DiscordTitle.Read("(3) Discord | #general | Server"));
        Assert.Equal((0, true), DiscordTitle.Read("• Discord | Friends"));
        Assert.Equal((0, false), DiscordTitle.Read("Discord | (2) things"));
    }

    [Fact]
    public void Push_to_talk_key_becomes_a_cdp_key_event()
    {
        var key = DiscordKeys.ForHotkey(ShortcutKey.Parse("Ctrl+Shift+V", true)!);
        using var json = JsonDocument.Parse(DiscordKeys.Event("rawKeyDown", key));
        var e = json.RootElement;
        Assert.Equal("rawKeyDown", e.GetProperty("type").GetString());
        Assert.Equal(2 | 8, e.GetProperty("modifiers").GetInt32());
        Assert.Equal("v", e.GetProperty("key").GetString());
        Assert.Equal("KeyV", e.GetProperty("code").GetString());
        Assert.Equal(VkV, e.GetProperty("windowsVirtualKeyCode").GetInt32());
    }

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
    public void Checkup_flags_what_needs_attention_and_not_what_is_fine()
    {
        var bad = CheckupRules.Evaluate(Facts(good: false), new HashSet<string>(), ["gamemode"]);
        Assert.True(CheckupRules.NeedsAttention(bad));
        Assert.True(CheckupRules.HasDriverNews(bad));
        var attention = bad.Where(r => r.State == CheckState.Attention).ToDictionary(r => r.Id);
        Assert.Equal(["boottweaks", "drivercrashes", "gamemode", "powerplan"], attention.Keys.Order());
        Assert.Equal(CheckAction.Fix, attention["gamemode"].Action);
        Assert.True(attention["gamemode"].CanUndo);
        Assert.True(attention["drivercrashes"].CanClear);

        var ignored = CheckupRules.Evaluate(Facts(good: false), attention.Keys.Append("gpudriver").ToHashSet(), []);
        Assert.False(CheckupRules.NeedsAttention(ignored));
        Assert.False(CheckupRules.HasDriverNews(ignored));

        var good = CheckupRules.Evaluate(Facts(good: true), new HashSet<string>(), []);
        Assert.False(CheckupRules.NeedsAttention(good));
        Assert.False(CheckupRules.HasDriverNews(good));
        Assert.True(good.Single(r => r.Id == "drivercrashes").CanUnclear);
    }

    [Fact]
    public void Overlay_place_then_snap_gives_back_anchor_and_offsets_on_a_scaled_monitor()
    {
        var bounds = new PixelRect(1920, -200, 3840, 2160);
        foreach (var anchor in Enum.GetValues<OverlayAnchor>())
        {
            var (x, y) = OverlayLayout.Place(anchor, 24, 17, 301, 121, bounds, 1.5);
            Assert.Equal((anchor, 24, 17), OverlayLayout.Snap(new PixelRect(x, y, 301, 121), bounds, 1.5));
        }
        Assert.Equal((1920 + 36, -200 + 26), OverlayLayout.Place(OverlayAnchor.TopLeft, 24, 17, 301, 121, bounds, 1.5));
    }

    [Fact]
    public void Go_live_pick_with_and_without_a_game()
    {
        CaptureOption[] options = [new("game", "Game", "game"), new("\\\\.\\DISPLAY1", "Screen 1", "screen"), new("window:x", "X", "window")];
        Assert.Equal("game", GoLivePick.Default(options, "", hasGame: true));
        Assert.Equal("window:x", GoLivePick.Default(options, "window:x", hasGame: true));
        Assert.Equal("\\\\.\\DISPLAY1", GoLivePick.Default(options, "game", hasGame: false));
        Assert.Equal("game", GoLivePick.Default(options, "window:gone", hasGame: true));
    }

    [Fact]
    public void Sensors_are_read_from_the_fresher_of_the_helpers_two_files()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string now = Path.Combine(dir, "sensors.json"), before = Path.Combine(dir, "sensors.before.json");
            File.WriteAllText(now, "{\"at\":\"2025-01-01T00:00:00Z\",\"cpuTempC\":50,\"source\":\"old\"}");
            File.WriteAllText(before, "{\"at\":\"2025-01-01T00:00:02Z\",\"cpuTempC\":61.4,\"source\":\"amd\"}");
            File.SetLastWriteTimeUtc(now, DateTime.UtcNow.AddSeconds(-10));
            var read = new SensorsFileSource(now, before).Read();
            Assert.Equal(61.4, read?.PackageTempC);
            Assert.Equal("CPU 61 °C (amd)", SensorText.CpuTemperature(read! with { At = DateTimeOffset.Now }));
            Assert.StartsWith("No CPU temperature since", SensorText.CpuTemperature(read));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Edition_shows_three_parts_and_the_builds_beta()
    {
        // This build's version text carries no "-beta.N" tag, so the display is the release form.
        Assert.Equal(0, Edition.BetaNumber);
        Assert.Equal("2.5.20", Edition.DisplayVersion(new Version(2, 5, 20, 4)));
    }
}
