using System.Text.Json;
using SynoNia.Core.Discord;
using SynoNia.Core.Hotkeys;
using SynoNia.Core.Storage;
using SynoNia.Core.Talkie;

namespace SynoNia.Tests;

public class AppRulesTests
{
    private const int VkK = 0x4B, VkV = 0x56, VkG = 0x47, VkCtrl = 0x11, VkAlt = 0x12;

    [Fact]
    public void AShortcutIsParsedDisplayedAndStoredTheSame()
    {
        var key = ShortcutKey.FromInput(HotkeyModifiers.Control | HotkeyModifiers.Alt, VkK, hold: false)!;
        Assert.Equal("Ctrl+Alt+K", key.ToString());
        Assert.Equal("Ctrl + Alt + K", key.Display);
        Assert.Equal(key, ShortcutKey.Parse(key.ToString(), false));
        Assert.Equal("Mouse4", ShortcutKey.Parse("mouse 4", false)?.ToString());
    }

    [Fact]
    public void ATapOnATypingKeyNeedsCtrlOrAltAndAHoldDoesNot()
    {
        Assert.Null(ShortcutKey.FromInput(HotkeyModifiers.Shift, VkK, hold: false));
        Assert.NotNull(ShortcutKey.FromInput(HotkeyModifiers.None, VkV, hold: true));
        Assert.True(ShortcutKey.FromInput(HotkeyModifiers.None, 0x05, hold: false)!.IsMouse);
        Assert.NotNull(ShortcutKey.FromInput(HotkeyModifiers.None, 0x7C, hold: false));   // F13
        Assert.Null(ShortcutKey.FromInput(HotkeyModifiers.Control, VkCtrl, hold: true));  // a modifier alone
        Assert.Null(ShortcutKey.Parse("Ctrl+Nope", false));
    }

    [Fact]
    public void TheWatcherReportsPressHoldLongHoldAndReleaseAll()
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
    public void OldShortcutsCarryOverAndEachActionHasItsKind()
    {
        Assert.Equal([HotkeyKind.Hold, HotkeyKind.Hold, HotkeyKind.LongHold, HotkeyKind.Press],
            new[] { "push-to-mute:2", HotkeyCatalog.DiscordPushToTalk, HotkeyCatalog.GoLive, HotkeyCatalog.TalkieMute }.Select(HotkeyCatalog.KindOf));
        var map = HotkeyCatalog.FromOldSettings("Ctrl+M", "Shift+D", "V", new Dictionary<string, string> { ["mute"] = "ctrl + alt + m" });
        Assert.Equal(["discord:mute=Ctrl+Alt+M", "discord:ptt=V", "talkie:mute=Ctrl+M"], map.Select(p => $"{p.Key}={p.Value}").Order());
    }

    [Fact]
    public void TheHideListKeepsBareSelectorsAndHidesEachOnItsOwn()
    {
        var rules = DiscordHideList.Parse("# comment\r\n\r\n  a[href=\"/store\"]  \nbody { color: red }\nli:has(> b)\n");
        Assert.Equal(["a[href=\"/store\"]", "li:has(> b)"], rules);
        Assert.Equal("a[href=\"/store\"] { display: none !important; }\nli:has(> b) { display: none !important; }",
            DiscordHideList.ToCss(rules));
    }

    [Fact]
    public void TheUnreadCounterReportsOnlyRisesAfterItsStart()
    {
        var c = new DiscordUnreadCounter();
        Assert.Equal([0, 2, 0, 1], new[] { 3, 5, 1, 2 }.Select(c.Update));
        var rise = new DateTime(2025, 1, 1, 12, 0, 0);
        Assert.True(DiscordUnreadCounter.ShowForRise(rise, null));
        Assert.False(DiscordUnreadCounter.ShowForRise(rise, rise.AddSeconds(-2)));
        Assert.True(DiscordUnreadCounter.ShowForRise(rise, rise.AddMinutes(-1)));
    }

    [Fact]
    public void TheTitleGivesMentionsAndUnread()
    {
        Assert.Equal((3, true), DiscordTitle.Read("(3) Discord | #general | Server"));
        Assert.Equal((0, true), DiscordTitle.Read("• Discord | Friends"));
        Assert.Equal((0, false), DiscordTitle.Read("Discord | (2) things"));
    }

    [Fact]
    public void APushToTalkKeyBecomesACdpKeyEvent()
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

    [Fact]
    public void GoLivePicksWithAndWithoutAGame()
    {
        CaptureOption[] options = [new("game", "Game", "game"), new("\\\\.\\DISPLAY1", "Screen 1", "screen"), new("window:x", "X", "window")];
        Assert.Equal("game", GoLivePick.Default(options, "", hasGame: true));
        Assert.Equal("window:x", GoLivePick.Default(options, "window:x", hasGame: true));
        Assert.Equal("\\\\.\\DISPLAY1", GoLivePick.Default(options, "game", hasGame: false));
        Assert.Equal("game", GoLivePick.Default(options, "window:gone", hasGame: true));
    }

    [Fact]
    public void SensorsAreReadFromTheFresherOfTheHelpersTwoFiles()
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

}
