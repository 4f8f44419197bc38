using LorsaLor.Web;
using SynoNia.Core.Studio;
using SynoNia.Core.Streaming;

namespace LorsaLor;

/// <summary>--alerts-test: a run of viewer events through <see cref="AlertMaker"/> with the default
/// alert styles, and a chat message through <see cref="ChatSettings"/>, printing every message the alert
/// and chat pages would be posted. A gift announces its gifted subs itself, so two of the three that
/// follow a gift of two are swallowed. Exit 1 when the pages would get other than expected.</summary>
public static class AlertsTest
{
    public static int Run()
    {
        var maker = new AlertMaker();
        var styles = AlertSettings.Default();
        var now = DateTime.UtcNow;
        TwitchEvent[] events =
        [
            new FollowEvent("Ada"), new GiftEvent("Bo", 2, "1000"),
            new SubEvent("Cy", "1000", true), new SubEvent("Di", "1000", true), new SubEvent("Ed", "1000", true),
            new ResubEvent("Fa", 7, "still here"), new CheerEvent("Gu", 100, "gg"), new RaidEvent("Ho", 42),
        ];
        var alerts = new List<string>();
        foreach (var e in events)
        {
            AlertItem? item = maker.Make(e, styles, now);
            string line = item == null ? "(no alert)" : OverlayMessages.Alert(item);
            if (item != null) alerts.Add(line);
            Console.WriteLine($"alerts-test: {e.GetType().Name,-12} {line}");
        }

        var chatSource = new StudioSource { Id = "chat", Kind = SourceKind.Browser, Settings = { ["builtIn"] = "chat" } };
        ChatSettings chat = ChatSettings.From(chatSource);
        var message = new ChatEvent("m1", "Ada", "#FF7F50", [], [new ChatPart("hello ", ""), new ChatPart("", "25")]);
        bool shown = ChatSettings.Shows(message, chat);
        Console.WriteLine("alerts-test: chat settings " + OverlayMessages.ChatSettings(chat));
        Console.WriteLine("alerts-test: chat " + (shown ? OverlayMessages.Chat(message) : "(not shown)"));

        bool ok = alerts.Count == 6 && alerts.All(a => a.Contains("\"kind\":\"alert\"")) && shown;
        Console.WriteLine($"alerts-test: {alerts.Count} alerts from {events.Length} events, chat {(shown ? "shown" : "not shown")} => {(ok ? "PASS" : "FAIL")}");
        return ok ? 0 : 1;
    }
}
