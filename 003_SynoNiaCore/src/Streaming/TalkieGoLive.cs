namespace SynoNia.Core.Streaming;

/// <summary>
/// The Go Live choices: height, frame rate and bitrate from fixed lists,
/// plus the sound and cursor switches.
/// </summary>
public sealed record TalkieGoLive
{
    /// The choice lists, lowest first.
    public static readonly IReadOnlyList<int> Heights = [720, 900, 1080];
    /// <summary>
    /// Fps is cleaned by StreamRates.CleanFps, not by Down over this list.
    /// </summary>
    public static readonly IReadOnlyList<int> FpsChoices = [30, 60];
    public static readonly IReadOnlyList<int> KbpsChoices = [4500, 6000, 8000];

    /// 1080p60 at 6 Mbps.
    public int Height { get; init; } = 1080;
    public int Fps { get; init; } = 60;
    public int Kbps { get; init; } = 6000;

    public bool GameSound { get; init; } = true;
    public bool PcSound { get; init; }
    public bool TalkieVoice { get; init; }
    public bool Cursor { get; init; } = true;

    /// 16:9 from the height.
    [System.Text.Json.Serialization.JsonIgnore]
    public int Width => Height * 16 / 9;

    /// Only a choice from the lists.
    public TalkieGoLive Clean() => this with
    {
        Height = Down(Heights, Height),
        Fps = StreamRates.CleanFps(Fps),
        Kbps = Down(KbpsChoices, Kbps),
    };

    /// <summary>
    /// Values outside the lists are moved down to a listed choice, e.g. 1440 becomes 1080 and 5000
    /// kbps becomes 4500.
    /// </summary>
    public static TalkieGoLive From(StreamOutput talkieRoom) => new TalkieGoLive
    {
        Height = talkieRoom.Height,
        Fps = talkieRoom.Fps,
        Kbps = talkieRoom.VideoKbps,
    }.Clean();

    public StreamOutput Output() => new()
    {
        Width = Width,
        Height = Height,
        Fps = Fps,
        VideoKbps = Kbps,
        RateControl = RateControl.Cbr,
    };

    /// Highest choice at or below the value, else the lowest choice.
    static int Down(IReadOnlyList<int> choices, int value) =>
        choices.Where(c => c <= value).DefaultIfEmpty(choices[0]).Max();
}
