namespace SynoNia.Core.Frames;

/// <summary>
/// What the owner's session wants reported: FPS for a process, good for only a few seconds.
///
/// A SESSION REQUEST, not a durable tracking list. The owner writes this when it connects and
/// wants frames; the helper reports them and stops scanning for processes the instant it stops
/// seeing fresh requests. A forgotten stop / crashed remote / superseded owner can therefore
/// never leave the helper shipping frame data from a game it should be done with: silence is
/// interpreted as "not watching", never "watch forever".
///
/// Pid 0/negative is the explicit "nothing" and is treated the same as silence.
/// </summary>
public sealed record FramesWant(int Pid, DateTimeOffset At)
{
    /// <summary>
    /// Anything older than this is treated as silence, so the helper stops reporting within about
    /// ten seconds of the last request.
    /// </summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(10);

    /// True while the request is recent. Age is taken as a magnitude so a clock stepped backwards
    /// still measures how far apart the two times are.
    public bool IsFresh(DateTimeOffset now)
        => (now - At).Duration() < FreshFor;
}
