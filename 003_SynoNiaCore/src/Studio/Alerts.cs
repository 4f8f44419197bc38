using System.Globalization;
using System.Text.Json;
using SynoNia.Core.Streaming;

namespace SynoNia.Core.Studio;

/// <summary>The studio's JSON options, written on one line.</summary>
internal static class AlertJson
{
    /// <summary>
    /// A copy of the studio options, so switching indentation here leaves StudioJson.Options
    /// unchanged.
    /// </summary>
    public static readonly JsonSerializerOptions Compact = new(StudioJson.Options) { WriteIndented = false };
}

/// <summary>How one kind of alert looks and sounds: words over an optional picture
/// with an optional sound, on for a while, in a colour, entering a way.</summary>
public sealed class AlertStyle
{
    /// <summary>
    /// Turning a kind off keeps its style, so turning it back on restores the look.
    /// </summary>
    public bool On { get; set; } = true;

    /// <summary>The words.  {name} is the person, {amount} the count, {months} the
    /// run of a resub, {message} their message, {viewers} a raid's size; anything
    /// else is drawn as written.</summary>
    public string Text { get; set; } = "";

    /// <summary>A file in the alerts folder — names only.</summary>
    public string Image { get; set; } = "";

    public string Sound { get; set; } = "";       // same shape; empty is silent
    public double Volume { get; set; } = 0.8;     // 0..1, of the sound itself
    public double Seconds { get; set; } = 6;      // how long it stays up
    public string Color { get; set; } = "#FFFFFF";
    public string Entrance { get; set; } = "pop"; // pop | slide | fade
}

/// <summary>
/// Everything about what a viewer's event looks like when it plays — per kind, so
/// a gift sounds nothing like a follow to someone watching.  Stored in the alert
/// source's settings (<see cref="StudioSource.Settings"/>).
/// </summary>
public sealed class AlertSettings
{
    public Dictionary<AlertKind, AlertStyle> Styles { get; set; } = new();

    /// <summary>The default wording of each kind.</summary>
    public static readonly IReadOnlyDictionary<AlertKind, string> DefaultTexts =
        new Dictionary<AlertKind, string>
        {
            [AlertKind.Follow] = "{name} just followed!",
            [AlertKind.Sub] = "{name} just subscribed!",
            [AlertKind.Gift] = "{name} gifted {amount} subs!",
            [AlertKind.Resub] = "{name} subscribed for {months} months!",
            [AlertKind.Cheer] = "{name} cheered {amount} bits!",
            [AlertKind.Raid] = "{name} is raiding with {viewers} viewers!",
        };

    /// <summary>
    /// Every AlertKind needs a DefaultTexts entry, or the dictionary lookup throws here.
    /// </summary>
    public static AlertSettings Default()
    {
        var s = new AlertSettings();
        foreach (var kind in Enum.GetValues<AlertKind>())
            s.Styles[kind] = new AlertStyle { Text = DefaultTexts[kind] };
        return s;
    }

    /// <summary>
    /// Saved styles overlay the defaults kind by kind, so a kind missing from the saved JSON still
    /// plays with default wording. Unreadable JSON leaves every kind at its default.
    /// </summary>
    public static AlertSettings From(StudioSource s)
    {
        var settings = Default();
        var json = s.Get("alerts", "");
        if (!string.IsNullOrEmpty(json))
        {
            try
            {
                if (JsonSerializer.Deserialize<AlertSettings>(json, StudioJson.Options) is { } saved)
                    foreach (var (kind, style) in saved.Styles)
                        settings.Styles[kind] = Clean(style, kind);
            }
            catch (JsonException) { /* the defaults stand */ }
        }
        return settings;
    }

    public void WriteTo(StudioSource s)
    {
        s.Settings["alerts"] = JsonSerializer.Serialize(this, AlertJson.Compact);
    }

    /// <summary>
    /// Mends one saved style in place: blank text gets the default wording, NaN becomes the
    /// default, and then the value is clamped. For example, Volume 3 becomes 1 and Seconds 0.2
    /// becomes 1.
    /// </summary>
    private static AlertStyle Clean(AlertStyle v, AlertKind k)
    {
        if (string.IsNullOrWhiteSpace(v.Text)) v.Text = DefaultTexts[k];
        v.Volume = Math.Clamp(double.IsNaN(v.Volume) ? 0.8 : v.Volume, 0, 1);
        v.Seconds = Math.Clamp(double.IsNaN(v.Seconds) ? 6 : v.Seconds, 1, 30);
        v.Entrance = v.Entrance is "fade" or "slide" or "pop" ? v.Entrance : "pop";
        // Only the file name survives, e.g. "../x/boom.wav" becomes "boom.wav", so an image or
        // sound can't point outside the alerts folder.
        v.Image = Path.GetFileName(v.Image ?? "");
        v.Sound = Path.GetFileName(v.Sound ?? "");
        return v;
    }
}

/// <summary>
/// One alert ready to play: its kind, its finished words, and its style.
/// </summary>
public sealed record AlertItem(AlertKind Kind, string Text, string Image, string Sound,
    double Volume, double Seconds, string Color, string Entrance);

/// <summary>
/// Turns a viewer event into an alert's show, and works out how many subs a gift
/// left to declare: Twitch says "5 subs are on the way" and then there are five
/// announcements of gifted subs — and the gift alert already showed them.
/// </summary>
public sealed class AlertMaker
{
    /// <summary>
    /// Counts how many gifted subs the last gift has yet to announce; it is reset on every gift.
    /// </summary>
    private int _giftedLeft;
    private DateTime _giftAt;

    /// <summary>
    /// The alert an event makes, or none — disabled, or a gifted sub the gift
    /// already announced.  The settings are handed in on every call.
    /// </summary>
    public AlertItem? Make(TwitchEvent e, AlertSettings s, DateTime now)
    {
        // A gifted sub shortly after a gift still being handed out is dropped.
        (AlertKind Kind, string Name, string Amount, string Months, string Message, string Viewers)? alert = e switch
        {
            FollowEvent f => (AlertKind.Follow, f.Name, "", "", "", ""),
            SubEvent { IsGift: true } when _giftedLeft > 0 && now - _giftAt < TimeSpan.FromSeconds(10) => null,
            SubEvent sub => (AlertKind.Sub, sub.Name, "", "", "", ""),
            GiftEvent g => (AlertKind.Gift, g.Name, g.Count.ToString(CultureInfo.InvariantCulture), "", "", ""),
            ResubEvent r => (AlertKind.Resub, r.Name, "", r.Months.ToString(CultureInfo.InvariantCulture), r.Message, ""),
            CheerEvent c => (AlertKind.Cheer, c.Name, c.Bits.ToString(CultureInfo.InvariantCulture), "", c.Message, ""),
            RaidEvent r => (AlertKind.Raid, r.Name, "", "", "", r.Viewers.ToString(CultureInfo.InvariantCulture)),
            _ => null,
        };

        // Each swallowed gifted sub uses one of the gift's count, so extra gifted subs past the
        // count play their own alerts again.
        if (e is SubEvent { IsGift: true } && alert is null) _giftedLeft--;
        // A new gift restarts both the count and the ten-second window, so an earlier gift's
        // leftovers are replaced, not added.
        if (e is GiftEvent g2) { _giftedLeft = g2.Count; _giftAt = now; }
        if (alert is null || !s.Styles.TryGetValue(alert.Value.Kind, out var style) || !style.On)
            return null;

        var a = alert.Value;
        // Placeholders are replaced in a fixed order on the raw text, so a name that itself
        // contains "{amount}" has it filled in by the later replacements.
        var text = style.Text
            .Replace("{name}", a.Name).Replace("{amount}", a.Amount)
            .Replace("{months}", a.Months).Replace("{message}", a.Message)
            .Replace("{viewers}", a.Viewers);
        return new AlertItem(a.Kind, text, style.Image, style.Sound, style.Volume,
            style.Seconds, style.Color, style.Entrance);
    }
}
