using SynoNia.Core.Discord;
using SynoNia.Core.Studio;

namespace SynoNia.Core.Hotkeys;

/// <summary>
/// What kind of key an action is.
///
/// A <c>Press</c> is a toggle: press it once to mute, press it again to unmute. A
/// <c>Hold</c> is a push: the group is changed while the key is down and restored when it
/// is let go. A <c>LongHold</c> is a <c>Press</c> that must be held for about a
/// second, so a stray tap does nothing (GoLive goes through that).
/// </summary>
public enum HotkeyKind
{
    Press,
    Hold,
    LongHold,
}

/// <summary>One action the key stage can be given a key for.</summary>
/// <param name="Id">The key the assignment is stored under.</param>
/// <param name="Label">What the row is called.</param>
/// <param name="Group">Which group the row sits in.</param>
/// <param name="Kind">Press (toggle) or Hold (push).</param>
public sealed record HotkeyAction(string Id, string Label, string Group, HotkeyKind Kind)
{
    // True for every kind that is not a plain toggle.
    public bool Hold => Kind != HotkeyKind.Press;
}

/// <summary>
/// The actions the key stage exists for.
///
/// The set is fixed: there is one live button, one cough button, one mute per audio
/// channel and one key per scene. Which of those exist is read from the studio as it is now.
/// </summary>
public static class HotkeyCatalog
{
    // Push-to-mute and its slots, Talkie mute/deafen, push-to-talk for Discord and the
    // prefix of Discord's row shortcuts.
    public const string PushToMute = "push-to-mute";
    public const string TalkieMute = "talkie:mute";
    public const string TalkieDeafen = "talkie:deafen";
    public const string DiscordPushToTalk = "discord:ptt";
    public const string DiscordPrefix = "discord:";

    // Live, cough, each source's mute, each scene, and the overlay.
    public const string GoLive = "stream:golive";
    public const string Cough = "stream:cough";
    public const string MutePrefix = "stream:mute:";
    public const string ScenePrefix = "stream:scene:";
    public const string OverlayToggle = "overlay:toggle";

    public const string GroupMute = "PUSH TO MUTE";
    public const string GroupTalkie = "TALKIE";
    public const string GroupDiscord = "DISCORD";
    public const string GroupStream = "STREAM";
    public const string GroupOverlay = "FPS OVERLAY";

    /// <summary>
    /// The kind of an action, read from its id. Everything push-to-mute-shaped,
    /// push-to-talk and the cough button are a <c>Hold</c>; GoLive is a <c>LongHold</c>;
    /// the rest are toggles.
    /// </summary>
    public static HotkeyKind KindOf(string id)
    {
        // StartsWith rather than equality so the numbered slots "push-to-mute:2" and ":3" are also
        // a Hold; any new id beginning with this prefix becomes a Hold too.
        if (id.StartsWith(PushToMute, StringComparison.Ordinal)
            || id == DiscordPushToTalk
            || id == Cough)
        {
            return HotkeyKind.Hold;
        }
        if (id == GoLive)
        {
            return HotkeyKind.LongHold;
        }
        return HotkeyKind.Press;
    }

    /// <summary>
    /// The action a key performs. Every push-to-mute slot is one action.
    /// </summary>
    public static string ActionOf(string id) =>
        id.StartsWith(PushToMute, StringComparison.Ordinal) ? PushToMute : id;

    /// <summary>
    /// Every action, in list order, with the optional groups (Talkie, Discord) only when
    /// the service that owns them is switched on.
    /// </summary>
    public static IReadOnlyList<HotkeyAction> All(StudioCollection studio, bool talkie, bool discord)
    {
        var rows = new List<HotkeyAction>
        {
            new(PushToMute, "Push to mute (hold: TALKIE and Discord muted, the stream keeps hearing you)",
                GroupMute, HotkeyKind.Hold),
            new($"{PushToMute}:2", "Push to mute, second key", GroupMute, HotkeyKind.Hold),
            new($"{PushToMute}:3", "Push to mute, third key", GroupMute, HotkeyKind.Hold),
        };

        rows.Add(new HotkeyAction(GoLive, "Go live / stop the stream (hold 1 second)", GroupStream, HotkeyKind.LongHold));
        rows.Add(new HotkeyAction(Cough, "Hold to mute your stream microphone (cough button)", GroupStream, HotkeyKind.Hold));
        // A null studio yields no channel or scene rows rather than failing; the fixed rows are
        // still listed.
        foreach (var channel in studio?.Audio ?? [])
        {
            // Ids derive from the channel id, so a channel keeps its assignment when its display
            // name changes.
            rows.Add(new HotkeyAction($"{MutePrefix}{channel.Id}",
                $"Mute / unmute {ChannelName(channel, studio)}", GroupStream, HotkeyKind.Press));
        }

        foreach (var scene in studio?.Scenes ?? [])
        {
            rows.Add(new HotkeyAction($"{ScenePrefix}{scene.Id}", $"Scene: {scene.Name}", GroupStream, HotkeyKind.Press));
        }

        rows.Add(new HotkeyAction(OverlayToggle, "Show / hide the FPS overlay", GroupOverlay, HotkeyKind.Press));

        // Optional groups come last, so switching them on or off never shifts the order of the
        // rows before them.
        if (talkie)
        {
            rows.AddRange(
            [
                new HotkeyAction(TalkieMute, "Mute / unmute", GroupTalkie, HotkeyKind.Press),
                new HotkeyAction(TalkieDeafen, "Deafen / undeafen", GroupTalkie, HotkeyKind.Press),
            ]);
        }

        if (discord)
        {
            rows.Add(new HotkeyAction(DiscordPushToTalk,
                "Push to talk (hold; set the same key in Discord)", GroupDiscord, HotkeyKind.Hold));
            // Discord's row shortcuts are stored under DiscordPrefix plus their own id, the same
            // shape FromOldSettings writes, so carried-over keys land on these rows.
            rows.AddRange(DiscordActions.All.Select(a =>
                new HotkeyAction(DiscordPrefix + a.Id, a.Label, GroupDiscord, HotkeyKind.Press)));
        }

        return rows;
    }

    /// <summary>
    /// A channel's name as the stream sees it: what kind it is and, where it has one, the
    /// name of its source.
    /// </summary>
    public static string ChannelName(AudioChannel channel, StudioCollection studio)
    {
        // A channel without a source, or whose source is not found, gets an empty name, so the Mic
        // and fallback arms below can test Length instead of null.
        var source = channel.SourceId is { } id ? studio.Source(id)?.Name ?? "" : "";
        return channel.Kind switch
        {
            AudioKind.GamePc => "Game / PC",
            AudioKind.Mic => source.Length > 0 ? $"Camera mic · {source}" : "Microphone",
            AudioKind.Talkie => "Talkie voice",
            AudioKind.Discord => "Discord voice",
            AudioKind.Overlay => "Overlay sound",
            _ => $"Video · {(source.Length > 0 ? source : "video")}",
        };
    }

    /// <summary>
    /// The assignments the old shortcut settings stored, turned into key-stage
    /// assignments; shortcuts that do not parse are left out.
    /// </summary>
    public static Dictionary<string, string> FromOldSettings(
        string? talkieMute,
        string? talkieDeafen,
        string? discordPushToTalk,
        IReadOnlyDictionary<string, string> discordShortcuts)
    {
        var map = new Dictionary<string, string>();

        // Parsing with the hold flag of the target action keeps the stored text in the form that
        // action expects; a later duplicate id overwrites an earlier one.
        void Keep(string id, string? text, bool hold)
        {
            var key = ShortcutKey.Parse(text, hold);
            if (key is not null)
            {
                map[id] = key.ToString();
            }
        }

        Keep(TalkieMute, talkieMute, hold: false);
        Keep(TalkieDeafen, talkieDeafen, hold: false);
        // Push-to-talk is the only carried-over shortcut parsed as a hold, matching its Hold kind
        // in All.
        Keep(DiscordPushToTalk, discordPushToTalk, hold: true);
        foreach (var (id, text) in discordShortcuts)
        {
            // Old Discord shortcuts are not checked against DiscordActions, so an id with no
            // matching row is still carried over.
            Keep(DiscordPrefix + id, text, hold: false);
        }
        return map;
    }
}
